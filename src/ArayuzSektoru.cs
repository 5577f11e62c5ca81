namespace ALMERO.Arayuz;

/// <summary>Arayüz katmanının sektöre özel uzantıları: ortak temel sınıfın bilmediği, sadece arayüzde görünen
/// metinler ve ekran senaryoları. Varsayılanlar markadan türetilen davranışı korur.</summary>
public abstract class ArayuzSektoru : ALMERO.Veri.Sektor
{
    /// <summary>Girişteki slogan altı kısa cümle; null ise markadan otomatik türetilir.</summary>
    public virtual string? GirisBasligi => null;

    /// <summary>Pencere üstündeki sektör satırı; null ise markanın Sektör alanından türetilir.</summary>
    public virtual string? SektorSatiri => null;

    /// <summary>Firma alanının etiketi.</summary>
    public virtual string FirmaEtiketi => "Firma";

    /// <summary>Firma alanının örnek metni.</summary>
    public virtual string? FirmaOrnegi => null;

    /// <summary>"Destek" satırlarının telefon ve e-posta değerleri; boşsa gösterilmez.</summary>
    public virtual string? DestekTelefonu => null;
    /// <summary>
    /// Both default to null, so a sector shows support contact lines only when it overrides them.
    /// The password reset window shows its support line only when the brand supplies one.
    /// </summary>
    public virtual string? DestekEposta => null;

    /// <summary>Örnek veri kurulumunda kullanılan firma adı; null ise "Örnek " ve sektör adı.</summary>
    public virtual string? DemoFirmaAdi => null;

    /// <summary>Sektöre özel ekran senaryoları: komut satırı <c>--ekran-goruntusu</c> kipinde gezilir.</summary>
    public virtual IEnumerable<EkranSenaryosu> EkranSenaryolari(ALMERO.Veri.Uygulama app) => Array.Empty<EkranSenaryosu>();
}

/// <summary>Denetim için gezilecek tek bir ekran.</summary>
public sealed record EkranSenaryosu(string Ad, string Sayfa, object? Parametre = null);
