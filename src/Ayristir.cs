using System.Globalization;

namespace ALMERO.Arayuz;

/// <summary>
/// Serbest metin alanlarından (arama kutusu, form) sayı, tarih, saat ve telefon çıkarma.
/// Ayrıştırılamayan metin 0 yerine boş (null) olarak bildirilir.
/// </summary>
public static class Ayristir
{
    /// <summary>Tam sayı; geçerli bir değer değilse boş.</summary>
    public static long? Tam(string? metin)
    {
        if (string.IsNullOrWhiteSpace(metin)) return null;
        // The non-breaking space (U+00A0) is stripped as well as the plain space, since tr-TR
        // formatting can emit it as the thousands separator.
        var temiz = metin.Trim().Replace(" ", string.Empty).Replace("\u00A0", string.Empty);
        // Önce Türkçe binlik ayraçlı biçim, sonra değişmez kültür denenir.
        if (long.TryParse(temiz, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
            | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands, Bicim.Kultur, out var deger))
            return deger;
        // Gets here for input the Turkish thousands rules reject, such as "1,234".
        if (long.TryParse(temiz, NumberStyles.Integer, CultureInfo.InvariantCulture, out deger))
            return deger;
        // Fractional input falls back to decimal parsing and is rounded half away from zero: "2,5"
        // gives 3 and "-2,5" gives -3. A value outside long range gives null.
        var ondalik = Ondalik(metin) is { } o ? Math.Round(o, MidpointRounding.AwayFromZero) : (decimal?)null;
        return ondalik is >= long.MinValue and <= long.MaxValue ? (long)ondalik.Value : null;
    }

    public static int? Int(string? metin)
    {
        var deger = Tam(metin);
        // A value outside int range gives null instead of wrapping.
        return deger is >= int.MinValue and <= int.MaxValue ? (int)deger.Value : null;
    }

    /// <summary>
    /// Serbest biçimli sayı. "1.234,56", "1234,56" ve "1234.56" biçimlerini kabul eder; boşluklar,
    /// para ve yüzde işaretleri ile "TL" eki atılır.
    /// </summary>
    public static decimal? Ondalik(string? metin)
    {
        if (string.IsNullOrWhiteSpace(metin)) return null;
        var temiz = metin.Trim().Replace(" ", string.Empty).Replace("\u00A0", string.Empty)
            .Replace("₺", string.Empty).Replace("$", string.Empty).Replace("€", string.Empty)
            .Replace("£", string.Empty).Replace("%", string.Empty)
            .Replace("TL", string.Empty, StringComparison.OrdinalIgnoreCase);
        // Input made only of currency signs, "%" or "TL" counts as empty.
        if (temiz.Length == 0) return null;

        var virgul = temiz.Contains(',');
        var nokta = temiz.Contains('.');
        if (virgul && nokta)
        {
            // Son geçen ayraç ondalıktır ("1.234,56" ya da "1,234.56").
            temiz = temiz.LastIndexOf(',') > temiz.LastIndexOf('.')
                ? temiz.Replace(".", string.Empty).Replace(',', '.')
                : temiz.Replace(",", string.Empty);
        }
        else if (virgul)
        {
            // Birden FAZLA virgül binlik ayracıdır ("1,234,567") ve atılır. Tek virgül ise ondalık.
            temiz = temiz.Count(c => c == ',') > 1 ? temiz.Replace(",", string.Empty) : temiz.Replace(',', '.');
        }
        else if (nokta)
        {
            // Birden fazla nokta binlik ayracıdır. Tek nokta yalnızca ardında tam üç basamak, önünde
            // bir ile üç basamak varsa ve önü "0" değilse binlik sayılır ("1.234" evet, "0.234" hayır).
            if (temiz.Count(c => c == '.') > 1)
            {
                temiz = temiz.Replace(".", string.Empty);
            }
            else
            {
                // The sign is removed only for the digit count; temiz keeps it for the final
                // parse.
                var ham = temiz.TrimStart('-', '+');
                var o = ham.IndexOf('.');
                // Worked numbers: "1.234" becomes 1234, "12.5" stays 12.5, "1234.567" stays a
                // decimal (four digits before the dot), and "0.234" stays 0.234.
                if (ham.Length - o - 1 == 3 && o is >= 1 and <= 3 && ham[..o] != "0")
                    temiz = temiz.Replace(".", string.Empty);
            }
        }

        // Every branch above leaves "." as the only decimal separator, which is why the invariant
        // culture is used here.
        return decimal.TryParse(temiz, NumberStyles.Number, CultureInfo.InvariantCulture, out var deger)
            ? deger
            : null;
    }

    /// <summary>Boş veya geçersiz giriş sıfır olarak kabul edilir.</summary>
    public static decimal OndalikVeyaSifir(string? metin) => Ondalik(metin) ?? 0m;

    /// <summary>
    /// Arama kutusuna yazılan tarihi ayrıştırır. Türkçe biçimler (<c>19.03.2026</c>), serbest yazım
    /// ve <c>bugün</c>/<c>dün</c>/<c>yarın</c> desteklenir; yıl yazılmamışsa bu yıl varsayılır.
    /// </summary>
    public static DateTime? Tarih(string? metin)
    {
        if (string.IsNullOrWhiteSpace(metin)) return null;
        var s = metin.Trim();
        // The comparison uses Turkish lower-casing, so "BUGÜN" and "Bugün" both match.
        var k = Bicim.Kucuk(s);
        if (k == "bugün" || k == "bugun") return DateTime.Today;
        if (k == "dün" || k == "dun") return DateTime.Today.AddDays(-1);
        if (k == "yarın" || k == "yarin") return DateTime.Today.AddDays(1);

        var bicimler = new[]
        {
            "d.M.yyyy", "dd.MM.yyyy", "d/M/yyyy", "dd/MM/yyyy", "d-M-yyyy", "dd-MM-yyyy",
            "yyyy-MM-dd", "yyyy-M-d", "d.M.yy", "dd.MM.yy", "ddMMyyyy", "ddMMyy",
            "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "dd.MM.yyyy HH:mm", "d.M.yyyy HH:mm",
            "dd.MM.yyyy HH:mm:ss",
        };
        // Exact patterns are tried first, so "01.02.2026" is always read as day.month and never
        // depends on a general parser's guess.
        if (DateTime.TryParseExact(s, bicimler, Bicim.Kultur, DateTimeStyles.AllowWhiteSpaces, out var tam))
            return tam;
        // Kalıplara uymayan serbest yazım ("19 mart 2026") Türkçe kültürle denenir.
        if (DateTime.TryParse(s, Bicim.Kultur, DateTimeStyles.AllowWhiteSpaces, out tam))
            return tam;
        // Yıl verilmemişse bu yıl varsayılır.
        if (DateTime.TryParseExact(s, ["d.M", "dd.MM", "d/M", "dd/MM"], Bicim.Kultur, DateTimeStyles.None, out var gunAy))
            return new DateTime(DateTime.Today.Year, gunAy.Month, gunAy.Day);
        return null;
    }

    /// <summary>Serbest yazım saat alanı: <c>8:00</c>, <c>830</c>, <c>8.30</c>, <c>17</c>.</summary>
    public static TimeSpan? Saat(string? metin)
    {
        if (string.IsNullOrWhiteSpace(metin)) return null;
        // "8.30" becomes "8:30", so a dot and a colon are accepted alike.
        var temiz = metin.Trim().Replace('.', ':');
        // The "hhmm" pattern has no separator, so "830" fails it; only a bare "0830" matches.
        if (TimeSpan.TryParseExact(temiz, ["h\\:mm", "hh\\:mm", "hhmm", "h\\:mm\\:ss", "hh\\:mm\\:ss"],
            CultureInfo.InvariantCulture, out var zaman) && zaman.TotalHours < 24)
            return zaman;
        // A bare hour like "17" gives 17:00; "830" reaches here as 830, falls outside the 0–23
        // range and gives null.
        if (int.TryParse(temiz, out var saat) && saat is >= 0 and < 24) return TimeSpan.FromHours(saat);
        return null;
    }

    /// <summary>
    /// Telefon numarası kaydı için: rakam ve artı dışındaki karakterler atılır, boş kalırsa null.
    /// </summary>
    public static string? Telefon(string? metin)
    {
        if (string.IsNullOrWhiteSpace(metin)) return null;
        // Only digits and "+" remain, so "+90 (532) 111-22-33" becomes "+905321112233".
        var temiz = new string(metin.Where(c => char.IsDigit(c) || c == '+').ToArray());
        return temiz.Length == 0 ? null : temiz;
    }

    /// <summary>Panoya/listeye yazmak için para: tam tutar kesirsiz, değilse iki kesirli.</summary>
    public static string ParaMetni(decimal? deger) =>
        deger is { } d ? d.ToString(d % 1 == 0 ? "#,##0" : "#,##0.00", Bicim.Kultur) : string.Empty;

    public static string SayiMetni(decimal? deger, int basamak = 0) =>
        deger is { } d ? d.ToString(basamak <= 0 ? "#,##0.##########" : "#,##0." + new string('#', basamak), Bicim.Kultur)
                       : string.Empty;
}
