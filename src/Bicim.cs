using System.Globalization;

namespace ALMERO.Arayuz;

/// <summary>Sayı, tarih ve dizge biçimlendirme — panellerin tümünde aynı çıktı için merkez.</summary>
public static class Bicim
{
    public static readonly CultureInfo Kultur = CultureInfo.GetCultureInfo("tr-TR");

    public static string Para(decimal? tutar, bool kurus = true, string? simge = "₺") =>
        tutar is { } d ? d.ToString(kurus ? "#,##0.00" : "#,##0", Kultur) + (string.IsNullOrEmpty(simge) ? "" : " " + simge) : "—";

    public static string Para(double? tutar, bool kurus = true, string? simge = "₺") =>
        Para(tutar is { } d ? (decimal)d : null, kurus, simge);

    public static string Para(long? tutar, bool kurus = true, string? simge = "₺") =>
        Para(tutar is { } d ? (decimal)d : null, kurus, simge);

    public static string ParaKisa(decimal? tutar, string? simge = "₺") => Para(tutar, kurus: false, simge);

    /// <summary>Sabit basamaklı adet/sayı gösterimi — binlik ayraçlı, kesir varsa <paramref name="basamak"/> kadar.</summary>
    public static string Sayi(decimal? sayi, int basamak = 0)
    {
        if (sayi is not { } d) return "—";
        var bicim = basamak <= 0 ? "#,##0" : "#,##0." + new string('0', basamak);
        return d.ToString(bicim, Kultur);
    }

    public static string Sayi(double? sayi, int basamak = 0) => Sayi(sayi is { } d ? (decimal)d : null, basamak);

    public static string Sayi(long? sayi, int basamak = 0) => Sayi(sayi is { } d ? (decimal)d : null, basamak);

    /// <summary>Esnek basamak — tam sayı "18" kalır, kesir en fazla <paramref name="enFazlaBasamak"/> basamağa kadar gider.</summary>
    public static string SayiEsnek(decimal? sayi, int enFazlaBasamak = 2)
    {
        if (sayi is not { } d) return "—";
        return d.ToString("#,##0." + new string('#', Math.Max(0, enFazlaBasamak)), Kultur);
    }

    /// <summary>Kısa sayı — 1.234 → "1,2 B", 2.500.000 → "2,5 Mn".</summary>
    public static string Kisa(double deger)
    {
        var mutlak = Math.Abs(deger);
        // Thresholds are checked from largest to smallest using the absolute value, so negatives
        // scale the same way: -2500 gives "-2,5 B".
        if (mutlak >= 1e9) return (deger / 1e9).ToString("0.#", Kultur) + " Mr";
        if (mutlak >= 1e6) return (deger / 1e6).ToString("0.#", Kultur) + " Mn";
        if (mutlak >= 1000) return (deger / 1000).ToString("0.#", Kultur) + " B";
        // 10'dan küçük kesirli değerler bir kesir basamağıyla yazılır.
        if (mutlak < 10 && Math.Abs(deger % 1) > 0.001) return deger.ToString("0.#", Kultur);
        return deger.ToString("0", Kultur);
    }

    public static string Kisa(decimal deger) => Kisa((double)deger);

    public static string Yuzde(decimal? oran, int basamak = 1) =>
        oran is { } d ? "%" + d.ToString("0." + new string('#', Math.Max(0, basamak)), Kultur) : "—";

    public static string Tarih(DateTime? tarih) => tarih?.ToString("dd.MM.yyyy", Kultur) ?? "—";

    public static string TarihSaat(DateTime? tarih) => tarih?.ToString("dd.MM.yyyy HH:mm", Kultur) ?? "—";

    public static string TarihUzun(DateTime? tarih) => tarih?.ToString("d MMMM yyyy", Kultur) ?? "—";

    public static string Saat(DateTime? tarih) => tarih?.ToString("HH:mm", Kultur) ?? "—";

    public static string GunAdi(DateTime tarih) => tarih.ToString("dddd", Kultur);

    public static string AyYil(DateTime tarih) => tarih.ToString("MMMM yyyy", Kultur);

    public static string AyKisa(DateTime tarih) => tarih.ToString("MMM", Kultur);

    /// <summary>
    /// Göreli zaman gösterimi — "az önce", "12 dk önce", "dün 17:20", eski ise olduğu gibi tarih.
    /// </summary>
    public static string Goreli(DateTime an, DateTime? simdi = null)
    {
        var suan = simdi ?? DateTime.Now;
        var fark = suan - an;
        // A one-minute window in both directions, so slightly future times also count as "az
        // önce".
        if (fark.TotalMinutes < 1 && fark.TotalMinutes > -1) return "az önce";
        if (fark.TotalMinutes > 0 && fark.TotalMinutes < 60) return $"{(int)fark.TotalMinutes} dk önce";
        if (an.Date == suan.Date) return $"bugün {an:HH:mm}";
        if (an.Date == suan.Date.AddDays(-1)) return $"dün {an:HH:mm}";
        if (an.Date == suan.Date.AddDays(1)) return $"yarın {an:HH:mm}";
        // Reached only for dates at least two days back; the count is of calendar days, as for
        // "dün".
        if (fark.TotalDays > 0 && fark.TotalDays < 7) return $"{(suan.Date - an.Date).Days} gün önce";
        return an.ToString("dd.MM.yyyy", Kultur);
    }

    /// <summary>
    /// Telefon numarasını kaydı değiştirmeden ekranda okunur biçime getirir. 10 haneli, başında 0 olan
    /// 11 haneli ve 90 ülke kodlu 12 haneli numaralar "0xxx xxx xx xx" biçiminde gösterilir; diğer
    /// biçimler olduğu gibi bırakılır.
    /// </summary>
    public static string Telefon(string? telefon)
    {
        if (string.IsNullOrWhiteSpace(telefon)) return "—";
        var hane = new string(telefon.Where(char.IsDigit).ToArray());
        // Ülke kodu başına geldiğinde baştaki 90'ı atıp 0 + ilk hane devam eder.
        if (hane.Length == 12 && hane.StartsWith("90")) hane = "0" + hane[2..];
        // Gösterim ham girişten değil normalize edilmiş rakamlardan oluşturulur.
        if (hane.Length == 11 && hane.StartsWith('0'))
            return $"{hane[..4]} {hane[4..7]} {hane[7..9]} {hane[9..]}";
        if (hane.Length == 10)
            return $"0{hane[..3]} {hane[3..6]} {hane[6..8]} {hane[8..]}";
        // Any other length is returned trimmed as entered, without stripping non-digits.
        return telefon.Trim();
    }

    /// <summary>Ad-soyad baş harfleri — avatar kutucukları (dashboard kişi listesi vb.) için.</summary>
    public static string BasHarfler(string adSoyad)
    {
        var parcalar = (adSoyad ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parcalar.Length switch
        {
            0 => "?",
            1 => parcalar[0][..1].ToUpper(Kultur),
            _ => (parcalar[0][..1] + parcalar[^1][..1]).ToUpper(Kultur),
        };
    }

    /// <summary>
    /// Başlık/kısaltma için tr-TR'de büyük harf: "Adana" → "ADANA". Türkçe "i" → "İ" (noktalı büyük i).
    /// </summary>
    public static string Buyuk(string metin) => (metin ?? string.Empty).ToUpper(Kultur);

    public static string Kucuk(string metin) => (metin ?? string.Empty).ToLower(Kultur);

    /// <summary>Uzun metni (JSON özeti, odak metni) tam sığacak gösterimde kırpar: "…"</summary>
    public static string Kisalt(string? metin, int uzunluk)
    {
        if (string.IsNullOrEmpty(metin) || metin.Length <= uzunluk) return metin ?? string.Empty;
        // Keeps at least one character plus "…". With uzunluk at 0 or 1, the result is two
        // characters long, longer than uzunluk.
        return metin[..Math.Max(1, uzunluk - 1)].TrimEnd() + "…";
    }

    /// <summary>Dosya boyutu KB/MB/GB ölçeğinde — ek/indirme listeleri için.</summary>
    public static string DosyaBoyutu(long bayt)
    {
        if (bayt >= 1024L * 1024 * 1024) return (bayt / 1024.0 / 1024 / 1024).ToString("0.0", Kultur) + " GB";
        if (bayt >= 1024L * 1024) return (bayt / 1024.0 / 1024).ToString("0.0", Kultur) + " MB";
        // Under 1 MB the size is shown in KB and never below 1: 0 bytes and 300 bytes both show "1
        // KB".
        return Math.Max(1, (int)Math.Round(bayt / 1024.0)).ToString(Kultur) + " KB";
    }

    /// <summary>Günün saatine göre selamlama.</summary>
    public static string Selamlama(DateTime? an = null)
    {
        var saat = (an ?? DateTime.Now).Hour;
        return saat switch { < 5 => "İyi geceler", < 12 => "Günaydın", < 18 => "İyi günler", _ => "İyi akşamlar" };
    }

    /// <summary>Büyük-küçük harf ve Türkçe diakritik duyarsız içerme — ara filtreleri için.</summary>
    public static bool Icerir(string? metin, string? aranan)
    {
        // An empty search matches everything, including a null text.
        if (string.IsNullOrWhiteSpace(aranan)) return true;
        if (string.IsNullOrEmpty(metin)) return false;
        // Both sides go through the same simplification, so "ISTANBUL" matches "İstanbul" and
        // "cagri" matches "Çağrı".
        return Sadelestir(metin).Contains(Sadelestir(aranan), StringComparison.Ordinal);
    }

    /// <summary>Türkçe küçük harfe çevirip diakritikleri sadeleştirir (ı→i, ş→s, ğ→g, ü→u, ö→o, ç→c, â/î/û).</summary>
    public static string Sadelestir(string metin) => metin.Trim().ToLower(Kultur)
        .Replace('ı', 'i').Replace('ş', 's').Replace('ğ', 'g').Replace('ü', 'u').Replace('ö', 'o').Replace('ç', 'c')
        .Replace('â', 'a').Replace('î', 'i').Replace('û', 'u');
}
