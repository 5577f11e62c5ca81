// Özel sayfaları ortak çerçevede gösteren kap: sayfanın aksiyonları üst şeritte durur,
// şerit boşsa gizlenir; sayfa "Baglam.Ek" üzerinden bu kontrole erişebilir.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ALMERO.Veri;

namespace ALMERO.Arayuz;

/// <summary>
/// Saf C# sayfalardan herhangi biri bir gezinme anahtarıyla açılabilsin diye ortak çerçeve.
/// Dönüş değeri şu biçimlerde gösterilir: çıplak <see cref="UIElement"/>,
/// <see cref="SayfaIcerigi"/> (başlık, alt başlık, aksiyonlar ve kaydırma ayarıyla) ya da
/// başka bir değer (metne çevrilip kart içinde). <c>null</c> dönülürse boş bilgi kartı
/// gösterilir. Yenilemede kaydırma konumu korunur.
/// <para/>Hata yalıtımı: <see cref="Hata"/> uyarı kartı olarak, diğer istisnalar günlüğe
/// yazılıp hata kartı olarak gösterilir (<see cref="SonHata"/>).
/// <para/><c>SayfaBaglami.Ek</c> olarak bu kontrol (this) geçirilir; sayfa
/// <see cref="Tanim"/>, <see cref="Baglam"/>, <see cref="Yenile"/> ve
/// <see cref="SonHata"/> üyelerine buradan erişebilir. Her çizimin sonunda, sayfa
/// kabukta aktifse pencere başlığı güncellenir (bkz. BasligiYaz).
/// </summary>
public sealed class OzelSayfaGorunumu : UserControl, IYenilenebilir, IGezinmeHedefi
{
    private readonly Uygulama _app;
    private readonly SayfaTanim _tanim;
    private readonly SayfaBaglami _baglam;
    private readonly ContentControl _govde = new() { Focusable = false };
    private readonly StackPanel _aksiyonlar = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
    private ScrollViewer? _kaydirici;
    private string _baslik;
    private string? _altBaslik;

    public OzelSayfaGorunumu(Uygulama app, string sayfa, IReadOnlyDictionary<string, string>? parametreler = null)
    {
        _app = app;
        if (!app.Tanim.Sayfalar.TryGetValue(sayfa, out var s))
            throw new Hata("Sayfa bulunamadı: " + sayfa);
        _tanim = s;
        _baslik = _tanim.Baslik;
        _altBaslik = _tanim.Aciklama.Length > 0 ? _tanim.Aciklama : null;
        _baglam = new SayfaBaglami(parametreler)
        {
            YenileIslemi = Ciz,
            AcIslemi = (v, id) => Gezgin.Ac(v, id),
            BildirIslemi = (tur, mesaj) => Gezgin.Bildir(tur, mesaj),
            YeniKayitIslemi = (v, on) => { if (KayitIslemleri.Yeni(_app, v, on == null ? null : new Dictionary<string, object?>(on)) is not null) Ciz(); },
        };
        _baglam.Ek = this;
        var kok = new DockPanel();
        var ustSerit = new Border { Padding = new Thickness(26, 16, 26, 0), Child = _aksiyonlar };
        DockPanel.SetDock(ustSerit, Dock.Top);
        kok.Children.Add(ustSerit);
        kok.Children.Add(_govde);
        Content = kok;
        Ciz();
        Loaded += (_, _) => BasligiYaz();
    }

    /// <summary>Sayfanın tanımı.</summary>
    public SayfaTanim Tanim => _tanim;

    /// <summary>Kabuğun bu sayfaya verdiği çalışma bağı.</summary>
    public SayfaBaglami Baglam => _baglam;

    /// <summary>En son çizimde yakalanan istisna (yoksa null).</summary>
    public Exception? SonHata { get; private set; }

    /// <summary>En son çizimde gösterilen içerik.</summary>
    public UIElement? Icerik { get; private set; }

    /// <summary>Kabuğun Yenile'si buraya gelir.</summary>
    public void Yenile() => Ciz();

    /// <summary>Gezinme parametresi bir metin sözlüğüyse sayfanın
    /// <see cref="SayfaBaglami.Parametreler"/>'i onunla değiştirilip sayfa yeniden çizilir;
    /// aksi görmezden gelinir.</summary>
    public void Gezinildi(object? parametre)
    {
        // Any other parameter leaves the current parameters and the drawn content unchanged.
        if (parametre is not IReadOnlyDictionary<string, string> parametreHaritasi) return;
        _baglam.Parametreler.Clear();
        foreach (var (a, d) in parametreHaritasi)
            _baglam.Parametreler[a] = d;
        Ciz();
    }

    private void Ciz()
    {
        // Yenilemede kaydırma konumu korunsun.
        var konum = _kaydirici?.VerticalOffset ?? 0;
        SonHata = null;
        object? sonuc;
        UIElement icerik; bool kaydirsin;
        try {
            var yazici = _app.Davranis.SayfaFn(_tanim.Anahtar)
                ?? throw new Hata("Taşınmamış fonksiyon: sayfalar." + _tanim.Anahtar);
            // The role check runs after the function lookup, so a page with no function reports
            // that before it reports a missing role.
            if (!_app.Kimlik.RolIzinli(_tanim.Roller)) throw new Hata("Bu sayfaya erişim yetkiniz yok. Yöneticinizle görüşün.");
            sonuc = yazici(_app, _baglam);
        } catch (Hata h) {
            sonuc = Ui.Kart(Ui.Uyari(h.Message, "uyari"), null);
        } catch (Exception x) {
            // Only unexpected exceptions are kept in SonHata and logged; a Hata is treated as a
            // message for the user and leaves SonHata null.
            SonHata = x;
            _app.GunlukYaz("Sayfa çizilemedi (" + _tanim.Anahtar + "): " + x);
            sonuc = Ui.Kart(Ui.Dikey(10,
                Ui.Uyari("Sayfa hazırlanırken bir hata oluştu: " + x.Message, "hata"),
                Ui.Ipucu("Ayrıntılar günlük dosyasına yazıldı.")), null);
        }
        _aksiyonlar.Children.Clear();
        // Title, subtitle and scrolling are reset on every draw so that values from an earlier
        // SayfaIcerigi do not carry over when the page later returns something else.
        kaydirsin = true; _baslik = _tanim.Baslik; _altBaslik = _tanim.Aciklama.Length > 0 ? _tanim.Aciklama : null;
        if (sonuc is SayfaIcerigi si) {
            icerik = si.Icerik;
            kaydirsin = si.Kaydir;
            if (!string.IsNullOrWhiteSpace(si.Baslik)) _baslik = si.Baslik!;
            if (si.AltBaslik != null) _altBaslik = si.AltBaslik;
            // Actions get a left gap so that consecutive buttons in the right-aligned strip stay
            // apart.
            foreach (var a in si.Aksiyonlar) { if (a is FrameworkElement fc) fc.Margin = new Thickness(8, 0, 0, 0); _aksiyonlar.Children.Add(a); }
        } else icerik = sonuc switch {
            UIElement u => u,
            null => Ui.Kart(Ui.Bos("Bu sayfada gösterilecek bilgi yok.", _tanim.Ikon)),
            _ => Ui.Kart(Ui.Yazi(Cevir.Metin(sonuc), false, 13, false, wrap: true)),
        };
        Icerik = icerik;
        _aksiyonlar.Visibility = _aksiyonlar.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Content that is already a ScrollViewer is not wrapped again, so there are never two
        // nested vertical scroll areas.
        if (kaydirsin && icerik is not ScrollViewer)
        {
            if (icerik is FrameworkElement fe) fe.Margin = new Thickness(26, _aksiyonlar.Children.Count > 0 ? 12 : 22, 26, 26);
            _kaydirici = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = icerik, Focusable = false };
            _govde.Content = _kaydirici;
            // The local copy ties the deferred scroll to this viewer, so a later draw that
            // replaces _kaydirici does not receive the old offset.
            var kaydirici = _kaydirici;
            // Restoring is queued at Loaded priority because the new viewer has no layout yet and
            // an immediate ScrollToVerticalOffset would be clamped to zero.
            if (konum > 0)
                Dispatcher.BeginInvoke(new Action(() => kaydirici.ScrollToVerticalOffset(konum)), DispatcherPriority.Loaded);
        }
        else
        {
            // When a page supplies its own ScrollViewer, it is the one whose offset is read on the
            // next refresh; otherwise this is null and the position restarts at 0.
            _kaydirici = icerik as ScrollViewer;
            if (icerik is FrameworkElement fe && icerik is not ScrollViewer) fe.Margin = new Thickness(26, 12, 26, 22);
            _govde.Content = icerik;
        }
        BasligiYaz();
    }

    private void BasligiYaz()
    {
        // The title is written only when this page is the active one in the shell, so a page
        // refreshing in the background cannot overwrite another page's title.
        if (Window.GetWindow(this) is KabukPenceresi k && k.AktifSayfa == this)
            k.SayfaBasligiAyarla(_baslik, _altBaslik);
    }
}
