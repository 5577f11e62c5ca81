/*
 * Builds the interface's brand record from a sector's brand data, filling gaps with fixed
 * defaults, and lets an ArayuzSektoru override the sector line, heading, firm texts and support
 * contacts. Intro bullets are taken from at most five non-empty lines; each line may name its icon
 * before a bar.
 */
using ALMERO.Veri;

namespace ALMERO.Arayuz;

/// <summary>Veri katmanının <see cref="Sektor"/> nesnesini arayüzün <see cref="MarkaBilgisi"/>'sine çevirir.</summary>
public static class MarkaDonusturucu
{
    public static MarkaBilgisi Uret(Sektor sektor)
    {
        var marka = sektor.Marka;
        var arayuz = sektor as ArayuzSektoru;
        var maddeler = new List<MarkaMaddesi>();
        // The loop stops after five bullets; blank lines are skipped but still advance i.
        for (var i = 0; i < marka.GirisMaddeleri.Count && maddeler.Count < 5; i++)
        {
            var satir = marka.GirisMaddeleri[i] ?? string.Empty;
            var ayirac = satir.IndexOf('|');
            // "belge | Rapor al" gives icon "belge" and text "Rapor al"; a bar at position 0 fails
            // ayirac > 0, so the whole line, bar included, becomes the text with a default icon
            // chosen by index, wrapping every five lines.
            if (ayirac > 0) maddeler.Add(new MarkaMaddesi(satir[..ayirac].Trim(), satir[(ayirac + 1)..].Trim()));
            else if (satir.Trim().Length > 0) maddeler.Add(new MarkaMaddesi(VarsayilanSimgeler[i % VarsayilanSimgeler.Length], satir.Trim()));
        }
        var sektorAdi = string.IsNullOrWhiteSpace(marka.Sektor) ? "Yönetim Programı" : marka.Sektor.Trim();
        // The suffix is never doubled: "Muhasebe" becomes "Muhasebe Programı", while "Muhasebe
        // Programı" stays as it is.
        var sektorSatiri = arayuz?.SektorSatiri ??
            (sektorAdi.EndsWith("Programı", StringComparison.Ordinal) ? sektorAdi : sektorAdi + " Programı");
        return new MarkaBilgisi
        {
            Ad = marka.Ad,
            Sektor = sektorSatiri,
            Baslik = arayuz?.GirisBasligi ??
                     (string.IsNullOrWhiteSpace(marka.Slogan)
                         ? "Tüm kayıtlarınız tek yerde, düzenli ve güvende."
                         : marka.Slogan.TrimEnd('.') + "."),
            Slogan = marka.Slogan,
            Renk = marka.Renk,
            Simge = marka.Ikon,
            Surum = marka.Surum,
            UrunKodu = marka.UrunKodu,
            Maddeler = maddeler,
            FirmaEtiketi = arayuz?.FirmaEtiketi ?? "Firma",
            FirmaOrnegi = arayuz?.FirmaOrnegi ?? "Örn. Yıldız Ticaret",
            DestekTelefonu = arayuz?.DestekTelefonu,
            DestekEposta = arayuz?.DestekEposta,
            DestekAdresi = string.IsNullOrWhiteSpace(marka.DestekAdresi) ? "https://destek.example" : marka.DestekAdresi,
        };
    }

    private static readonly string[] VarsayilanSimgeler = ["onay", "zil", "belge", "kullanicilar", "bulut"];
}
