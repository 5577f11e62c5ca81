using System.Globalization;

namespace ALMERO.Veri;

/// <summary>Bir kaydın hatırlatma tarihi (vade, bitiş, takip): tarih, kalan gün, renk ve durum metni.</summary>
public sealed class Hatirlatma
{
    /// <summary>Kaydın varlığı.</summary>
    public string Varlik { get; init; } = "";
    /// <summary>Kaydın kimliği.</summary>
    public long Id { get; init; }
    /// <summary>Kaydın görünen adı.</summary>
    public string Ad { get; init; } = "";
    /// <summary>Kaynak etiketi, "Fatura vadesi".</summary>
    public string Etiket { get; init; } = "";
    /// <summary>Hatırlatma tarihi.</summary>
    public DateTime Tarih { get; init; }
    /// <summary>Bugünden gün farkı: eksi gecikmiş, 0 bugün.</summary>
    public int Gun { get; init; }
    /// <summary>Palet rengi: gecikmiş kırmızı, bugün turuncu, 7 gün içinde sarı, daha sonra gri.</summary>
    public string Renk { get; init; } = "gri";
    /// <summary>"3 gün gecikti", "Bugün", "Yarın", "5 gün kaldı".</summary>
    public string DurumMetni { get; init; } = "";

    internal static string RenkFor(int gun) => gun switch { < 0 => "kirmizi", 0 => "turuncu", <= 7 => "sari", _ => "gri" };

    internal static string DurumFor(int gun) => gun switch
    {
        < 0 => (-gun).ToString(CultureInfo.InvariantCulture) + " gün gecikti",
        0 => "Bugün",
        1 => "Yarın",
        _ => gun.ToString(CultureInfo.InvariantCulture) + " gün kaldı",
    };
}

public sealed partial class Uygulama
{
    /// <summary>Okunabilen varlıklardaki hatırlatma alanlarından, tarihi geçmiş her kayıt ile önümüzdeki
    /// <paramref name="gun"/> gün içindekiler; güne göre artan sırada.</summary>
    public List<Hatirlatma> Hatirlatmalar(int gun = 30)
    {
        var bugun = DateTime.Today;
        var sinir = bugun.AddDays(Math.Max(0, gun)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var liste = new List<Hatirlatma>();
        using var b = AramaBaglantisi();
        foreach (var t in Tanim.Varliklar.Values)
        {
            if (!Kimlik.Izin(t.Anahtar, "oku")) continue;
            foreach (var a in t.Alanlar.Values)
            {
                if (!a.Hatirlatma || a.Sanal || a.Tip is not ("tarih" or "tarihsaat") || !Kimlik.AlaniGorur(a)) continue;
                var s = new ListeSorgusu(this, t);
                if (a.HatirlatmaKosul != null) s.KosulEkle(a.HatirlatmaKosul);
                var q = Db.QAd(a.Anahtar);
                var where = SorguEki.Ve(s.Where, $"{q} IS NOT NULL AND {q} <> '' AND substr({q}, 1, 10) <= {s.P(sinir)}");
                foreach (var k in Db.Satirlar(b, null, $"SELECT * FROM {Db.QAd(t.Anahtar)}{where}", s.Parametreler.ToArray()))
                {
                    if (Cevir.Tarih(k[a.Anahtar]) is not { } tarih) continue;
                    int fark = (tarih.Date - bugun).Days;
                    liste.Add(new Hatirlatma
                    {
                        Varlik = t.Anahtar, Id = k.Id, Ad = GorunumAdi(t.Anahtar, k), Etiket = a.HatirlatmaEtiketi ?? a.Etiket,
                        Tarih = tarih, Gun = fark, Renk = Hatirlatma.RenkFor(fark), DurumMetni = Hatirlatma.DurumFor(fark),
                    });
                }
            }
        }
        return [.. liste.OrderBy(h => h.Gun).ThenBy(h => h.Tarih).ThenBy(h => h.Ad, StringComparer.Create(Tr.Kultur, true))];
    }
}

/// <summary><see cref="ListeSorgusu"/>'na görünümlerin eklediği koşullar.</summary>
internal static class SorguEki
{
    /// <summary>WHERE metnine bir VE koşulu ekler.</summary>
    public static string Ve(string where, string kosul) => where.Length == 0 ? " WHERE " + kosul : where + " AND " + kosul;
}
