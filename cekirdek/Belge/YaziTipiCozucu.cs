using System.Collections.Concurrent;
using PdfSharp.Fonts;

namespace ALMERO.Belge;

/// <summary>
/// PDFsharp yazı tipi çözücüsü: dosyaları önce QuestPDF.Settings.FontDiscoveryPaths klasörlerinde
/// (program yanındaki LatoFont/), sonra sistem yazı tipi klasörlerinde arar. Lato yoksa Türkçe
/// harfleri olan bilinen bir yazı tipine düşer.
/// </summary>
internal sealed class YaziTipiCozucu : IFontResolver
{
    /// <summary>Belgelerin istediği aile adı.</summary>
    public const string Aile = "Lato";

    // Families in order of preference, with their regular and bold file names (case-insensitive).
    private static readonly (string Normal, string Kalin)[] Adaylar =
    [
        ("Lato-Regular.ttf", "Lato-Bold.ttf"),
        ("segoeui.ttf", "segoeuib.ttf"),
        ("arial.ttf", "arialbd.ttf"),
        ("DejaVuSans.ttf", "DejaVuSans-Bold.ttf"),
        ("LiberationSans-Regular.ttf", "LiberationSans-Bold.ttf"),
    ];

    private static readonly object Kilit = new();
    private static bool _kuruldu;
    private readonly ConcurrentDictionary<string, byte[]> _baytlar = new();

    /// <summary>Çözücüyü bir kez PDFsharp'a tanıtır.</summary>
    public static void Kur()
    {
        lock (Kilit)
        {
            if (_kuruldu) return;
            GlobalFontSettings.FontResolver = new YaziTipiCozucu();
            _kuruldu = true;
        }
    }

    /// <inheritdoc/>
    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
    {
        var dosyalar = Dosyalar();
        foreach (var (normal, kalin) in Adaylar)
        {
            if (bold && dosyalar.TryGetValue(kalin, out var k))
                return new FontResolverInfo(k, false, italic);
            if (dosyalar.TryGetValue(normal, out var n))
                return new FontResolverInfo(n, bold, italic);
        }
        throw new InvalidOperationException(
            "Belge için yazı tipi bulunamadı: program klasöründeki LatoFont klasörü eksik ve sistemde Lato, Segoe UI, Arial veya DejaVu Sans yok.");
    }

    /// <inheritdoc/>
    public byte[]? GetFont(string faceName) => _baytlar.GetOrAdd(faceName, File.ReadAllBytes);

    /// <summary>Aranan klasörlerdeki TTF dosyaları: ad (küçük-büyük harf duyarsız) → tam yol; önce gelen kazanır.</summary>
    private static Dictionary<string, string> Dosyalar()
    {
        var sonuc = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var klasor in Klasorler())
        {
            if (!Directory.Exists(klasor)) continue;
            try
            {
                foreach (var yol in Directory.EnumerateFiles(klasor, "*.ttf",
                             new EnumerationOptions { RecurseSubdirectories = true, MatchCasing = MatchCasing.CaseInsensitive, IgnoreInaccessible = true }))
                    sonuc.TryAdd(Path.GetFileName(yol), yol);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return sonuc;
    }

    private static IEnumerable<string> Klasorler()
    {
        foreach (var k in QuestPDF.Settings.FontDiscoveryPaths.ToList()) yield return k;
        var ev = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var yerel = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        if (yerel.Length > 0) yield return Path.Combine(yerel, "Microsoft", "Windows", "Fonts");
        yield return "/usr/share/fonts";
        yield return "/usr/local/share/fonts";
        if (ev.Length > 0)
        {
            yield return Path.Combine(ev, ".local", "share", "fonts");
            yield return Path.Combine(ev, ".fonts");
            yield return Path.Combine(ev, "Library", "Fonts");
        }
        yield return "/Library/Fonts";
        yield return "/System/Library/Fonts";
    }
}
