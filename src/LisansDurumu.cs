/*
 * A read-only snapshot of a licence state, filled through init properties; the object counts as
 * usable unless KullanilabilirMi is set false.
 */
namespace ALMERO.Arayuz;

public sealed class LisansDurumu
{
    public LisansDurumTuru Tur { get; init; }
    public bool KullanilabilirMi { get; init; } = true;
    public int? KalanGun { get; init; }
    public string? Sahip { get; init; }
    public string? LisansNo { get; init; }
    public DateTime? BitisTarihi { get; init; }
    public string Ozet { get; init; } = string.Empty;
}
