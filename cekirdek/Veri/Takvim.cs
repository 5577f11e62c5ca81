using System.Globalization;

namespace ALMERO.Veri;

/// <summary>Ajanda: takvimde gösterilen tarih alanlarındaki kayıtlar, ay ay.</summary>
public sealed class Takvim(Uygulama app)
{
    private static readonly string[] Renkler = ["mavi", "yesil", "mor", "turuncu", "turkuaz", "pembe", "sari", "kirmizi"];

    /// <summary>Ayın olayları (gün anahtarı "yyyy-MM-dd") ve takvim kaynakları.</summary>
    public TakvimAyi Ay(int yil, int ay)
    {
        if (yil is < 1 or > 9999 || ay is < 1 or > 12) throw new Hata("Geçersiz ay: " + yil.ToString(CultureInfo.InvariantCulture) + "-" + ay.ToString(CultureInfo.InvariantCulture));
        var ilk = new DateTime(yil, ay, 1);
        var bas = ilk.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var bit = ilk.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var kaynaklar = new List<TakvimKaynagi>();
        var olaylar = new Dictionary<string, List<TakvimOlayi>>(StringComparer.Ordinal);
        using var b = app.AramaBaglantisi();
        foreach (var t in app.Tanim.Varliklar.Values)
        {
            if (!app.Kimlik.Izin(t.Anahtar, "oku")) continue;
            foreach (var a in t.Alanlar.Values)
            {
                if (!a.Takvim || a.Sanal || a.Tip is not ("tarih" or "tarihsaat") || !app.Kimlik.AlaniGorur(a)) continue;
                var kaynak = new TakvimKaynagi(a.HatirlatmaEtiketi ?? a.Etiket, Renkler[kaynaklar.Count % Renkler.Length]);
                kaynaklar.Add(kaynak);
                var s = new ListeSorgusu(app, t);
                var q = Db.QAd(a.Anahtar);
                var where = SorguEki.Ve(s.Where, $"substr({q}, 1, 10) BETWEEN {s.P(bas)} AND {s.P(bit)}");
                foreach (var k in Db.Satirlar(b, null, $"SELECT * FROM {Db.QAd(t.Anahtar)}{where}", s.Parametreler.ToArray()))
                {
                    if (Cevir.Tarih(k[a.Anahtar]) is not { } tarih) continue;
                    // A date-only value has no time; a tarihsaat value keeps its HH:mm.
                    var saat = a.Tip == "tarihsaat" && k.Metin(a.Anahtar).Length > 10 ? tarih.ToString("HH:mm", CultureInfo.InvariantCulture) : "";
                    var gun = tarih.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    if (!olaylar.TryGetValue(gun, out var l)) olaylar[gun] = l = [];
                    l.Add(new TakvimOlayi
                    {
                        Gun = tarih.Date, Saat = saat, Etiket = kaynak.Etiket, Ad = app.GorunumAdi(t.Anahtar, k),
                        Renk = kaynak.Renk, Varlik = t.Anahtar, Id = k.Id,
                    });
                }
            }
        }
        var ad = StringComparer.Create(Tr.Kultur, true);
        foreach (var l in olaylar.Values) l.Sort((x, y) => string.CompareOrdinal(x.Saat, y.Saat) is var c and not 0 ? c : ad.Compare(x.Ad, y.Ad));
        return new TakvimAyi
        {
            Yil = yil, Ay = ay, Baslik = ilk.ToString("MMMM yyyy", Tr.Kultur),
            IlkGunBosluk = ((int)ilk.DayOfWeek + 6) % 7, Kaynaklar = kaynaklar,
            Olaylar = new SortedDictionary<string, List<TakvimOlayi>>(olaylar, StringComparer.Ordinal),
        };
    }
}

/// <summary>Ajandanın bir ayı.</summary>
public sealed class TakvimAyi
{
    public int Yil { get; init; }
    public int Ay { get; init; }
    /// <summary>"Mayıs 2025".</summary>
    public string Baslik { get; init; } = "";
    /// <summary>Pazartesiyle başlayan haftada ayın ilk gününden önceki boş gün sayısı.</summary>
    public int IlkGunBosluk { get; init; }
    /// <summary>Takvim kaynakları (lejant); boşsa tanımda takvim alanı yoktur.</summary>
    public IReadOnlyList<TakvimKaynagi> Kaynaklar { get; init; } = [];
    /// <summary>Gün ("yyyy-MM-dd") → o günün olayları, saate göre; yalnız olayı olan günler.</summary>
    public IReadOnlyDictionary<string, List<TakvimOlayi>> Olaylar { get; init; } = new Dictionary<string, List<TakvimOlayi>>();
}

/// <summary>Takvim kaynağı: bir tarih alanı, lejantta etiketi ve rengiyle.</summary>
public sealed record TakvimKaynagi(string Etiket, string Renk);

/// <summary>Takvimde bir kayıt.</summary>
public sealed class TakvimOlayi
{
    public DateTime Gun { get; init; }
    /// <summary>"HH:mm"; yalnız tarih olan alanlarda "".</summary>
    public string Saat { get; init; } = "";
    /// <summary>Kaynak etiketi.</summary>
    public string Etiket { get; init; } = "";
    /// <summary>Kaydın görünen adı.</summary>
    public string Ad { get; init; } = "";
    public string Renk { get; init; } = "mavi";
    public string Varlik { get; init; } = "";
    public long Id { get; init; }
}
