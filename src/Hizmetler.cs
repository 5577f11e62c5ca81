using System;
using System.Windows;
using ALMERO.Lisans;

namespace ALMERO.Arayuz;

/// <summary>
/// Arayüzün lisans motoruna baktığı hizmet.
/// </summary>
public interface ILisansHizmeti
{
    LisansDurumu Durum { get; }
    string BilgisayarKodu { get; }
    string Etkinlestir(string anahtar);
    bool SifirlamaKoduDogrula(string kod);

    /// <summary>Reddedilen anahtarda önerilecek biçim örneği.</summary>
    string AnahtarOrnegi => "CY1.xxxxxxxx…";
}

/// <summary>Kurulum sihirbazında girilen bilgiler.</summary>
public sealed class KurulumBilgisi
{
    public string FirmaAdi { get; set; } = string.Empty;
    public string YoneticiAdi { get; set; } = string.Empty;
    public string KullaniciAdi { get; set; } = "yonetici";
    public string Sifre { get; set; } = string.Empty;
    public string? Telefon { get; set; }
    public string? Il { get; set; }
    public bool OrnekVeri { get; set; }
    public bool BulutYedegi { get; set; }
    public string? BulutKlasoru { get; set; }
}

public sealed record BulutKlasoru(string Ad, string Yol);
public sealed record GuncellemeBilgisi(string YeniSurum, string MevcutSurum,
    long Boyut, string Notlar);

/// <summary>Üstteki arama kutusunun bir öğesi. <paramref name="Tur"/> gruplamayı
/// belirler; <paramref name="SayfaAnahtari"/> hangi sayfanın açılacağı;
/// <paramref name="KayitId"/> doluysa detayın o kayıtla açılacağını söyler.</summary>
public sealed record AramaSonucu(string Tur, string Baslik, string Ayrinti,
    string SayfaAnahtari, string? Filtre = null, object? KayitId = null, string? Simge = null);

/// <summary>
/// Soldaki menünün tek satırı.
/// </summary>
public sealed class MenuOgesi : System.ComponentModel.INotifyPropertyChanged
{
    private string _etiket;
    private string? _simge;
    private int? _rozet;
    private bool _gorunur = true;

    public MenuOgesi(string anahtar, string etiket, string simge = null,
                     Func<UIElement> sayfa = null, string altBaslik = null)
    {
        Anahtar = anahtar;
        _etiket = etiket;
        _simge = simge;
        Sayfa = sayfa;
        AltBaslik = altBaslik;
    }

    public string Anahtar { get; }

    public string Etiket { get => _etiket; set => Ayarla(ref _etiket, value); }
    public string? Simge { get => _simge; set => Ayarla(ref _simge, value); }
    /// <summary>
    /// RozetMetni is derived from _rozet, so its change is raised only when the value really
    /// changed.
    /// </summary>
    public int? Rozet { get => _rozet; set { if (Ayarla(ref _rozet, value)) Degisti(nameof(RozetMetni)); } }
    /// <summary>
    /// Null for a null, zero or negative count, so no badge is shown. 100 and above show as "99+",
    /// e.g. 150 gives "99+".
    /// </summary>
    public string? RozetMetni => _rozet is > 0 ? (_rozet > 99 ? "99+" : _rozet.Value.ToString(Bicim.Kultur)) : null;
    public bool Gorunur { get => _gorunur; set => Ayarla(ref _gorunur, value); }

    public string? SayfaBasligi { get; set; }

    public string? AltBaslik { get; set; }

    public Func<UIElement>? Sayfa { get; set; }
    public Action? Tikla { get; set; }

    /// <summary>false: her açılışta Sayfa() ile baştan üretilir.
    /// true: ilk açılıştaki UIElement önbellekte tutulur.</summary>
    public bool Onbellek { get; set; } = true;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The property name comes from the calling setter, so Ayarla must be called directly from the
    /// property it updates.
    /// </summary>
    private bool Ayarla<T>(ref T alan, T deger, [System.Runtime.CompilerServices.CallerMemberName] string? ad = null)
    {
        // Setting an equal value raises no event and returns false, so dependent notifications are
        // skipped too.
        if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(alan, deger)) return false;
        alan = deger;
        Degisti(ad);
        return true;
    }

    private void Degisti(string? ad)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(ad));
}

public sealed class MenuGrubu
{
    public MenuGrubu(string baslik, params MenuOgesi[] ogeler)
    {
        Baslik = baslik;
        // Copies the array, so later Add/Remove on Ogeler does not touch the caller's array.
        Ogeler = new System.Collections.Generic.List<MenuOgesi>(ogeler);
    }

    public string Baslik { get; set; }
    public System.Collections.Generic.List<MenuOgesi> Ogeler { get; }
}

/// <summary>Üstteki hızlı işlem şeridindeki bir öğe.</summary>
public sealed record HizliIslem(string Etiket, string Simge, Action Tikla);

public sealed record YedekDurumu(YedekSeviyesi Seviye, string Baslik, string Aciklama)
{
    /// <summary>Son yedek tarihinden «Yedek durumu» rozetini üretir:
    /// 2 günden yeni İyi, 7 günden yeni Uyarı, daha eskisi ya da hiç yoksa Hata.</summary>
    public static YedekDurumu SonYedektenUret(DateTime? sonYedek, bool bulutVar = false)
    {
        // A missing date always yields Hata with a prompt to back up now.
        if (sonYedek is not { } tarih)
            return new YedekDurumu(YedekSeviyesi.Hata, "Yedek alınmadı", "Şimdi yedeklemek için tıklayın");

        TimeSpan fark = DateTime.Now - tarih;
        string baslik = bulutVar ? "Yedeklendi + bulut" : "Yedeklendi";
        // Under 2 days gives 0 (Iyi), under 7 gives 1 (Uyari), anything older gives 2 (Hata). A
        // backup 3.5 days old is rated Uyari. A future date gives a negative span and counts as Iyi.
        int derece = fark.TotalDays < 2 ? 0 : fark.TotalDays < 7 ? 1 : 2;
        // The int is cast straight to the enum, so Iyi, Uyari and Hata must keep their order at the
        // start of YedekSeviyesi. The cloud suffix is dropped once the backup counts as old.
        return new YedekDurumu((YedekSeviyesi)derece, derece == 2 ? "Yedek eski" : baslik,
            "Son: " + Bicim.Goreli(tarih));
    }
}

public sealed record KullaniciBilgisi(string AdSoyad, string Rol);
