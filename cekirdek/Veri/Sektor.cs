namespace ALMERO.Veri;

/// <summary>Sektör paketi: tanımı (<c>tanim.json</c>) ve davranışları verir. Tanım ilk kez
/// <see cref="Marka"/> ya da <see cref="Tanim"/> okunurken okunur; bozuksa hata orada çıkar.</summary>
public abstract class Sektor
{
    private readonly Lazy<ProgramTanimi> _tanim;

    /// <summary>Tanım ilk okunuşta bir kez okunur; hatası da saklanır.</summary>
    protected Sektor() => _tanim = new Lazy<ProgramTanimi>(() => TanimOkuyucu.Oku(TanimMetni()));

    /// <summary>Okunmuş ve denetlenmiş tanım.</summary>
    public ProgramTanimi Tanim => _tanim.Value;

    /// <summary>Marka.</summary>
    public Marka Marka => Tanim.Marka;

    /// <summary>Tanımın JSON metni.</summary>
    protected abstract string TanimMetni();

    /// <summary>Davranışları (işlevleri) kaydeder.</summary>
    public virtual void DavranisKur(Davranis d) { }

    /// <summary>Sektör derlemesine gömülü kaynağın metni (örneğin <c>tanim.json</c>).</summary>
    protected string GomuluKaynak(string ad)
    {
        using var akis = GetType().Assembly.GetManifestResourceStream(ad)
            ?? throw new Hata($"Gömülü kaynak bulunamadı: {ad}");
        using var okuyucu = new StreamReader(akis);
        return okuyucu.ReadToEnd();
    }
}
