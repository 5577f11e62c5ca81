/*
 * Hosts the shell window of the business programs. It builds the left menu from groups of items,
 * keeps one instance per cached page key, and swaps pages into a single content area with a short
 * fade-and-slide animation. Navigation starts either from a menu RadioButton's Checked event or
 * from a direct Git call. It goes through the key lookup in _ogeler, the page cache and its
 * usage-order list, then into IcerikGoster and the header text, and ends by raising SayfaDegisti.
 * Programmatic selection changes go only through MenuSec, which sets a flag so the Checked handler
 * ignores them. Search, the "New" quick actions, the theme toggle, the backup and license panels
 * and logout are wired to the top bar, while a one-minute timer keeps the date text current until
 * the window closes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ALMERO.Arayuz;

/// <summary>
/// İş programlarının ortak kabuğu: marka alanı, arama çubuğu, menü, üst bar ve içerik alanı.
/// Sayfalar önbellekte aynı örnekte kalır, menü değiştikçe yeniden yaratılmaz.
/// </summary>
public partial class KabukPenceresi : AppPencere
{
    /// <summary>
    /// Cap on cached page instances; OnbellekKullanildi evicts the least recently used keys beyond
    /// it, so opening an 11th distinct cached page drops the oldest one.
    /// </summary>
    private const int EnFazlaOnbellekSayfa = 10;

    /// <summary>
    /// Groups exactly as last passed to MenuyuKur, exposed read-only through Menu.
    /// </summary>
    private readonly List<MenuGrubu> _menu = new();
    /// <summary>
    /// Key lookup for every navigable item, both menu items and extra pages from SayfaKaydet;
    /// comparison ignores case, so "Cari" and "cari" are the same key.
    /// </summary>
    private readonly Dictionary<string, MenuOgesi> _ogeler = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Extra pages are kept apart here so MenuyuKur can put them back into _ogeler after clearing
    /// it.
    /// </summary>
    private readonly Dictionary<string, MenuOgesi> _ekSayfalar = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Page instances by key, only for items whose Onbellek is true; _kullanimSirasi below records
    /// the keys oldest first for eviction.
    /// </summary>
    private readonly Dictionary<string, UIElement> _onbellek = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _kullanimSirasi = new();
    /// <summary>
    /// Menu buttons by key; MenuSec walks this map to decide which button is checked.
    /// </summary>
    private readonly Dictionary<string, RadioButton> _dugmeler = new(StringComparer.OrdinalIgnoreCase);
    private readonly DispatcherTimer _saat;

    private KullaniciBilgisi _kullanici = new("Yönetici", "Yönetici");
    /// <summary>
    /// Key of the shown page; null before any navigation or after SayfaGoster without a menu key.
    /// </summary>
    private string? _aktif;
    private DateTime _gun = DateTime.Today;
    /// <summary>
    /// True only while MenuSec runs, so Checked events raised by its own IsChecked changes are
    /// ignored.
    /// </summary>
    private bool _secimBastirildi;
    private YedekDurumu? _yedek;
    private IAramaHizmeti? _arama;
    private int _bildirimSayisi;

    public KabukPenceresi(MarkaBilgisi? marka = null)
    {
        Marka = marka ?? MarkaBilgisi.Etkin;
        InitializeComponent();

        Title = $"{Marka.Ad} — {Marka.Sektor}";
        MarkaSimgesi.Ad = Marka.Simge;
        ProgramAdiText.Text = Marka.Ad;
        FirmaText.Text = Marka.Sektor;
        TarihiYaz();
        KullaniciyiYaz();
        YedegiYaz();
        // An empty quick-action list hides the "New" button until the host supplies actions.
        YeniMenusunuKur(Array.Empty<HizliIslem>());
        // The search box stays hidden until a non-null Arama is assigned.
        AramaKutusu.Visibility = Visibility.Collapsed;
        SayfaAltBaslikText.Visibility = Visibility.Collapsed;
        TemaDugmesiniYaz();

        // The timer only compares dates and rewrites the text when the day changes; a window open
        // at 23:59 shows the new date within a minute after midnight.
        _saat = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _saat.Tick += (_, _) =>
        {
            if (DateTime.Today != _gun)
            {
                _gun = DateTime.Today;
                TarihiYaz();
            }
        };
        _saat.Start();

        // TemaYoneticisi.TemaDegisti is a static event, so the Closed handler unsubscribes to stop
        // it from keeping this window referenced.
        TemaYoneticisi.TemaDegisti += TemaDegistiOlayi;
        Closed += (_, _) =>
        {
            _saat.Stop();
            TemaYoneticisi.TemaDegisti -= TemaDegistiOlayi;
        };
    }

    public MarkaBilgisi Marka { get; }

    /// <summary>Marka alanının altında gösterilen firma/sektör adı.</summary>
    public string FirmaAdi
    {
        get => FirmaText.Text;
        // A blank or whitespace value falls back to the brand's sector text.
        set => FirmaText.Text = string.IsNullOrWhiteSpace(value) ? Marka.Sektor : value;
    }

    /// <summary>Menünün altındaki kullanıcı kartında gösterilen oturum bilgisi.</summary>
    public KullaniciBilgisi Kullanici
    {
        get => _kullanici;
        set
        {
            // Null falls back to a placeholder user with an empty role.
            _kullanici = value ?? new KullaniciBilgisi("Kullanıcı", string.Empty);
            KullaniciyiYaz();
        }
    }

    /// <summary>Yan panelde gösterilen yedekleme durumu.</summary>
    public YedekDurumu? Yedek
    {
        get => _yedek;
        set
        {
            _yedek = value;
            YedegiYaz();
        }
    }

    /// <summary>
    /// Gösterilen lisans uyarısı (boşsa alan gizlenir). Uyarıya tıklanınca
    /// <see cref="LisansIstendi"/> olayı fırlatılır.
    /// </summary>
    public string? LisansUyarisi
    {
        // Reads back null whenever the banner is hidden, so a whitespace-only value set here reads
        // as null.
        get => LisansAfisi.Visibility == Visibility.Visible ? LisansText.Text : null;
        set
        {
            LisansText.Text = value ?? string.Empty;
            LisansAfisi.Visibility = string.IsNullOrWhiteSpace(value) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>
    /// Zil simgesinin üzerinde gösterilen okunmamış bildirim sayısı. 0 veya daha az verilirse
    /// rozet gizlenir; 99'u aşan değerler "99+" olarak gösterilir.
    /// </summary>
    public int BildirimSayisi
    {
        get => _bildirimSayisi;
        set
        {
            // Negative values become 0 and hide the badge; 150 is shown as "99+" but the getter
            // still returns 150.
            _bildirimSayisi = Math.Max(0, value);
            ZilRozeti.Visibility = _bildirimSayisi > 0 ? Visibility.Visible : Visibility.Collapsed;
            ZilSayisi.Text = _bildirimSayisi > 99 ? "99+" : _bildirimSayisi.ToString(Bicim.Kultur);
        }
    }

    /// <summary>
    /// Üst barda gösterilen arama kutusunun kaynağı. null atanırsa arama kutusu gizlenir.
    /// </summary>
    public IAramaHizmeti? Arama
    {
        get => _arama;
        set
        {
            _arama = value;
            // Ara_Executed checks this visibility, so the search shortcut does nothing while no
            // search service is set.
            AramaKutusu.Visibility = value == null ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>Üst barda arama kutusunda gösterilen silik yönlendirme metni.</summary>
    public string AramaIpucu
    {
        get => YerTutucu.GetMetin(AramaKutusu);
        set => YerTutucu.SetMetin(AramaKutusu, value);
    }

    /// <summary>Kullanıcı oturumunu kapattıysa true (bkz. <see cref="CikisOnayi"/>).</summary>
    public bool CikisYapiliyor { get; private set; }

    /// <summary>
    /// Çıkış düğmesine basıldığında onay sorması için çağrılan işlev; false dönerse pencere kapanmaz.
    /// null ise varsayılan onay sorusu gösterilir.
    /// </summary>
    public Func<bool>? CikisOnayi { get; set; }

    /// <summary>Aktif sayfanın menüdeki anahtarı.</summary>
    public string? AktifAnahtar => _aktif;

    /// <summary>İçerik alanında gösterilen sayfa.</summary>
    public UIElement? AktifSayfa => IcerikAlani.Content as UIElement;

    public IReadOnlyList<MenuGrubu> Menu => _menu;

    /// <summary>Tema değiştirildiğinde yeni tema anahtarıyla tetiklenir.</summary>
    public event EventHandler<string>? TemaDegistirildi;

    /// <summary>Yedekleme alanına basıldığında tetiklenir.</summary>
    public event EventHandler? YedekIstendi;

    /// <summary>Lisans uyarısına basıldığında tetiklenir.</summary>
    public event EventHandler? LisansIstendi;

    /// <summary>
    /// Zil simgesine basıldığında tetiklenir. Abone yoksa kabuk kendisi hatırlatmalar sayfasını açmayı dener.
    /// </summary>
    public event EventHandler? ZilTiklandi;

    /// <summary>
    /// Arama sonucu seçilip sayfaya gidildikten sonra fırlatılır.
    /// </summary>
    public event EventHandler<AramaSonucu>? AramaSonucuSecildi;

    /// <summary>Aktif sayfa değiştiğinde menüdeki anahtarla tetiklenir.</summary>
    public event EventHandler<string>? SayfaDegisti;

    /// <summary>
    /// Aktif sayfa yenilendikten sonra tetiklenir.
    /// </summary>
    public event EventHandler? Yenilendi;

    /// <summary>Sol menüyü kurar (önceki tüm öğeler gösterilenlerle değiştirilir).</summary>
    public void MenuyuKur(IEnumerable<MenuGrubu> gruplar)
    {
        // Old items are unhooked first so items dropped from the menu no longer call OgeDegisti.
        foreach (MenuGrubu grup in _menu)
        {
            foreach (MenuOgesi oge in grup.Ogeler)
            {
                oge.PropertyChanged -= OgeDegisti;
            }
        }

        _menu.Clear();
        _menu.AddRange(gruplar);
        _ogeler.Clear();

        // Extra pages are re-added before the menu items, so a menu item with the same key
        // overwrites the extra page in _ogeler.
        foreach (var (anahtar, oge) in _ekSayfalar)
        {
            _ogeler[anahtar] = oge;
        }

        _dugmeler.Clear();
        MenuPaneli.Children.Clear();
        foreach (MenuGrubu grup in _menu)
        {
            // The group is stored in Tag so GrupBasliklariniGuncelle can find each header's items
            // later.
            var baslik = new TextBlock { Text = Bicim.Buyuk(grup.Baslik), Tag = grup };
            baslik.SetResourceReference(StyleProperty, "NavSection");
            MenuPaneli.Children.Add(baslik);

            foreach (MenuOgesi oge in grup.Ogeler)
            {
                _ogeler[oge.Anahtar] = oge;

                // All buttons share one GroupName, so checking one makes WPF uncheck the others.
                var dugme = new RadioButton
                {
                    DataContext = oge,
                    GroupName = "KabukMenu",
                };
                dugme.SetResourceReference(StyleProperty, "NavButton");
                dugme.SetBinding(ContentProperty, new System.Windows.Data.Binding(nameof(MenuOgesi.Etiket)));
                dugme.SetBinding(SimgeEki.AdProperty, new System.Windows.Data.Binding(nameof(MenuOgesi.Simge)));
                dugme.SetBinding(TagProperty, new System.Windows.Data.Binding(nameof(MenuOgesi.RozetMetni)));
                dugme.SetBinding(VisibilityProperty, new System.Windows.Data.Binding(nameof(MenuOgesi.Gorunur))
                {
                    Converter = new GorunurlukDonusturucu(),
                });
                Gezinme.SetAnahtar(dugme, oge.Anahtar);
                // Handlers are attached to new buttons only; the old buttons are discarded with
                // the cleared panel.
                dugme.Checked += MenuDugmesi_Checked;

                _dugmeler[oge.Anahtar] = dugme;
                MenuPaneli.Children.Add(dugme);
                oge.PropertyChanged += OgeDegisti;
            }
        }

        GrupBasliklariniGuncelle();

        // After a rebuild the button for the active key is checked again; if that key no longer
        // has a button, every button ends up unchecked.
        if (_aktif != null)
        {
            MenuSec(_aktif);
        }
    }

    /// <summary>
    /// Ana menüde bulunmayan, <see cref="Git"/> ile açılacak ek bir sayfayı kaydeder. Aynı anahtarla
    /// yeniden çağrılırsa mevcut kayıt yenisiyle değiştirilir.
    /// </summary>
    public void SayfaKaydet(string anahtar, string baslik, string? altBaslik, Func<UIElement> uret, bool onbellek = true)
    {
        var oge = new MenuOgesi(anahtar, baslik, null, uret, altBaslik) { Onbellek = onbellek };
        // Stored in both maps: _ekSayfalar lets the page survive a MenuyuKur rebuild, and _ogeler
        // lets Git find it immediately.
        _ekSayfalar[anahtar] = oge;
        _ogeler[anahtar] = oge;
        // A page built by the replaced factory is not shown again.
        _onbellek.Remove(anahtar);
    }

    public MenuOgesi? OgeBul(string anahtar)
    {
        // Returns null for unknown keys; lookup ignores case.
        return _ogeler.TryGetValue(anahtar, out MenuOgesi? bulunan) ? bulunan : null;
    }

    /// <summary>Anahtarla belirtilen menü öğesinin rozetini ayarlar.</summary>
    public void RozetAyarla(string anahtar, int? sayi)
    {
        // Unknown keys are ignored without error.
        MenuOgesi? oge = OgeBul(anahtar);
        if (oge != null)
        {
            oge.Rozet = sayi;
        }
    }

    private void OgeDegisti(object? sender, PropertyChangedEventArgs e)
    {
        // Görünür öğesi kalmayan grupların başlıkları da gizlenir.
        if (e.PropertyName == nameof(MenuOgesi.Gorunur))
        {
            GrupBasliklariniGuncelle();
        }
    }

    /// <summary>
    /// A header is hidden when none of its group's items is visible and shown again as soon as one
    /// is.
    /// </summary>
    private void GrupBasliklariniGuncelle()
    {
        foreach (TextBlock baslik in MenuPaneli.Children.OfType<TextBlock>())
        {
            if (baslik.Tag is MenuGrubu grup)
            {
                baslik.Visibility = grup.Ogeler.Any(o => o.Gorunur) ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// Runs for user clicks; selections made by MenuSec return early because of the flag.
    /// </summary>
    private void MenuDugmesi_Checked(object sender, RoutedEventArgs e)
    {
        if (_secimBastirildi)
        {
            return;
        }

        if (sender is RadioButton dugme && dugme.DataContext is MenuOgesi oge)
        {
            if (oge.Sayfa == null)
            {
                // Sayfası olmayan öğe yalnız eylemini çalıştırır; önceki seçim geri alınır.
                if (_aktif != null)
                {
                    MenuSec(_aktif);
                }
                else
                {
                    // With no active page, the empty key clears the check from every button that
                    // has a non-empty key.
                    MenuSec(string.Empty);
                }

                oge.Tikla?.Invoke();
                return;
            }

            // Page items go through Git, which re-syncs the checked button via MenuSec.
            Git(oge.Anahtar);
        }
    }

    private void MenuSec(string anahtar)
    {
        // Setting IsChecked to true raises Checked synchronously, which is why the flag is raised
        // around the loop.
        _secimBastirildi = true;
        foreach ((string dAnahtar, RadioButton dugme) in _dugmeler)
        {
            dugme.IsChecked = string.Equals(dAnahtar, anahtar, StringComparison.OrdinalIgnoreCase);
        }
        _secimBastirildi = false;
    }

    /// <summary>Menüdeki anahtara göre sayfaya gider.</summary>
    public bool Git(string anahtar, object? parametre = null)
    {
        // Git returns false for an unknown key, for an invisible item after the warning, and for a
        // pageless item without an action.
        if (!_ogeler.TryGetValue(anahtar, out MenuOgesi? oge))
        {
            return false;
        }

        // An item hidden in the menu cannot be opened by key either; the user gets the access
        // warning instead.
        if (!oge.Gorunur)
        {
            Ileti.Uyari("Bu bölüme erişim yetkiniz yok.", "Uyarı");
            return false;
        }

        if (oge.Sayfa == null)
        {
            oge.Tikla?.Invoke();
            // For action-only items, success means only that there was an action to run.
            return oge.Tikla != null;
        }

        // yeni records whether the page was just built, because a freshly built page is not
        // refreshed below.
        bool yeni = false;
        UIElement? sayfa;
        // Non-cached items are rebuilt on every visit; cached ones are reused by key.
        if (!oge.Onbellek || !_onbellek.TryGetValue(anahtar, out sayfa))
        {
            sayfa = SayfaUret(oge);
            yeni = true;
            if (oge.Onbellek)
            {
                _onbellek[anahtar] = sayfa;
            }
        }

        MenuSec(anahtar);
        IcerikGoster(sayfa);
        _aktif = anahtar;
        BasligiYaz(oge.SayfaBasligi ?? oge.Etiket, oge.AltBaslik);

        if (oge.Onbellek)
        {
            // Only cached keys enter the usage order, so non-cached pages never affect eviction.
            OnbellekKullanildi(anahtar);
        }

        // Reused pages get Yenile so they show current data; a freshly built page skips it.
        if (!yeni && sayfa is IYenilenebilir yenilenebilir)
        {
            // Yalnız yüklenmiş sayfalar yenilenir.
            if (sayfa is FrameworkElement cerceve && cerceve.IsLoaded)
            {
                Guvenli(yenilenebilir.Yenile);
            }
        }

        // The navigation parameter is passed on every visit, fresh or cached; exceptions are
        // reported by Guvenli instead of aborting navigation.
        if (sayfa is IGezinmeHedefi hedef)
        {
            Guvenli(() => hedef.Gezinildi(parametre));
        }

        // Raised even when the key was already the active page.
        SayfaDegisti?.Invoke(this, anahtar);
        return true;
    }

    /// <summary>
    /// Menüyle eşleşmeyen özel bir sayfa gösterir. <paramref name="menuAnahtari"/>
    /// verilirse sol menüde o düğme seçili görünür, verilmezse hiçbiri seçilmez. Sayfa önbelleğe alınmaz.
    /// </summary>
    public void SayfaGoster(UIElement sayfa, string baslik, string? altBaslik = null, string? menuAnahtari = null)
    {
        MenuSec(menuAnahtari ?? string.Empty);
        IcerikGoster(sayfa);
        // _aktif takes the menu key, which may be null; a later OnbellegiTemizle for that key
        // navigates to the menu page and replaces this custom page.
        _aktif = menuAnahtari;
        BasligiYaz(baslik, altBaslik);
    }

    /// <summary>
    /// Gösterilen sayfanın başlığını elle değiştirir. Sol menü seçimine dokunmaz.
    /// </summary>
    public void SayfaBasligiAyarla(string baslik, string? altBaslik = null)
    {
        BasligiYaz(baslik, altBaslik);
    }

    /// <summary>
    /// Moves the key to the end of the order, then drops keys from the front while the cache is
    /// over the cap. Keys already gone from the dictionary are simply discarded, and the Count &gt;
    /// 1 check keeps the key just used.
    /// </summary>
    private void OnbellekKullanildi(string anahtar)
    {
        _kullanimSirasi.RemoveAll(a => string.Equals(a, anahtar, StringComparison.OrdinalIgnoreCase));
        _kullanimSirasi.Add(anahtar);

        while (_onbellek.Count > EnFazlaOnbellekSayfa && _kullanimSirasi.Count > 1)
        {
            string dusen = _kullanimSirasi[0];
            _kullanimSirasi.RemoveAt(0);
            _onbellek.Remove(dusen);
        }
    }

    /// <summary>
    /// Sayfa önbelleğini (ya da yalnız verilen anahtarın kaydını) boşaltır. Etkilenen aktif sayfa
    /// yeniden kurulup gösterilir.
    /// </summary>
    public void OnbellegiTemizle(string? anahtar = null)
    {
        // Null clears every cached page and the whole usage order.
        if (anahtar == null)
        {
            _onbellek.Clear();
            _kullanimSirasi.Clear();
        }
        else
        {
            _onbellek.Remove(anahtar);
            _kullanimSirasi.RemoveAll(a => string.Equals(a, anahtar, StringComparison.OrdinalIgnoreCase));
        }

        // Rebuilds the active page when it was affected, so it does not keep showing an instance
        // the cache no longer holds.
        if (_aktif != null && (anahtar == null || string.Equals(anahtar, _aktif, StringComparison.OrdinalIgnoreCase)))
        {
            string aktif = _aktif;
            // The old page is detached before Git builds and shows a fresh instance.
            IcerikAlani.Content = null;
            Git(aktif);
        }
    }

    /// <summary>Aktif sayfayı yeniler.</summary>
    public void Yenile()
    {
        // Only content implementing IYenilenebilir is refreshed, but Yenilendi is raised either
        // way.
        if (IcerikAlani.Content is IYenilenebilir yenilenebilir)
        {
            Guvenli(yenilenebilir.Yenile);
        }

        Yenilendi?.Invoke(this, EventArgs.Empty);
    }

    private UIElement SayfaUret(MenuOgesi oge)
    {
        try
        {
            // Sayfa is non-null here because Git returns early for pageless items.
            return oge.Sayfa!();
        }
        catch (Exception ex)
        {
            // A failing factory yields an error page with the message and the full exception text.
            // When Onbellek is true, this error page is cached like a real page.
            return Ui.Sayfa(new UIElement[]
            {
                Ui.Uyari("“" + oge.Etiket + "” sayfası açılamadı: " + ex.Message, "hata", "Hata"),
                Ui.Ipucu(ex.ToString()),
            });
        }
    }

    /// <summary>
    /// Any exception is reported through Ileti.Hata instead of propagating; used for refreshes,
    /// navigation callbacks, search filters and quick actions.
    /// </summary>
    private static void Guvenli(Action eylem)
    {
        try
        {
            eylem();
        }
        catch (Exception ex)
        {
            Ileti.Hata(ex, "Sayfa yenilenirken bir hata oluştu.");
        }
    }

    private void IcerikGoster(UIElement sayfa)
    {
        // The same instance is not re-inserted or re-animated.
        if (ReferenceEquals(IcerikAlani.Content, sayfa))
        {
            return;
        }

        // Sayfa hâlâ başka bir kapsayıcıya bağlıysa buraya alınmadan önce oradan koparılır.
        if (sayfa is FrameworkElement elemanOncesi && elemanOncesi.Parent is ContentControl eskiKapsayici
            && !ReferenceEquals(eskiKapsayici, IcerikAlani))
        {
            eskiKapsayici.Content = null;
        }

        IcerikAlani.Content = sayfa;

        // The page fades from 0 to 1 opacity over 180 ms and slides up from an 8-pixel offset over
        // 220 ms, both easing out.
        var opac = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };

        var kay = new DoubleAnimation(8, 0, TimeSpan.FromMilliseconds(220))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };

        // A new TranslateTransform replaces any RenderTransform the page already had.
        var transform = new TranslateTransform();
        sayfa.RenderTransform = transform;
        sayfa.BeginAnimation(OpacityProperty, opac);
        transform.BeginAnimation(TranslateTransform.YProperty, kay);
    }

    private void BasligiYaz(string baslik, string? altBaslik)
    {
        SayfaBaslikText.Text = baslik;
        SayfaAltBaslikText.Text = altBaslik ?? string.Empty;
        // The subtitle line is collapsed when the subtitle is null or whitespace.
        SayfaAltBaslikText.Visibility = string.IsNullOrWhiteSpace(altBaslik) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Üst barın "Yeni" menüsünü kurar (önceki tüm öğeler silinir). Liste boşsa
    /// menü düğmesi gizlenir.
    /// </summary>
    public void YeniMenusunuKur(IEnumerable<HizliIslem> islemler)
    {
        YeniMenusu.Items.Clear();
        foreach (HizliIslem islem in islemler)
        {
            var oge = new MenuItem { Header = islem.Etiket };
            SimgeEki.SetAd(oge, islem.Simge);
            // The delegate is read now, and each closure captures its own local, so every menu
            // item runs its own action.
            Action eylem = islem.Tikla;
            oge.Click += (_, _) => Guvenli(eylem);
            YeniMenusu.Items.Add(oge);
        }

        // The button is shown only when at least one action was added.
        YeniDugmesi.Visibility = YeniMenusu.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Yeni_Click(object sender, RoutedEventArgs e)
    {
        if (YeniMenusu.Items.Count == 0)
        {
            return;
        }

        // The menu opens directly below the "New" button.
        YeniMenusu.PlacementTarget = YeniDugmesi;
        YeniMenusu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        YeniMenusu.IsOpen = true;
    }

    private void Zil_Click(object sender, RoutedEventArgs e)
    {
        if (ZilTiklandi != null)
        {
            ZilTiklandi(this, EventArgs.Empty);
        }
        else
        {
            // Without a subscriber, the shell tries the "hatirlatmalar" key; Git returns false
            // without a message if no such key is registered.
            Git("hatirlatmalar");
        }
    }

    private void Ara_Executed(object? sender, ExecutedRoutedEventArgs? e)
    {
        if (AramaKutusu.Visibility != Visibility.Visible)
        {
            return;
        }

        // Selecting all makes the next keystrokes replace the previous query.
        AramaKutusu.Focus();
        AramaKutusu.SelectAll();
    }

    private void Yenile_Executed(object? sender, ExecutedRoutedEventArgs? e)
    {
        Yenile();
    }

    private void AramaKutusu_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter is marked handled and starts the search; Escape clears the box and moves focus
            // to the content area.
            e.Handled = true;
            AramayiAc(AramaKutusu.Text);
        }
        else if (e.Key == Key.Escape)
        {
            AramaKutusu.Clear();
            IcerikAlani.Focus();
        }
    }

    /// <summary>
    /// Genel aramayı çalıştırır; bir sonuç seçilirse ilgili sayfaya gider. Sayfa
    /// <see cref="IAramaHedefi"/> uyguluyorsa ve sonuç bir kayda değil ya da bir filtreye işaret ediyorsa
    /// sayfanın araması filtre (yoksa sonucun başlığı) ile doldurulur.
    /// </summary>
    public void AramayiAc(string sorgu)
    {
        if (_arama == null)
        {
            return;
        }

        // The query is trimmed before the length check, so " a " becomes "a", length 1, and only
        // produces the warning.
        sorgu = sorgu.Trim();
        if (sorgu.Length < 2)
        {
            Bildirim.Uyari("Aramak için en az 2 karakter yazın.", null, this);
            return;
        }

        var sonuclar = new AramaPenceresi(_arama, sorgu, Marka) { Owner = this };
        // Nothing happens unless the modal dialog returns true with a selected result.
        if (sonuclar.ShowDialog() != true || sonuclar.Secilen is not AramaSonucu secilen)
        {
            return;
        }

        // The result's KayitId becomes the navigation parameter. The page's search is filled only
        // when the result is not a record or carries a filter, using the filter or else the title;
        // a record result without a filter only gets the parameter.
        if (Git(secilen.SayfaAnahtari, secilen.KayitId)
            && AktifSayfa is IAramaHedefi hedef
            && (secilen.KayitId == null || secilen.Filtre != null))
        {
            Guvenli(() => hedef.AramaUygula(secilen.Filtre ?? secilen.Baslik));
        }

        // Raised after the navigation attempt, whether or not Git succeeded.
        AramaSonucuSecildi?.Invoke(this, secilen);
    }

    private void TarihiYaz()
    {
        GunText.Text = Bicim.GunAdi(DateTime.Today);
        // The date is formatted with Bicim.Kultur as day, full month name and year.
        TarihText.Text = DateTime.Today.ToString("d MMMM yyyy", Bicim.Kultur);
    }

    private void KullaniciyiYaz()
    {
        AvatarText.Text = Bicim.BasHarfler(_kullanici.AdSoyad);
        KullaniciAdiText.Text = _kullanici.AdSoyad;
        KullaniciRolText.Text = _kullanici.Rol;
    }

    private void YedegiYaz()
    {
        if (_yedek == null)
        {
            YedekBaslik.Text = "Yedekleme";
            YedekAciklama.Text = "Durum bilinmiyor";
            // SetResourceReference makes the dot follow the brush when the theme resources change.
            YedekNoktasi.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "SidebarMutedBrush");
            return;
        }

        YedekBaslik.Text = _yedek.Baslik;
        YedekAciklama.Text = _yedek.Aciklama;
        // Each known level maps to its brush; any other value, including undefined enum values,
        // gets the error brush.
        YedekNoktasi.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, _yedek.Seviye switch
        {
            YedekSeviyesi.Iyi => "YedekIyiBrush",
            YedekSeviyesi.Uyari => "YedekUyariBrush",
            YedekSeviyesi.Calisiyor => "InfoBrush",
            _ => "YedekHataBrush",
        });
    }

    private void Yedek_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        YedekIstendi?.Invoke(this, EventArgs.Empty);
    }

    private void Lisans_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        LisansIstendi?.Invoke(this, EventArgs.Empty);
    }

    private void Tema_Click(object sender, RoutedEventArgs e)
    {
        // Degistir returns the new theme key, which is forwarded to subscribers of
        // TemaDegistirildi.
        string anahtar = TemaYoneticisi.Degistir();
        TemaDegistirildi?.Invoke(this, anahtar);
    }

    private void TemaDegistiOlayi(object? sender, EventArgs e)
    {
        TemaDugmesiniYaz();
    }

    private void TemaDugmesiniYaz()
    {
        // The icon shows the theme the click switches to: the sun in dark mode, the moon in light
        // mode.
        SimgeEki.SetAd(TemaDugmesi, TemaYoneticisi.KoyuMu ? "gunes" : "ay");
        TemaDugmesi.ToolTip = TemaYoneticisi.KoyuMu ? "Açık temaya geç" : "Koyu temaya geç";
    }

    private void Cikis_Click(object sender, RoutedEventArgs e)
    {
        // CikisOnayi, when set, fully replaces the default yes/no question; a false result cancels
        // the logout.
        if (!(CikisOnayi?.Invoke() ?? Ileti.Sor("Oturumu kapatmak istiyor musunuz?", "Oturumu Kapat", "Oturumu kapat", "Vazgeç")))
        {
            return;
        }

        // The flag is set before Close so code reacting to the close can tell a logout from an
        // ordinary close.
        CikisYapiliyor = true;
        Close();
    }
}
