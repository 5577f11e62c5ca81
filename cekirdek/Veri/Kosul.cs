namespace ALMERO.Veri;

/// <summary>Koşul: alan = değer eşitliklerinin VE'si; anahtarlar liste süzgecinin sözcükleriyle
/// (<c>alan</c>, <c>alan__bas</c>, <c>alan__bit</c>, değer <c>__bos</c>) yazılır.</summary>
public class Kosul : Dictionary<string, object?>
{
    public Kosul() : base(StringComparer.Ordinal) { }

    /// <summary>Hiç koşul yok.</summary>
    public bool Bos => Count == 0;
}

/// <summary>Tanımda "buraya bir fonksiyon gelir" işareti; fonksiyonun kendisi <see cref="Davranis"/>'tadır.</summary>
public sealed class FnIsareti
{
    public static readonly FnIsareti Ornek = new();
    private FnIsareti() { }
}
