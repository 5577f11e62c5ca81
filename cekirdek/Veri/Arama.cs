using System.Globalization;

namespace ALMERO.Veri;

/// <summary>Genel arama: okunabilen üst düzey varlıkların arama alanlarında (telefonda rakamlarla da).</summary>
public sealed class Arama(Uygulama app)
{
    /// <summary>Varlık başına en çok <paramref name="enFazla"/> sonuç; sonucu olmayan varlık yer almaz.</summary>
    public IReadOnlyList<AramaGrubu> Ara(string sorgu, int enFazla)
    {
        var gruplar = new List<AramaGrubu>();
        if (string.IsNullOrWhiteSpace(sorgu) || enFazla <= 0) return gruplar;
        using var b = app.AramaBaglantisi();
        foreach (var t in app.Tanim.Varliklar.Values)
        {
            if (t.KalemUst != null || t.AraAlanlari.Count == 0 || !app.Kimlik.Izin(t.Anahtar, "oku")) continue;
            var s = new ListeSorgusu(app, t);
            s.AramaEkle(sorgu);
            var kayitlar = Db.Satirlar(b, null, $"SELECT * FROM {Db.QAd(t.Anahtar)}{s.Where} ORDER BY id DESC LIMIT {enFazla.ToString(CultureInfo.InvariantCulture)}", s.Parametreler.ToArray());
            if (kayitlar.Count == 0) continue;
            gruplar.Add(new AramaGrubu(t, [.. kayitlar.Select(k => Bulgu(t, k))]));
        }
        return gruplar;
    }

    // The extra line holds up to two other filled list or search fields the user may see.
    private AramaBulgusu Bulgu(VarlikTanim t, Kayit k)
    {
        var ad = app.GorunumAdi(t.Anahtar, k);
        var ek = t.ListeAlanlari.Concat(t.AraAlanlari).Distinct(StringComparer.Ordinal).Select(t.Alan)
            .OfType<AlanTanim>().Where(a => app.Kimlik.AlaniGorur(a))
            .Select(a => Alan.Goster(a, k[a.Anahtar], app, k)).Where(m => m.Length > 0 && m != ad).Distinct().Take(2);
        return new AramaBulgusu(k.Id, ad, string.Join("  ·  ", ek));
    }
}

/// <summary>Bir varlığın arama sonuçları.</summary>
public sealed record AramaGrubu(VarlikTanim Varlik, IReadOnlyList<AramaBulgusu> Sonuclar);

/// <summary>Arama sonucu: kayıt, görünen adı ve ek bilgi satırı.</summary>
public sealed record AramaBulgusu(long Id, string Ad, string Ek);
