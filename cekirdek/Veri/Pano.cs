using System.Globalization;
using Microsoft.Data.Sqlite;

namespace ALMERO.Veri;

/// <summary>Ana panel: tanımın pano öğelerinden kutucuklar ve kartlar, hatırlatmalar, son işlemler.</summary>
public sealed class Pano(Uygulama app)
{
    /// <summary>Panelin o anki verisi; kullanıcının okuyamadığı varlıkların öğeleri çıkarılır.</summary>
    public PanoVerisi Hesapla()
    {
        var kutucuklar = new List<PanoKutucugu>();
        var kartlar = new List<PanoKarti>();
        foreach (var o in app.Tanim.Pano)
        {
            if (o.Tip != "ozel" && (o.Varlik == null || !app.Kimlik.Izin(o.Varlik, "oku"))) continue;
            if (o.Tip == "sayi") kutucuklar.Add(Kutucuk(o));
            else kartlar.Add(Kart(o));
        }
        return new PanoVerisi
        {
            Selam = Selam(), AltBaslik = Tr.TarihUzun(DateTime.Today), Hizli = app.HizliOgeler().ToList(),
            Kutucuklar = kutucuklar, Kartlar = kartlar, Hatirlatmalar = app.Hatirlatmalar(30), SonIslemler = SonIslemler(),
        };
    }

    private string Selam()
    {
        var saat = DateTime.Now.Hour;
        var selam = saat switch { >= 5 and < 12 => "Günaydın", >= 12 and < 18 => "İyi günler", >= 18 and < 23 => "İyi akşamlar", _ => "İyi geceler" };
        var ad = app.Kimlik.Kullanici?.Metin("ad").Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        return ad == null ? selam : selam + ", " + ad;
    }

    private PanoKutucugu Kutucuk(PanoOgesi o)
    {
        var t = app.Varlik(o.Varlik!);
        var alan = o.Alan == null ? null : t.Alan(o.Alan);
        var s = new ListeSorgusu(app, t);
        s.KosulEkle(o.Kosul);
        var topla = o.Islem == "topla" && alan != null;
        var deger = Cevir.Ondalik(app.Db.Deger($"SELECT {(topla ? $"TOTAL({Db.QAd(alan!.Anahtar)})" : "COUNT(*)")} FROM {Db.QAd(t.Anahtar)}{s.Where}", s.Parametreler.ToArray()));
        return new PanoKutucugu
        {
            Baslik = o.Baslik, Deger = Bicimle(deger, topla ? alan : null, o.Bicim), Ikon = o.Ikon ?? t.Ikon, Renk = o.Renk ?? "ana", Alt = o.Alt,
            Varlik = t.Anahtar, Filtre = o.Kosul.Bos ? null : PanoMotoru.KosulFiltresi(o.Kosul),
        };
    }

    private static string Bicimle(decimal d, AlanTanim? alan, string? bicim)
        => bicim == "para" || alan?.Tip == "para" ? Tr.ParaBicim(d, alan?.Simge ?? "₺") : Tr.SayiBicim(d, alan?.EtkinBasamak ?? 0);

    private PanoKarti Kart(PanoOgesi o)
    {
        var kart = new PanoKarti
        {
            Oge = o, Tip = o.Tip, Baslik = o.Baslik, Alt = o.Alt, Genislik = o.Genislik, Ikon = o.Ikon, Bicim = o.Bicim, Varlik = o.Varlik,
        };
        if (o.Tip is not ("grafik" or "liste")) return kart;
        // One failing card shows its error in place instead of taking the whole panel down.
        try
        {
            if (o.Tip == "grafik") Seri(kart, app.Varlik(o.Varlik!));
            else Liste(kart, app.Varlik(o.Varlik!));
        }
        catch (Exception ex) when (ex is SqliteException or Hata)
        {
            app.GunlukYaz("Pano kartı hazırlanamadı (" + o.Baslik + "): " + ex);
            kart.Hata = "Kart hazırlanamadı: " + ex.Message;
        }
        return kart;
    }

    // Monthly totals for the last Aylar months, this month included; months without records are 0.
    private void Seri(PanoKarti kart, VarlikTanim t)
    {
        var o = kart.Oge;
        var alan = o.Alan == null ? null : t.Alan(o.Alan);
        var topla = o.Islem == "topla" && alan != null;
        var aylar = Math.Clamp(o.Aylar, 1, 36);
        var buAy = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        var ilk = buAy.AddMonths(1 - aylar);
        var s = new ListeSorgusu(app, t);
        s.KosulEkle(o.Kosul);
        var q = Db.QAd(o.TarihAlani ?? "olusturma");
        var where = SorguEki.Ve(s.Where, $"substr({q}, 1, 10) BETWEEN {s.P(ilk.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))} AND {s.P(buAy.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))}");
        var degerler = app.Db.Satirlar($"SELECT substr({q}, 1, 7) AS ay, {(topla ? $"TOTAL({Db.QAd(alan!.Anahtar)})" : "COUNT(*)")} AS d FROM {Db.QAd(t.Anahtar)}{where} GROUP BY ay", s.Parametreler.ToArray())
            .ToDictionary(k => k.Metin("ay"), k => Cevir.Ondalik(k["d"]), StringComparer.Ordinal);
        kart.Seri = [.. Enumerable.Range(0, aylar).Select(i => ilk.AddMonths(i))
            .Select(ay => (ay.ToString("MMM yy", Tr.Kultur), degerler.GetValueOrDefault(ay.ToString("yyyy-MM", CultureInfo.InvariantCulture))))];
        kart.Bicim ??= topla && alan!.Tip == "para" ? "para" : "sayi";
    }

    // The first column is the row title; the others are cells, "" when empty.
    private void Liste(PanoKarti kart, VarlikTanim t)
    {
        var o = kart.Oge;
        var sutunlar = (o.Sutunlar is { Count: > 0 } ss ? ss : t.ListeAlanlari).Select(t.Alan).OfType<AlanTanim>().ToList();
        var s = new ListeSorgusu(app, t);
        s.KosulEkle(o.Kosul);
        var sira = o.TarihAlani is { } ta && t.Alan(ta) != null
            ? $"{Db.QAd(ta)} IS NULL OR {Db.QAd(ta)} = '', {Db.QAd(ta)}, id"
            : "id DESC";
        var limit = Math.Clamp(o.Limit, 1, 100).ToString(CultureInfo.InvariantCulture);
        List<Kayit> kayitlar;
        using (var b = app.AramaBaglantisi())
            kayitlar = Db.Satirlar(b, null, $"SELECT * FROM {Db.QAd(t.Anahtar)}{s.Where} ORDER BY {sira} LIMIT {limit}", s.Parametreler.ToArray());
        kart.Basliklar = [.. sutunlar.Select(a => a.Etiket)];
        kart.Satirlar = [.. kayitlar.Select(k =>
        {
            var hucreler = sutunlar.Select(a => app.Motor.HucreMetni(a, k)).ToList();
            var ilk = hucreler.Count > 0 && hucreler[0].Length > 0 ? hucreler[0] : app.GorunumAdi(t.Anahtar, k);
            return (k.Id, ilk, hucreler.Skip(1).Select(h => (string?)h).ToList());
        })];
    }

    // Administrators see the whole log; others only rows of entities they may read.
    private List<Kayit> SonIslemler()
    {
        if (app.Kimlik.Yonetici) return app.Db.Satirlar("SELECT * FROM sistem_islem ORDER BY id DESC LIMIT 8");
        var okunan = app.Tanim.Varliklar.Keys.Where(v => app.Kimlik.Izin(v, "oku")).ToList();
        if (okunan.Count == 0) return [];
        var yer = string.Join(", ", okunan.Select((_, i) => "@p" + i.ToString(CultureInfo.InvariantCulture)));
        return app.Db.Satirlar($"SELECT * FROM sistem_islem WHERE varlik IN ({yer}) ORDER BY id DESC LIMIT 8", [.. okunan]);
    }
}

/// <summary>Panelin verisi (<see cref="Pano.Hesapla"/>).</summary>
public sealed class PanoVerisi
{
    /// <summary>"Günaydın, Ayşe".</summary>
    public string Selam { get; init; } = "";
    /// <summary>Bugünün uzun tarihi.</summary>
    public string AltBaslik { get; init; } = "";
    /// <summary>Hızlı oluşturma öğeleri.</summary>
    public IEnumerable<HizliOge> Hizli { get; init; } = [];
    /// <summary>Sayı kutucukları.</summary>
    public IReadOnlyList<PanoKutucugu> Kutucuklar { get; init; } = [];
    /// <summary>Grafik, liste ve özel kartlar, tanım sırasıyla.</summary>
    public IEnumerable<PanoKarti> Kartlar { get; init; } = [];
    /// <summary>Gecikmiş ve 30 gün içindeki hatırlatmalar, güne göre.</summary>
    public List<Hatirlatma> Hatirlatmalar { get; init; } = [];
    /// <summary>İşlem geçmişinin son satırları.</summary>
    public List<Kayit> SonIslemler { get; init; } = [];
}

/// <summary>Panelin sayı kutucuğu; tıklanınca <see cref="Varlik"/> listesi <see cref="Filtre"/> ile açılır.</summary>
public sealed class PanoKutucugu
{
    public string Baslik { get; init; } = "";
    /// <summary>Biçimli değer; null "0" gösterilir.</summary>
    public string? Deger { get; init; }
    public string Ikon { get; init; } = "";
    /// <summary>Palet rengi; tanımda yoksa "ana".</summary>
    public string Renk { get; init; } = "ana";
    public string? Alt { get; init; }
    public string? Varlik { get; init; }
    /// <summary>Liste süzgeci (<see cref="PanoMotoru.KosulFiltresi"/>).</summary>
    public object? Filtre { get; init; }
}

/// <summary>Panelin kartı: <c>grafik</c> (aylık seri), <c>liste</c> (satırlar) ya da <c>ozel</c>.</summary>
public sealed class PanoKarti
{
    /// <summary>Kartın tanımdaki öğesi.</summary>
    public required PanoOgesi Oge { get; init; }
    public string Tip { get; init; } = "";
    /// <summary>Boşsa özel kart çerçevesiz çizilir.</summary>
    public string Baslik { get; init; } = "";
    public string? Alt { get; init; }
    /// <summary>"tam" tam genişlik.</summary>
    public string? Genislik { get; init; }
    /// <summary>Kartın yerine gösterilen hata metni.</summary>
    public string? Hata { get; set; }
    public string? Ikon { get; init; }
    /// <summary>"para" ya da "sayi".</summary>
    public string? Bicim { get; set; }
    public string? Varlik { get; init; }
    /// <summary>Grafik kartının aylık serisi.</summary>
    public List<(string Etiket, decimal Deger)>? Seri { get; set; }
    /// <summary>Liste kartının sütun başlıkları (ilki satır başlığının).</summary>
    public List<string?>? Basliklar { get; set; }
    /// <summary>Liste kartının satırları; hücreler boşsa "".</summary>
    public List<(long Id, string Ilk, List<string?> Hucreler)>? Satirlar { get; set; }
}

/// <summary>Pano koşullarının listeye çevrilmesi.</summary>
public static class PanoMotoru
{
    /// <summary>Koşulu liste süzgecine çevirir ("Tümü →"): alan → değer metni; boş değer <c>null</c> (liste
    /// ekranı onu "(boş)" gösterir ve <c>__bos</c> diye sorar), evet/hayır "1"/"0".</summary>
    public static Dictionary<string, string?> KosulFiltresi(Kosul k)
        => k.ToDictionary(kv => kv.Key, kv => kv.Value is null ? null : KosulDegeri(kv.Value), StringComparer.Ordinal);

    internal static string KosulDegeri(object? d) => d switch { null => "__bos", bool b => b ? "1" : "0", _ => Cevir.Metin(d) };
}
