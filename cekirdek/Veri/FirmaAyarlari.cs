namespace ALMERO.Veri;

/// <summary>Belgelerde kullanılan firma bilgileri; <c>firma_*</c> ve <c>belge_alt_notu</c> ayarlarından okunur.
/// Boş metin "girilmemiş" demektir.</summary>
public sealed class FirmaAyarlari
{
    private readonly Uygulama _app;
    internal FirmaAyarlari(Uygulama app) => _app = app;

    public string Ad => _app.Ayar("firma_adi", "");
    public string Adres => _app.Ayar("firma_adres", "");
    /// <summary>Ham telefon; <see cref="Tr.TelefonBicim"/> ile gösterilir.</summary>
    public string Telefon => _app.Ayar("firma_telefon", "");
    public string Eposta => _app.Ayar("firma_eposta", "");
    public string Web => _app.Ayar("firma_web", "");
    public string VergiDairesi => _app.Ayar("firma_vergi_dairesi", "");
    public string VergiNo => _app.Ayar("firma_vergi_no", "");
    public string Mersis => _app.Ayar("firma_mersis", "");
    /// <summary>Logo dosyasının tam yolu; ayar yoksa ya da dosya yoksa <c>null</c>.</summary>
    public string? LogoYolu => _app.DosyaYolu(_app.Ayar("firma_logo"));
    /// <summary>Belgelerin altına yazılan not.</summary>
    public string? BelgeAltNotu => _app.Ayar("belge_alt_notu") is { Length: > 0 } n ? n : null;
}
