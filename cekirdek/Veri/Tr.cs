using System.Globalization;
using System.Text;

namespace ALMERO.Veri;

/// <summary>Türkçe biçimleme: tarih, para, sayı, telefon, büyük/küçük harf.</summary>
public static class Tr
{
    public static CultureInfo Kultur { get; } = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>"14.05.2025"; tarih olmayan değer için "".</summary>
    public static string TarihBicim(object? d) => Cevir.Tarih(d) is { } t ? t.ToString("dd.MM.yyyy", Kultur) : "";

    /// <summary>"14.05.2025 09:30"; saat yoksa yalnız tarih.</summary>
    public static string TarihSaatBicim(object? d) => Cevir.Tarih(d) is { } t
        ? t.ToString(t.TimeOfDay == TimeSpan.Zero && !(d is string s && s.Length > 10) ? "dd.MM.yyyy" : "dd.MM.yyyy HH:mm", Kultur)
        : "";

    /// <summary>"14 Mayıs 2025 Çarşamba".</summary>
    public static string TarihUzun(DateTime t) => t.ToString("d MMMM yyyy dddd", Kultur);

    /// <summary>"1.234,56 ₺".</summary>
    public static string ParaBicim(decimal d, string simge) => d.ToString("N2", Kultur) + (string.IsNullOrEmpty(simge) ? "" : " " + simge);

    /// <summary>Binlik ayraçlı sayı.</summary>
    public static string SayiBicim(decimal d, int basamak) => d.ToString("N" + Math.Clamp(basamak, 0, 10), Kultur);

    /// <summary>"0532 123 45 67" biçimi; tanınmayan numara olduğu gibi.</summary>
    public static string TelefonBicim(string? tel)
    {
        if (string.IsNullOrWhiteSpace(tel)) return "";
        var r = Alan.TelefonCoz(tel);
        return r.Length == 11 && r[0] == '0' ? $"{r[..4]} {r[4..7]} {r[7..9]} {r[9..]}" : tel.Trim();
    }

    /// <summary>En çok <paramref name="uzunluk"/> karakter; kesilirse "…" ile biter.</summary>
    public static string Kisalt(string? s, int uzunluk)
    {
        if (string.IsNullOrEmpty(s)) return "";
        s = s.Trim();
        return s.Length <= uzunluk ? s : s[..Math.Max(0, uzunluk - 1)].TrimEnd() + "…";
    }

    /// <summary>Dosya adına uygun kısa ad: Türkçe harfler ASCII'ye, boşluklar ayraca.</summary>
    public static string KisaAdYap(string s, string ayrac)
    {
        var sb = new StringBuilder();
        foreach (var c in TrKucuk(s ?? ""))
        {
            var h = c switch { 'ç' => 'c', 'ğ' => 'g', 'ı' => 'i', 'ö' => 'o', 'ş' => 's', 'ü' => 'u', 'â' => 'a', 'î' => 'i', 'û' => 'u', _ => c };
            if (h is >= 'a' and <= 'z' or >= '0' and <= '9') sb.Append(h);
            else if (sb.Length > 0 && !sb.ToString().EndsWith(ayrac, StringComparison.Ordinal)) sb.Append(ayrac);
        }
        var sonuc = sb.ToString();
        while (ayrac.Length > 0 && sonuc.EndsWith(ayrac, StringComparison.Ordinal)) sonuc = sonuc[..^ayrac.Length];
        return sonuc;
    }

    /// <summary>İlk harf Türkçe kurala göre büyük.</summary>
    public static string TrBasBuyuk(string s) => string.IsNullOrEmpty(s) ? "" : s[..1].ToUpper(Kultur) + s[1..];

    public static string TrKucuk(string s) => (s ?? "").ToLower(Kultur);
}
