/*
 * Passes the query and 8 to the app's search, then flattens every group's results into one list,
 * tagging each result with its group's entity name, icon and a "v:"-prefixed dialog key.
 */
using ALMERO.Veri;

namespace ALMERO.Arayuz;

/// <summary>
/// IAramaHizmeti — arama penceresi ile ALMERO.Veri.Uygulama.Arama köprüsü.
/// </summary>
public sealed class AramaArayuzHizmeti(Uygulama app) : IAramaHizmeti
{
    public IReadOnlyList<AramaSonucu> Ara(string sorgu)
    {
        var sonuc = new List<AramaSonucu>();
        foreach (var grup in app.Arama.Ara(sorgu, 8))
        {
            foreach (var s in grup.Sonuclar)
            {
                var diyalog = "v:" + grup.Varlik.Anahtar;
                sonuc.Add(new AramaSonucu(grup.Varlik.Tekil, s.Ad, s.Ek, diyalog, null, s.Id, grup.Varlik.Ikon));
            }
        }
        return sonuc;
    }
}
