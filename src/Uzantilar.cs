using System.Windows;
using ALMERO.Belge;
using ALMERO.Veri;

namespace ALMERO.Arayuz;

// =====================================================================
//  Sayfa içeriği — bir gezgin sayfasından ne beklendiği bu sözleşmede
// =====================================================================

/// <summary>Bir gezgin sayfasının döndürdüğü içerik ve üst çubuk aksiyonları.</summary>
public sealed class SayfaIcerigi
{
    public SayfaIcerigi(UIElement icerik, string? baslik = null)
    {
        Icerik = icerik;
        Baslik = baslik;
    }

    public UIElement Icerik { get; }
    public string? Baslik { get; set; }
    public string? AltBaslik { get; set; }
    public List<UIElement> Aksiyonlar { get; } = [];
    /// <summary>
    /// True by default, so the page content scrolls unless a page sets this to false.
    /// </summary>
    public bool Kaydir { get; set; } = true;
}

// =====================================================================
//  UI uzantı yardımcıları — gezgin sayfalarının tekrar ettiği kısa
//  yazımlar (parametre, gezinti, belge üretimi).
// =====================================================================

/// <summary>Gezgin sayfalarının kullandığı kısa yardımcılar.</summary>
public static class ArayuzUzantilari
{
    // ---- Sayfa parametresi yazma -----------------------------------------

    /// <summary>Sayfa parametresini metin olarak yazar; <c>null</c> değer parametreyi kaldırır.</summary>
    public static SayfaBaglami Parametre(this SayfaBaglami baglam, string ad, object? deger)
    {
        // Removing on null, rather than storing an empty value, keeps the key out of the parameter
        // dictionary entirely.
        if (deger == null) baglam.Parametreler.Remove(ad);
        else baglam.Parametreler[ad] = Cevir.Metin(deger);
        return baglam;
    }

    /// <summary>Başka bir gezgin sayfasına git.</summary>
    public static void Git(this SayfaBaglami baglam, string sayfa, object? parametreler = null)
        => Gezgin.Sayfa(sayfa, parametreler);

    /// <summary>Davranış yazarı: belge üretim yolunu gösterim katmanına (BelgeYazici) sarar.</summary>
    public static Davranis BelgeYaz(this Davranis d, string belge,
                                    Action<BelgeYazici, Kayit, Uygulama> fn)
        => d.Belge(belge, (yazici, kayit, app) => fn((BelgeYazici)yazici, kayit, app));
}
