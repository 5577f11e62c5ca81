/*
 * A navigation target that ignores every call. Creating a record reports null and editing reports
 * false, the same results Gezgin gives when it has no Hedef.
 */
namespace ALMERO.Arayuz;

/// <summary>
/// Hiçbir şey yapmayan gezgin hedefi.
/// </summary>
internal sealed class SessizGezgin : IGezginHedefi
{
    public void Ac(string varlik, long id) { }
    public void Liste(string varlik, IReadOnlyDictionary<string, string?>? filtre) { }
    public void Sayfa(string sayfa, IReadOnlyDictionary<string, string?>? parametreler) { }
    public long? YeniKayit(string varlik, IReadOnlyDictionary<string, object?>? onDegerler) => null;
    public bool Duzenle(string varlik, long id) => false;
    public void Yazdir(string varlik, long id, string? belge, bool yaziciya) { }
    public void Rapor(string rapor) { }
    public void Bildir(string tur, string mesaj) { }
    public void Yenile() { }
}
