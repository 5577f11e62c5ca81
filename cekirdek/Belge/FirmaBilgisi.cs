namespace ALMERO.Belge;

/// <summary>Belge başlığında gösterilen firma kimliği.</summary>
public sealed class FirmaBilgisi
{
    /// <summary>Firma adı.</summary>
    public string Ad { get; set; } = "";

    /// <summary>Logo dosyasının yolu (PNG, JPEG veya BMP); yoksa null.</summary>
    public string? LogoYolu { get; set; }

    /// <summary>Adres.</summary>
    public string? Adres { get; set; }

    /// <summary>Telefon (biçimlenmiş).</summary>
    public string? Telefon { get; set; }

    /// <summary>E-posta adresi.</summary>
    public string? Eposta { get; set; }

    /// <summary>Web sitesi.</summary>
    public string? WebSitesi { get; set; }

    /// <summary>Vergi dairesi.</summary>
    public string? VergiDairesi { get; set; }

    /// <summary>Vergi numarası.</summary>
    public string? VergiNo { get; set; }

    /// <summary>Başlığın altına eklenen ek satırlar (ör. MERSİS No).</summary>
    public List<string> EkSatirlar { get; } = [];
}
