/*
 * Holds one running session together: it builds the shell window, fills its menu and keeps the
 * menu's badges and backup indicator up to date. It also routes navigation, record and report
 * requests from the rest of the program, and it opens the license, update and restart windows. The
 * constructor registers the session in static places (Etkin, Gezgin.Hedef, the static
 * KayitIslemleri.Degisti event), and Dispose undoes those registrations. KabukOlustur must run
 * before navigation does anything, because those methods return early while Kabuk is null.
 * MenuyuKur and TanimGrubu share _menuSayfalari, so that pages already placed in the menu are not
 * registered a second time.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using ALMERO.Veri;
using ALMERO.Lisans;

namespace ALMERO.Arayuz;

/// <summary>Programın açık bir oturumu: veri, kabuk, lisans ve yedekleme bir aradadır.</summary>
public sealed class ProgramOturumu : IGezginHedefi, IRaporGezginHedefi, IDisposable
{
    /// <summary>
    /// Prefixed keys ("v:", "s:" or "r:" plus the definition key) of the pages that TanimGrubu put
    /// in the menu; MenuyuKur clears the set and then registers only the definition pages that are
    /// missing from it.
    /// </summary>
    private readonly HashSet<string> _menuSayfalari = new(StringComparer.Ordinal);
    /// <summary>
    /// The five-minute refresh timer; each call to KabukOlustur stops the previous one and creates
    /// a new one.
    /// </summary>
    private DispatcherTimer? _rozetZamanlayici;
    /// <summary>
    /// True while a BildirimleriGoster call is queued on the dispatcher, so several triggers before
    /// it runs queue only one pass.
    /// </summary>
    private bool _bildirimBekliyor;

    public ProgramOturumu(Sektor sektor, Uygulama app, MarkaBilgisi marka, ALMERO.Lisans.LisansHizmeti? lisans = null, ALMERO.Lisans.GuncellemeHizmeti? guncelleme = null)
    {
        Sektor = sektor;
        App = app;
        Marka = marka;
        Lisans = lisans;
        Guncelleme = guncelleme;
        // Created before the update hook below, because that lambda calls this backupper.
        Yedekleyici = new OtomatikYedekleyici(app);
        if (guncelleme != null)
        {
            // Lets the update service take a labelled backup through the same backupper and its
            // running-state checks.
            guncelleme.YedekKancasi = etiket => Yedekleyici.SimdiAlAsync(etiket);
        }
        // The newest session becomes Etkin; Dispose clears it only while it still points at this
        // instance.
        Etkin = this;
        ResimYoluDonusturucu.YolBulucu = app.DosyaYolu;
        Gezgin.Hedef = this;
        app.Bildirildi += BildirimGeldi;
        // A static event holds a reference to this session until Dispose removes the handler.
        KayitIslemleri.Degisti += KayitDegisti;
        // The indicator is written through Dispatcher.BeginInvoke so it always runs on the UI
        // thread; nothing happens when Application.Current is null.
        Yedekleyici.DurumDegisti += (_, _) => Application.Current?.Dispatcher.BeginInvoke(YedekGostergesiniYaz);
    }

    public static ProgramOturumu? Etkin { get; private set; }

    // Named so that Dispose can take them off the app's and the static event again.
    private void BildirimGeldi(object? sender, EventArgs e) => BildirimleriPlanla();
    /// <summary>
    /// The entity name and id are ignored; any record change only schedules a badge refresh.
    /// </summary>
    private void KayitDegisti(object? sender, (string Varlik, long Id) e) => RozetleriPlanla();

    public Sektor Sektor { get; }
    public Uygulama App { get; }
    public MarkaBilgisi Marka { get; }
    public ALMERO.Lisans.LisansHizmeti? Lisans { get; }
    public ALMERO.Lisans.GuncellemeHizmeti? Guncelleme { get; }
    public OtomatikYedekleyici Yedekleyici { get; }
    public KabukPenceresi? Kabuk { get; private set; }
    /// <summary>Program yeniden başlatılırken doğru.</summary>
    public bool YenidenBaslatiliyor { get; private set; }
    /// <summary>Güncelleme kurulumu için kapatılıyorsa doğru.</summary>
    public bool GuncellemeIcinKapaniyor { get; private set; }

    /// <summary>Kapatma istendiğinde tetiklenir.</summary>
    public event EventHandler? KapatmaIstendi;

    /// <summary>
    /// Kabuk is set before the menu is built and the handlers are attached, because
    /// YedekGostergesiniYaz and RozetleriGuncelle at the end return early while Kabuk is null.
    /// </summary>
    public KabukPenceresi KabukOlustur()
    {
        Uygulama app = App;
        Kayit? kullanici = app.Kimlik.Kullanici;
        // The user name falls back to "Kullanıcı" when there is no user or no name, and the
        // license banner stays null when there is no license service.
        var kabuk = new KabukPenceresi(Marka)
        {
            FirmaAdi = app.Ayar("firma_adi"),
            Kullanici = new KullaniciBilgisi(kullanici?.Metin("ad") ?? "Kullanıcı", app.Kimlik.RolAdi(app.Kimlik.Rol)),
            Arama = new AramaArayuzHizmeti(app),
            AramaIpucu = "Kayıt, kişi, telefon ara…  (Ctrl+K)",
            LisansUyarisi = Lisans == null ? null : new LisansArayuzHizmeti(Lisans).AfisMetni(),
        };
        Kabuk = kabuk;

        MenuyuKur(kabuk);
        // Before the text goes to Tr.TrBasBuyuk, "Yeni " is removed with an ordinal match, so
        // "Yeni fatura" is passed as "fatura".
        kabuk.YeniMenusunuKur(app.HizliOgeler().Select(h => new HizliIslem(
            Tr.TrBasBuyuk(h.Etiket.Replace("Yeni ", string.Empty, StringComparison.Ordinal)), h.Ikon,
            () => Gezgin.YeniKayit(h.Varlik))));

        // Shows the running state at once. ConfigureAwait(true) brings the continuation back to
        // the UI thread so it can touch kabuk. A null result counts as failure, and the message is
        // SonHata or the note that another backup is running.
        kabuk.YedekIstendi += async (_, _) =>
        {
            kabuk.Yedek = new YedekDurumu(YedekSeviyesi.Calisiyor, "Yedekleniyor…", "Lütfen bekleyin");
            YedekSonucu? sonuc = await Yedekleyici.SimdiAlAsync("elle").ConfigureAwait(true);
            YedekGostergesiniYaz();
            if (sonuc != null)
            {
                Bildirim.Basari("Yedek alındı", Path.GetFileName(sonuc.DosyaYolu)
                    + (sonuc.IkinciKonumYolu != null ? " · ikinci konuma da kopyalandı" : string.Empty), kabuk);
            }
            else
            {
                Bildirim.Hata("Yedek alınamadı", Yedekleyici.SonHata ?? "Başka bir yedekleme sürüyor.", kabuk);
            }
        };
        kabuk.LisansIstendi += (_, _) => LisansPenceresiAc();
        kabuk.TemaDegistirildi += (_, mod) => app.AyarYaz("tema", mod);
        kabuk.Yenilendi += (_, _) => RozetleriGuncelle();
        kabuk.SayfaDegisti += (_, _) => BildirimleriPlanla();

        YedekGostergesiniYaz();
        RozetleriGuncelle();
        // Stops the timer of a previously built shell before replacing it.
        _rozetZamanlayici?.Stop();
        _rozetZamanlayici = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        _rozetZamanlayici.Tick += (_, _) => { RozetleriGuncelle(); YedekGostergesiniYaz(); };
        _rozetZamanlayici.Start();
        // Stops this shell's own timer, so an earlier shell closed after a rebuild leaves the new
        // shell's timer running; Dispose stops it again, which is harmless.
        var zamanlayici = _rozetZamanlayici;
        kabuk.Closed += (_, _) => zamanlayici.Stop();
        return kabuk;
    }

    /// <summary>
    /// Can run again on an existing shell. The set is cleared first, and AddRange enumerates the
    /// lazy TanimGrubu iterator right away, which fills _menuSayfalari before the registration
    /// loops below read it.
    /// </summary>
    public void MenuyuKur(KabukPenceresi kabuk)
    {
        Uygulama app = App;
        _menuSayfalari.Clear();
        // The company name falls back to the definition name when the setting is empty.
        string firma = app.Ayar("firma_adi", app.Tanim.Ad);

        var gruplar = new List<MenuGrubu>
        {
            new("Genel",
            [
                new MenuOgesi("panel", "Panel", "izgara", () => new PanoGorunumu(app), $"{firma}  ·  güncel durum, uyarılar ve yapılacaklar"),
                new MenuOgesi("hatirlatmalar", "Hatırlatmalar", "zil", () => new HatirlatmaGorunumu(app), "Geciken ve yaklaşan vade, bitiş ve takip tarihleri"),
                new MenuOgesi("ajanda", "Ajanda", "takvim", () => new AjandaGorunumu(app), "Tarihli kayıtların aylık takvimi"),
            ])
        };

        foreach (ALMERO.Veri.MenuGrubu grup in app.MenuGruplari())
        {
            gruplar.AddRange(TanimGrubu(grup));
        }

        var yonetim = new List<MenuOgesi>();
        // The reports item appears only when at least one report is accessible.
        if (app.Raporlar.Erisilebilir().Count > 0)
        {
            yonetim.Add(new MenuOgesi("raporlar", "Raporlar", "grafik", () => new RaporlarGorunumu(app), "Tanımlı raporlar, grafikler ve Excel aktarımı"));
        }
        // The import item appears when any top-level entity (KalemUst is null) is not read-only
        // and the user holds "yaz" on it.
        if (app.Tanim.Varliklar.Values.Any(v => v.KalemUst is null && !v.SaltOkunur && app.Kimlik.Izin(v.Anahtar, "yaz")))
        {
            yonetim.Add(new MenuOgesi("aktar", "Excel'den Aktar", "yukle", () => new IceAktarGorunumu(app),
                "Listelerinizi Excel ya da CSV dosyasından toplu olarak aktarın"));
        }
        if (app.Kimlik.Yonetici)
        {
            yonetim.Add(new MenuOgesi("kullanicilar", "Kullanıcılar", "kullanici_ekle", () => new KullanicilarGorunumu(app), "Programa giriş yapabilen kişiler ve yetkileri"));
            yonetim.Add(new MenuOgesi("islem_gecmisi", "İşlem Geçmişi", "saat", () => new IslemGecmisiGorunumu(app), "Kim, ne zaman, hangi kaydı ekledi, değiştirdi ya da sildi"));
        }
        // Settings is always added; its factory builds a new AyarBaglami each time it runs, and
        // the description depends on whether the user is an administrator.
        yonetim.Add(new MenuOgesi("ayarlar", "Ayarlar", "ayar", () => new AyarlarGorunumu(AyarBaglami()),
            app.Kimlik.Yonetici ? "Firma bilgileri, program ayarları, kullanıcılar, yedekleme, e-posta ve lisans" : "Hesabım, görünüm ve lisans") { Onbellek = false });
        gruplar.Add(new MenuGrubu("Yönetim", [.. yonetim]));

        kabuk.MenuyuKur(gruplar);

        // Registers the pages that are reachable by navigation but not in the menu. Only top-level
        // readable entities are included, because Ac redirects line-item records to their parent.
        foreach ((string i, VarlikTanim k) in app.Tanim.Varliklar)
        {
            if (!_menuSayfalari.Contains("v:" + i) && k.KalemUst is null && app.Kimlik.Izin(i, "oku"))
            {
                string anahtar = i;
                // An empty description is passed as null.
                kabuk.SayfaKaydet("v:" + i, k.Baslik, k.Aciklama.Length > 0 ? k.Aciklama : null, () => new ListeGorunumu(app, anahtar));
            }
        }
        // Custom pages are registered only for the roles listed in their definition.
        foreach ((string s, SayfaTanim k) in app.Tanim.Sayfalar)
        {
            if (!_menuSayfalari.Contains("s:" + s) && app.Kimlik.RolIzinli(k.Roller))
            {
                string anahtar = s;
                kabuk.SayfaKaydet("s:" + s, k.Baslik, k.Aciklama.Length > 0 ? k.Aciklama : null, () => new OzelSayfaGorunumu(app, anahtar));
            }
        }
        foreach ((string r, RaporTanim k) in app.Tanim.Raporlar)
        {
            if (!_menuSayfalari.Contains("r:" + r) && app.Raporlar.Erisebilir(k))
            {
                string anahtar = r;
                kabuk.SayfaKaydet("r:" + r, k.Baslik, k.Aciklama.Length > 0 ? k.Aciklama : null, () => new RaporlarGorunumu(app, anahtar));
            }
        }
    }

    /// <summary>
    /// Turns one definition group into at most one menu group; it yields nothing when no item
    /// survives. Item kinds other than the four handled below are skipped.
    /// </summary>
    private IEnumerable<MenuGrubu> TanimGrubu(ALMERO.Veri.MenuGrubu g)
    {
        var app = App;
        var ogeler = new List<MenuOgesi>();
        foreach (ALMERO.Veri.MenuOgesi o in g.Ogeler)
        {
            switch (o.Tur)
            {
                case "varlik":
                {
                    string v = o.Anahtar;
                    VarlikTanim vt = app.Varlik(v);
                    // Also records the key in _menuSayfalari so MenuyuKur does not register the
                    // same page again.
                    ogeler.Add(new MenuOgesi("v:" + v, o.Baslik, o.Ikon, () => new ListeGorunumu(app, v), vt.Aciklama.Length > 0 ? vt.Aciklama : null));
                    _menuSayfalari.Add("v:" + v);
                    break;
                }
                case "sayfa":
                {
                    string s = o.Anahtar;
                    SayfaTanim st = app.Tanim.Sayfalar[s];
                    ogeler.Add(new MenuOgesi("s:" + s, o.Baslik, o.Ikon, () => new OzelSayfaGorunumu(app, s), st.Aciklama.Length > 0 ? st.Aciklama : null));
                    _menuSayfalari.Add("s:" + s);
                    break;
                }
                case "rapor":
                {
                    string r = o.Anahtar;
                    RaporTanim rt = app.Tanim.Raporlar[r];
                    ogeler.Add(new MenuOgesi("r:" + r, o.Baslik, o.Ikon, () => new RaporlarGorunumu(app, r), rt.Aciklama.Length > 0 ? rt.Aciklama : null));
                    _menuSayfalari.Add("r:" + r);
                    break;
                }
                case "baglanti":
                {
                    string url = o.Url ?? string.Empty;
                    if (url.Length > 0)
                    {
                        // The key holds the item's position and its URL, so two links to the same
                        // URL stay distinct (the third item gives "b:2:" plus the URL). An empty
                        // URL drops the item, an empty title falls back to the URL, and links are
                        // not added to _menuSayfalari.
                        ogeler.Add(new MenuOgesi("b:" + ogeler.Count + ":" + url, o.Baslik.Length > 0 ? o.Baslik : url, o.Ikon, null) { Tikla = () => Ileti.Baglanti(url) });
                    }
                    break;
                }
            }
        }
        if (ogeler.Count > 0)
        {
            yield return new MenuGrubu(g.Grup, [.. ogeler]);
        }
    }

    /// <summary>
    /// Passes session callbacks to the settings page so it can restart the program, refresh the
    /// license banner and backup indicator, and show an update.
    /// </summary>
    public AyarBaglami AyarBaglami() => new()
    {
        App = App,
        Marka = Marka,
        Lisans = Lisans,
        Yedekleyici = Yedekleyici,
        Guncelleme = Guncelleme,
        YenidenBaslat = YenidenBaslat,
        LisansDegisti = () => { if (Kabuk != null && Lisans != null) { Kabuk.LisansUyarisi = new LisansArayuzHizmeti(Lisans).AfisMetni(); } },
        YedekAlindi = YedekGostergesiniYaz,
        GuncellemeGoster = GuncellemeGoster,
    };

    // --- Rozetler, yedek göstergesi, bildirimler ---

    private void RozetleriPlanla() => Application.Current?.Dispatcher.BeginInvoke(RozetleriGuncelle, DispatcherPriority.Background);

    /// <summary>
    /// Does nothing when there is no shell or no one is logged in.
    /// </summary>
    public void RozetleriGuncelle()
    {
        if (Kabuk == null || !App.Kimlik.Girisli)
        {
            return;
        }
        try
        {
            // The window is clamped to 0–60 days with a default of 7, so a setting of 90 becomes
            // 60. Reminders from the 365-day list that fall within it set both the menu badge and
            // the bell count.
            int gun = (int)Math.Clamp(App.AyarTam("hatirlatma_rozet_gun", 7), 0, 60);
            int sayi = App.Hatirlatmalar(365).Count(h => h.Gun <= gun);
            Kabuk.RozetAyarla("hatirlatmalar", sayi);
            Kabuk.BildirimSayisi = sayi;
        }
        catch (Exception ex) when (ex is ALMERO.Veri.Hata or Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
        {
            // Only the listed exception types are logged here; any other exception propagates.
            App.GunlukYaz("Rozetler güncellenemedi: " + ex.Message);
        }
    }

    /// <summary>Yedek göstergesini son durumdan yeniden kurar (yedek alındıktan sonra).</summary>
    public void YedekGostergesiniYaz()
    {
        if (Kabuk == null) { return; }
        // A running backup takes precedence over every other state.
        if (Yedekleyici.Calisiyor)
        {
            Kabuk.Yedek = new YedekDurumu(YedekSeviyesi.Calisiyor, "Yedekleniyor…", "Lütfen bekleyin");
            return;
        }
        DateTime? son = App.Yedekleme.SonYedekZamani();
        bool ikinci = !string.IsNullOrWhiteSpace(App.Ayar("yedek_ikinci_konum"));
        // The error state appears only when there is an error and no earlier backup; otherwise the
        // state is built from the last backup time converted to local time.
        Kabuk.Yedek = Yedekleyici.SonHata is { } hata && son == null
            ? new YedekDurumu(YedekSeviyesi.Hata, "Yedek alınamadı", Tr.Kisalt(hata, 60))
            : YedekDurumu.SonYedektenUret(son?.ToLocalTime(), ikinci);
    }

    private void BildirimleriPlanla()
    {
        if (_bildirimBekliyor) { return; }
        _bildirimBekliyor = true;
        // Background priority lets pending UI work finish before the notifications are shown.
        Application.Current?.Dispatcher.BeginInvoke(BildirimleriGoster, DispatcherPriority.Background);
    }

    /// <summary>Kuyruktaki bildirimleri gösterir; aynı bildirim bir kez gösterilir.</summary>
    public void BildirimleriGoster()
    {
        // The flag is cleared first, so a trigger that arrives while notifications are shown
        // queues another pass.
        _bildirimBekliyor = false;
        var gorulen = new HashSet<string>(StringComparer.Ordinal);
        foreach (ALMERO.Veri.Bildirim b in App.BildirimleriAl())
        {
            // Duplicates are matched on type plus message within one batch only.
            if (!gorulen.Add(b.Tur + "|" + b.Mesaj)) { continue; }
            Bildir(b.Tur, b.Mesaj);
        }
    }

    // --- IGezginHedefi + IRaporGezginHedefi ---

    public void Ac(string varlik, long id)
    {
        // Ignored silently when there is no shell or the entity is unknown.
        if (Kabuk == null || !App.VarlikVar(varlik)) { return; }
        var t = App.Varlik(varlik);
        // For a line-item record, the parent id is read from the link field and the parent is
        // opened recursively, so the permission check applies to the parent. When the record or
        // the id is missing, nothing opens.
        if (t.KalemUst != null && t.KalemBaglanti != null)
        {
            // Kalem kaydında bağlı olduğu üst kayıt açılır.
            if (App.Bul(varlik, id)?.TamVeyaNull(t.KalemBaglanti) is { } ustId)
            {
                Ac(t.KalemUst, ustId);
            }
            return;
        }
        if (!App.Kimlik.Izin(varlik, "oku"))
        {
            Ileti.Uyari("Bu kaydı görme yetkiniz yok.");
            return;
        }
        Kabuk.Git("v:" + varlik, id);
    }

    public void Liste(string varlik, IReadOnlyDictionary<string, string> filtre)
    {
        // No read-permission check is made here, unlike Ac.
        if (Kabuk == null || !App.VarlikVar(varlik)) { return; }
        Kabuk.Git("v:" + varlik, new ListeParametresi(filtre));
    }

    public void Sayfa(string sayfa, IReadOnlyDictionary<string, string>? parametreler)
    {
        if (Kabuk == null) { return; }
        // A name with a "__" prefix is a built-in shell page: "__aktar" with {"v":"musteri"}
        // becomes Git("aktar", "musteri"), and other built-in pages get a null parameter.
        if (sayfa.StartsWith("__", StringComparison.Ordinal))
        {
            string ozel = sayfa[2..];
            object? parametre = ozel == "aktar" && parametreler != null && parametreler.TryGetValue("v", out string? varlik) ? varlik : null;
            Kabuk.Git(ozel, parametre);
            return;
        }
        if (!App.Tanim.Sayfalar.ContainsKey(sayfa)) { Ileti.Uyari("Sayfa bulunamadı: " + sayfa); return; }
        // An empty dictionary is passed when there are no parameters.
        Kabuk.Git("s:" + sayfa, parametreler ?? new Dictionary<string, string>());
    }

    public long? YeniKayit(string varlik, IReadOnlyDictionary<string, object?>? onDegerler) =>
        KayitIslemleri.Yeni(App, varlik, onDegerler);

    public bool Duzenle(string varlik, long id) => KayitIslemleri.Duzenle(App, varlik, id);

    public void Yazdir(string varlik, long id, string? belge, bool yaziciya) => KayitIslemleri.Yazdir(App, varlik, id, belge, yaziciya);

    public void Rapor(string rapor)
    {
        if (Kabuk == null) { return; }
        // Tries the report's own registered page first; when Git returns false, it falls back to
        // the reports view with the key.
        if (!Kabuk.Git("r:" + rapor, null))
        {
            Kabuk.Git("raporlar", rapor);
        }
    }

    public void Rapor(string rapor, IReadOnlyDictionary<string, string>? parametreler)
    {
        if (Kabuk == null) { return; }
        var p = new Dictionary<string, string>(StringComparer.Ordinal);
        if (parametreler != null)
        {
            foreach (KeyValuePair<string, string> k in parametreler)
            {
                p[k.Key] = k.Value;
            }
        }
        // Set after the copy, so it overrides any "k" the caller passed.
        p["k"] = rapor;
        if (!Kabuk.Git("r:" + rapor, p))
        {
            Kabuk.Git("raporlar", p);
        }
    }

    public void Bildir(string tur, string mesaj)
    {
        // The notification is attached to the shell only while it is visible; otherwise the window
        // argument is null.
        KabukPenceresi? pencere = Kabuk is { IsVisible: true } k ? k : null;
        switch (tur)
        {
            case "hata":
                Bildirim.Goster("İşlem yapılamadı", mesaj, BildirimTuru.Hata, pencere, 7);
                break;
            case "uyari":
                Bildirim.Goster("Uyarı", mesaj, BildirimTuru.Uyari, pencere, 7);
                break;
            case "bilgi":
                Bildirim.Goster("Bilgi", mesaj, BildirimTuru.Bilgi, pencere, 5);
                break;
            // Any unrecognized type is shown as a success notification.
            default:
                Bildirim.Goster("Tamamlandı", mesaj, BildirimTuru.Basari, pencere, 4);
                break;
        }
    }

    public void Yenile() => Kabuk?.Yenile();

    // --- Pencere geçişleri ---

    /// <summary>Lisans penceresini açar; kapandıktan sonra şerit göstergesini günceller.</summary>
    public void LisansPenceresiAc()
    {
        if (Lisans == null) { return; }
        var pencere = new LisansPenceresi(new LisansArayuzHizmeti(Lisans), Marka);
        if (Kabuk is { IsVisible: true }) { pencere.Owner = Kabuk; }
        pencere.ShowDialog();
        // The banner is refreshed after the dialog closes, because the license may have changed.
        if (Kabuk != null) { Kabuk.LisansUyarisi = new LisansArayuzHizmeti(Lisans).AfisMetni(); }
    }

    /// <summary>Yeni sürüm penceresini gösterir; kurulum verilirse kapatma istenir.</summary>
    public void GuncellemeGoster(ALMERO.Lisans.GuncellemeBildirimi yeni)
    {
        if (Guncelleme == null) { return; }
        // The current version is shown with three parts, such as 2.4.1.
        string mevcut = Guncelleme.MevcutSurum.ToString(3);
        // When installation is accepted, the flag is set first, and KapatmaIstendi is queued on
        // the dispatcher so it runs after the current handler returns.
        var hizmet = new GuncellemeArayuzHizmeti(Guncelleme, yeni, () =>
        {
            GuncellemeIcinKapaniyor = true;
            Application.Current?.Dispatcher.BeginInvoke(() => KapatmaIstendi?.Invoke(this, EventArgs.Empty));
        });
        var pencere = new GuncellemePenceresi(new GuncellemeBilgisi(yeni.Surum, mevcut, yeni.Boyut, yeni.Notlar), hizmet, Marka);
        if (Kabuk is { IsVisible: true }) { pencere.Owner = Kabuk; }
        pencere.ShowDialog();
    }

    /// <summary>Aynı programı yeniden açar ve kapatma ister.</summary>
    public void YenidenBaslat()
    {
        // The flag is set before the attempt, and closing is requested even when the process does
        // not start or ProcessPath is null.
        YenidenBaslatiliyor = true;
        try
        {
            string? yol = Environment.ProcessPath;
            if (yol != null)
            {
                string[] tum = Environment.GetCommandLineArgs().Skip(1).ToArray();
                // Keeps only arguments that start with "--veri", the exact "--demo", and the value
                // after "--veri". For example, "--veri D:\x --y 1 --demo" keeps "--veri", "D:\x"
                // and "--demo", and each is wrapped in quotes.
                IEnumerable<string> args = tum.Where((a, i) => a.StartsWith("--veri", StringComparison.OrdinalIgnoreCase) || a == "--demo" || (i > 0 && tum[i - 1].Equals("--veri", StringComparison.OrdinalIgnoreCase)));
                Process.Start(new ProcessStartInfo(yol, string.Join(' ', args.Select(a => "\"" + a + "\""))) { UseShellExecute = false });
            }
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            App.GunlukYaz("Yeniden başlatılamadı: " + ex.Message);
        }
        KapatmaIstendi?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        _rozetZamanlayici?.Stop();
        Yedekleyici.Dispose();
        App.Bildirildi -= BildirimGeldi;
        KayitIslemleri.Degisti -= KayitDegisti;
        // The static references are cleared only while they still point at this session, so a
        // newer session stays registered.
        if (ReferenceEquals(Gezgin.Hedef, this)) { Gezgin.Hedef = null; }
        if (ReferenceEquals(Etkin, this)) { Etkin = null; }
    }

    /// <summary>
    /// Falls back to "1.0.0" when there is no version.
    /// </summary>
    internal static string SurumMetni(Version? v) => v?.ToString(3) ?? "1.0.0";

    /// <summary>
    /// The text is lowercased invariantly and hashed with SHA-256 over UTF-8, and the first 6 bytes
    /// give 12 lowercase hex characters; inputs that differ only in case get the same id.
    /// </summary>
    internal static string KisaKimlik(string metin) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(metin.ToLowerInvariant())), 0, 6).ToLower(CultureInfo.InvariantCulture);
}
