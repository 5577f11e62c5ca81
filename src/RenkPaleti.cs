using System.Windows.Media;

namespace ALMERO.Arayuz;

/// <summary>
/// Adlandırılmış renkleri (durum adları ve renk adları) sabit tonlara eşler ve bir ana
/// tondan açık ve koyu zemin için türev renkler hesaplar. Bilinmeyen ada gri tonu verir.
/// </summary>
public static class RenkPaleti
{
    /// <summary>Ana (vurgu) renginin adı.</summary>
    public const string Ana = "ana";

    /// <summary>Tanınan renk adları.</summary>
    public static readonly IReadOnlyList<string> Adlar =
        ["gri", "mavi", "yesil", "sari", "turuncu", "kirmizi", "mor", "pembe", "turkuaz"];

    // Ad → (açık zemin üstündeki ton, koyu zemin üstündeki ton).
    private static readonly Dictionary<string, (string Acik, string Koyu)> Tonlar =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["gri"] = ("#64748B", "#94A3B8"),
            ["mavi"] = ("#2563EB", "#60A5FA"),
            ["yesil"] = ("#16A34A", "#4ADE80"),
            ["sari"] = ("#CA8A04", "#FACC15"),
            ["turuncu"] = ("#EA580C", "#FB923C"),
            ["kirmizi"] = ("#DC2626", "#F87171"),
            ["mor"] = ("#7C3AED", "#A78BFA"),
            ["pembe"] = ("#DB2777", "#F472B6"),
            ["turkuaz"] = ("#0D9488", "#2DD4BF"),
        };

    /// <summary>Eş adları tanınan renk adına çevirir (büyük/küçük harf ve Türkçe harf farkları giderilir).</summary>
    public static string Normallestir(string? ad)
    {
        if (string.IsNullOrWhiteSpace(ad))
        {
            // Missing names get the neutral grey rather than an error.
            return "gri";
        }
        // Turkish letters are folded to ASCII so "Kırmızı" and "kirmizi" reach the same case
        // below.
        var k = ad.Trim().ToLower(Bicim.Kultur).Replace('ı', 'i').Replace('ş', 's').Replace('ğ', 'g').Replace('ü', 'u').Replace('ö', 'o').Replace('ç', 'c');
        // Every unrecognised word also maps to "gri", so typos quietly show as grey.
        return k switch
        {
            Ana or "marka" or "accent" or "birincil" => Ana,
            "gri" or "soluk" or "pasif" or "gray" or "grey" => "gri",
            "bilgi" or "mavi" or "blue" or "info" => "mavi",
            "yesil" or "green" or "basari" or "ok" or "success" => "yesil",
            "uyari" or "yellow" or "sari" or "warn" or "warning" => "sari",
            "orange" or "turuncu" => "turuncu",
            "red" or "danger" or "hata" or "kirmizi" or "tehlike" => "kirmizi",
            "mor" or "purple" or "violet" => "mor",
            "pembe" or "pink" => "pembe",
            "teal" or "cyan" or "turkuaz" or "camgobegi" => "turkuaz",
            _ => "gri",
        };
    }

    /// <summary>Adın ana rengi (koyu zeminde daha açık tonu). Bilinmeyen ada gri tonu.</summary>
    public static Color AnaTon(string? ad, bool koyu)
    {
        // "ana" is a valid normalised result but has no entry in Tonlar, so it lands here and
        // takes the grey tones.
        if (!Tonlar.TryGetValue(Normallestir(ad), out var c))
        {
            c = Tonlar["gri"];
        }
        // Dark backgrounds use the lighter tone of each pair so the colour stays readable.
        return RenkAraclari.Coz(koyu ? c.Koyu : c.Acik);
    }

    /// <summary>Kaynak anahtarı: "Renk." + normalleştirilmiş ad, verilmişse "." + tür.</summary>
    public static string Anahtar(string? ad, string? tur = null) => "Renk." + Normallestir(ad) + (tur is null ? "" : "." + tur);

    /// <summary>
    /// Ana tondan türev renkleri hesaplar: tonun kendisi, zemine doğru karıştırılmış geniş
    /// renk ve yazı rengine doğru karıştırılmış donuk renk.
    /// </summary>
    public static (Color Ana, Color Genis, Color Donuk) Hesapla(Color ton, bool koyu)
    {
        Color arka, acikYazi;
        if (koyu)
        {
            // On dark backgrounds the wide colour is 17% tone over the dark base, and the muted
            // colour is 82% tone toward light text.
            arka = RenkAraclari.Coz("#111A2A");
            acikYazi = RenkAraclari.Coz("#E6EAF2");
            return (ton, RenkAraclari.Karistir(ton, arka, 0.17), RenkAraclari.Karistir(ton, acikYazi, 0.82));
        }
        var beyaz = Colors.White;
        var koyuYazi = RenkAraclari.Coz("#0F172A");
        // On light backgrounds the wide colour keeps only 12% of the tone over white, and the
        // muted colour is 80% tone toward dark text.
        return (ton, RenkAraclari.Karistir(ton, beyaz, 0.12), RenkAraclari.Karistir(ton, koyuYazi, 0.8));
    }
}
