namespace ALMERO.Veri;

/// <summary>Kullanıcıya olduğu gibi gösterilen hata.</summary>
public class Hata : Exception
{
    public Hata(string mesaj) : base(mesaj) { }
}

/// <summary>Form doğrulama hatası: alan anahtarından iletiye. Anahtarlar alan anahtarı,
/// <c>kalem.&lt;satır&gt;.&lt;alan&gt;</c> ya da genel ileti için <c>_genel</c>.</summary>
public class DogrulamaHatasi : Hata
{
    public IReadOnlyDictionary<string, string> Hatalar { get; }

    public DogrulamaHatasi(IReadOnlyDictionary<string, string> hatalar)
        : base(string.Join(" ", hatalar.Values)) => Hatalar = hatalar;
}
