// Stand-in for the QuestPDF package, which no registry here serves. It holds only what the program
// calls: the font folders (Baslat.cs) and the licence setting (BelgeYazici.LisansAyarla). The documents
// themselves are drawn with PDFsharp; ALMERO.Belge reads FontDiscoveryPaths to find its fonts.
namespace QuestPDF;

/// <summary>Licence kinds that a program declares before it makes documents.</summary>
public enum LicenseType { Community, Professional, Enterprise }

/// <summary>Global document settings.</summary>
public static class Settings
{
    /// <summary>Folders searched for font files before the system font folders.</summary>
    public static List<string> FontDiscoveryPaths { get; } = [];

    /// <summary>The licence the program declares; null until it is set.</summary>
    public static LicenseType? License { get; set; }
}
