using System.Globalization;

namespace ALMERO.Veri;

/// <summary>Ham kayıt değerlerini (veritabanından ya da formdan gelen <c>object?</c>) türlere çevirir.
/// Sayılar kültürden bağımsız yazılır.</summary>
public static class Cevir
{
    private static readonly string[] TarihBicimleri =
        ["yyyy-MM-dd", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm", "yyyy-MM-dd HH:mm:ss.fff", "d.M.yyyy", "d.M.yyyy HH:mm"];

    public static string Metin(object? d) => d switch
    {
        null or DBNull => "",
        string s => s,
        bool b => b ? "1" : "0",
        DateTime t => t.TimeOfDay == TimeSpan.Zero ? t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        decimal m => m.ToString(CultureInfo.InvariantCulture),
        double x => ((decimal)x).ToString(CultureInfo.InvariantCulture),
        float f => ((decimal)f).ToString(CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => d.ToString() ?? "",
    };

    public static string? MetinVeyaNull(object? d) => Metin(d) is { Length: > 0 } s ? s : null;

    public static bool NullVeyaBos(object? d) => d is null or DBNull || d is string s && string.IsNullOrWhiteSpace(s);

    /// <summary>Ondalık okunabilir mi (boş değil ve sayı).</summary>
    public static bool SayisalMi(object? d) => OndalikVeyaNull(d) is not null;

    public static decimal? OndalikVeyaNull(object? d)
    {
        switch (d)
        {
            case null or DBNull: return null;
            case decimal m: return m;
            case double x: return double.IsFinite(x) ? (decimal)x : null;
            case float f: return float.IsFinite(f) ? (decimal)f : null;
            case int or long or short or byte: return Convert.ToDecimal(d, CultureInfo.InvariantCulture);
            case bool b: return b ? 1 : 0;
        }
        var s = Metin(d).Trim().Replace(" ", "");
        if (s.Length == 0) return null;
        if (decimal.TryParse(s, NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out var v) && !(s.Contains(',') && !s.Contains('.')))
            return v;
        // Turkish typing: "1.234,56" or "12,5"
        if (decimal.TryParse(s, NumberStyles.Number, Tr.Kultur, out v)) return v;
        return null;
    }

    /// <summary>Ondalık; okunamazsa 0.</summary>
    public static decimal Ondalik(object? d) => OndalikVeyaNull(d) ?? 0m;

    public static long? TamVeyaNull(object? d) => d switch
    {
        null or DBNull => null,
        long l => l,
        int i => i,
        short s => s,
        byte b => b,
        bool b => b ? 1 : 0,
        _ => OndalikVeyaNull(d) is { } m ? (long)decimal.Truncate(m) : null,
    };

    /// <summary>Tamsayı; okunamazsa 0.</summary>
    public static long Tam(object? d) => TamVeyaNull(d) ?? 0;

    public static DateTime? Tarih(object? d)
    {
        switch (d)
        {
            case null or DBNull: return null;
            case DateTime t: return t;
            case DateOnly g: return g.ToDateTime(TimeOnly.MinValue);
        }
        var s = Metin(d).Trim();
        if (s.Length == 0) return null;
        if (DateTime.TryParseExact(s, TarihBicimleri, CultureInfo.InvariantCulture, DateTimeStyles.None, out var v)) return v;
        return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out v) ? v : null;
    }

    public static bool Bool(object? d) => d switch
    {
        null or DBNull => false,
        bool b => b,
        string s => s.Trim().ToLowerInvariant() is "1" or "true" or "evet" or "e" or "yes" or "on",
        _ => Ondalik(d) != 0,
    };
}
