using ALMERO.Lisans;

namespace ALMERO.Arayuz;

/// <summary>
/// IGuncellemeHizmeti — güncelleme bildirim penceresi ile ALMERO.Lisans.
/// GuncellemeHizmeti köprüsü. GuncellemeHizmeti ilerleme için
/// IProgress&lt;GuncellemeIlerlemesi&gt; istediğinden, pencerenin iki ayrı
/// IProgress&lt;double&gt;/IProgress&lt;string&gt; geri çağrısı köprüde birleştirilir.
/// </summary>
public sealed class GuncellemeArayuzHizmeti(GuncellemeHizmeti hizmet, GuncellemeBildirimi bildirim,
                                             Action kapat) : IGuncellemeHizmeti
{
    public async Task Guncelle(GuncellemeBilgisi bilgi, IProgress<double> ilerleme, IProgress<string> durum)
    {
        // Progress is created on the calling thread, so callbacks return to the UI context.
        var ic = new Progress<GuncellemeIlerlemesi>(i =>
        {
            durum.Report(i.Durum);
            // Reports without a ratio update only the status text.
            if (i.Oran is { } oran) ilerleme.Report(oran);
        });
        await hizmet.GuncelleAsync(bildirim, ic);
        // The window closes only on success; if the update throws, it stays open.
        kapat();
    }
}
