using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace ALMERO.Arayuz;

/// <summary>
/// Kullanıcıya sorulan ve bildirilen iletiler (<see cref="IletiPenceresi"/> üzerinden), dosya
/// seçme/kaydetme pencereleri ve dosya ya da bağlantı açma.
/// </summary>
public static class Ileti
{
    public static void Bilgi(string mesaj, string baslik = "Bilgi") => Goster(IletiTuru.Bilgi, baslik, mesaj);

    public static void Basari(string mesaj, string baslik = "İşlem tamamlandı") => Goster(IletiTuru.Basari, baslik, mesaj);

    public static void Uyari(string mesaj, string baslik = "Uyarı") => Goster(IletiTuru.Uyari, baslik, mesaj);

    public static void Hata(string mesaj, string baslik = "Hata") => Goster(IletiTuru.Hata, baslik, mesaj);

    /// <summary>Hata iletisi; istisnanın tam metni "Teknik ayrıntılar" kutusunda gösterilir.</summary>
    public static void Hata(Exception ex, string mesaj) => Goster(IletiTuru.Hata, "Hata", mesaj, ayrinti: ex.ToString());

    /// <summary>Evet/hayır sorusu; onaylanırsa true.</summary>
    public static bool Sor(string mesaj, string baslik, string evetMetni, string hayirMetni)
        => Goster(IletiTuru.Soru, baslik, mesaj, evetMetni, hayirMetni);

    /// <summary>Silme onayı (tehlikeli eylem görünümünde); onaylanırsa true.</summary>
    public static bool SilmeOnayi(string ad, string? ek = null)
    {
        var mesaj = "“" + ad + "” silinecek. Bu işlem geri alınamaz."
            + (string.IsNullOrWhiteSpace(ek) ? string.Empty : "\n\n" + ek);
        return Goster(IletiTuru.Uyari, "Silinsin mi?", mesaj, "Sil", "Vazgeç", tehlikeli: true);
    }

    /// <summary>Tek dosya seçtirir; vazgeçilirse null.</summary>
    public static string? DosyaSec(string filtre)
    {
        var d = new OpenFileDialog { Filter = filtre, CheckFileExists = true };
        return Ac(d) ? d.FileName : null;
    }

    /// <summary>Birden çok dosya seçtirir; vazgeçilirse boş liste.</summary>
    public static IReadOnlyList<string> DosyalarSec(string filtre)
    {
        var d = new OpenFileDialog { Filter = filtre, CheckFileExists = true, Multiselect = true };
        return Ac(d) ? d.FileNames : Array.Empty<string>();
    }

    /// <summary>Kaydedilecek dosyanın yolunu sorar; vazgeçilirse null.</summary>
    public static string? DosyaKaydet(string filtre, string onerilenAd, string? klasor = null)
    {
        // Suggested names come from record titles and may hold characters a file name cannot.
        var ad = string.Concat(onerilenAd.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        var d = new SaveFileDialog { Filter = filtre, FileName = ad, AddExtension = true, OverwritePrompt = true };
        if (!string.IsNullOrWhiteSpace(klasor) && Directory.Exists(klasor)) d.InitialDirectory = klasor;
        return Ac(d) ? d.FileName : null;
    }

    /// <summary>Dosyayı ya da klasörü Windows'un ilişkilendirdiği programla açar; açamazsa hata gösterir.</summary>
    public static void KabuklaAc(string yol)
    {
        try
        {
            Process.Start(new ProcessStartInfo(yol) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException or PlatformNotSupportedException)
        {
            Hata("“" + Path.GetFileName(yol) + "” açılamadı: " + e.Message);
        }
    }

    /// <summary>
    /// Web adresini ya da e-posta adresini açar. Şemasız adres https:// (içinde @ varsa mailto:)
    /// ile tamamlanır; boş adres yok sayılır.
    /// </summary>
    public static void Baglanti(string? adres)
    {
        if (string.IsNullOrWhiteSpace(adres)) return;
        var a = adres.Trim();
        if (!Uri.TryCreate(a, UriKind.Absolute, out var uri))
        {
            a = (a.Contains('@') ? "mailto:" : "https://") + a;
            if (!Uri.TryCreate(a, UriKind.Absolute, out uri)) { Uyari("Bağlantı açılamadı: " + adres); return; }
        }
        // Links come from record data, so only web, mail and phone links are handed to the shell.
        if (uri.Scheme is not ("http" or "https" or "mailto" or "tel")) { Uyari("Bu bağlantı açılamaz: " + adres); return; }
        KabuklaAc(uri.AbsoluteUri);
    }

    private static bool Goster(IletiTuru tur, string baslik, string mesaj, string tamamMetni = "Tamam",
        string? vazgecMetni = null, bool tehlikeli = false, string? ayrinti = null)
    {
        var pencere = new IletiPenceresi(tur, baslik, mesaj, tamamMetni, vazgecMetni, tehlikeli, ayrinti);
        var sahip = Sahip();
        if (sahip != null)
        {
            pencere.Owner = sahip;
            pencere.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            pencere.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        pencere.ShowDialog();
        return pencere.Onaylandi;
    }

    private static bool Ac(CommonDialog d) => (Sahip() is { } s ? d.ShowDialog(s) : d.ShowDialog()) == true;

    // Only a visible window can own a dialog; before the first window is shown there is none.
    private static Window? Sahip() => Bildirim.EtkinSahip();
}
