using System.Text;

namespace ALMERO.Veri;

/// <summary>Günlük dosyasına zaman damgalı satır ekler; hiçbir zaman hata fırlatmaz.</summary>
public static class Gunluk
{
    /// <summary>
    /// A single lock keeps lines written from parallel threads in this process from interleaving.
    /// </summary>
    private static readonly object Kilit = new();

    public static void Yaz(string dosya, string mesaj)
    {
        try
        {
            lock (Kilit)
            {
                var klasor = Path.GetDirectoryName(dosya);
                // GetDirectoryName gives empty text for a bare file name, and then there is no
                // folder to create.
                if (!string.IsNullOrEmpty(klasor)) Directory.CreateDirectory(klasor);
                File.AppendAllText(dosya, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + mesaj + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch { /* the log never stops the program */ }
    }

    public static void Hata(string dosya, Exception ex, string baslik) => Yaz(dosya, baslik + ": " + ex);
}
