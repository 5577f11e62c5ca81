namespace ALMERO.Veri;

/// <summary>Bir kayıt: alan anahtarından değere. Olmayan anahtar hata vermez, <c>null</c> döner.</summary>
public class Kayit : Dictionary<string, object?>
{
    public Kayit() : base(StringComparer.Ordinal) { }
    public Kayit(IDictionary<string, object?> kaynak) : base(kaynak, StringComparer.Ordinal) { }

    /// <summary>Olmayan anahtar için <c>null</c>.</summary>
    public new object? this[string anahtar]
    {
        get => TryGetValue(anahtar, out var d) ? d : null;
        set => base[anahtar] = value;
    }

    /// <summary>"id" alanı; yoksa 0.</summary>
    public long Id => Tam("id");

    public string Metin(string a) => Cevir.Metin(this[a]);
    public string? MetinVeyaNull(string a) => Cevir.MetinVeyaNull(this[a]);
    public long Tam(string a) => Cevir.Tam(this[a]);
    public long? TamVeyaNull(string a) => Cevir.TamVeyaNull(this[a]);

    /// <summary>Alan var, boş ya da null değil.</summary>
    public bool Var(string a) => !Cevir.NullVeyaBos(this[a]);

    /// <summary>Sığ kopya.</summary>
    public Kayit Kopya() => new(this);
}
