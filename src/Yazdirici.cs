using System.Diagnostics;
using System.IO;
using System.Printing;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using ALMERO.Belge;

namespace ALMERO.Arayuz;

/// <summary>Belgeyi PDF olarak kaydedip açar ya da yazıcıya gönderir.</summary>
public static class Yazdirici
{
    /// <summary>
    /// Belgeyi <paramref name="klasor"/> içine güvenli bir adla (gerekirse ".pdf" eklenerek) yazar,
    /// varsayılan PDF görüntüleyicisiyle açar ve tam yolu döndürür. Dosya bir görüntüleyicide açık
    /// olduğu için yazılamıyorsa yanına numaralı bir ad seçilir.
    /// </summary>
    public static string KaydetVeAc(BelgeYazici belge, string klasor, string dosyaAdi)
    {
        var ad = BelgeBicim.GuvenliDosyaAdi(dosyaAdi);
        if (!ad.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) ad += ".pdf";
        Directory.CreateDirectory(klasor);
        var bayt = belge.PdfBaytlari();
        var yol = Path.GetFullPath(Path.Combine(klasor, ad));
        try
        {
            File.WriteAllBytes(yol, bayt);
        }
        catch (IOException) when (File.Exists(yol))
        {
            // The previous copy is still open (locked) in a viewer: keep it and write "<ad> (2).pdf" etc.
            var govde = Path.GetFileNameWithoutExtension(ad);
            var n = 2;
            do yol = Path.GetFullPath(Path.Combine(klasor, $"{govde} ({n++}).pdf"));
            while (File.Exists(yol) && n < 100);
            File.WriteAllBytes(yol, bayt);
        }
        try
        {
            Process.Start(new ProcessStartInfo(yol) { UseShellExecute = true })?.Dispose();
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            // No program is registered for PDF; the file is saved, so say where it is.
            throw new InvalidOperationException("Belge kaydedildi (" + yol + ") ancak açılamadı: " + e.Message, e);
        }
        return yol;
    }

    /// <summary>
    /// Belgenin sayfalarını <paramref name="dpi"/> çözünürlükte görüntüye çevirip yazdırır.
    /// <paramref name="diyalog"/> açıksa yazıcı penceresi gösterilir; vazgeçilirse false döner.
    /// </summary>
    public static bool Yazdir(BelgeYazici belge, string isim, bool diyalog, int dpi)
    {
        var pd = new PrintDialog { UserPageRangeEnabled = false };
        if (belge.Yatay) pd.PrintTicket.PageOrientation = PageOrientation.Landscape;
        if (diyalog && pd.ShowDialog() != true) return false;

        var doc = new FixedDocument();
        foreach (var png in belge.SayfaPngleri(dpi))
        {
            var resim = new BitmapImage();
            resim.BeginInit();
            resim.CacheOption = BitmapCacheOption.OnLoad;
            resim.StreamSource = new MemoryStream(png);
            resim.EndInit();
            resim.Freeze();
            // The page keeps the document's paper size: pixels at the given dpi become 1/96 inch units.
            var w = resim.PixelWidth * 96.0 / dpi;
            var h = resim.PixelHeight * 96.0 / dpi;
            var sayfa = new FixedPage { Width = w, Height = h };
            sayfa.Children.Add(new Image { Source = resim, Width = w, Height = h });
            var icerik = new PageContent();
            ((System.Windows.Markup.IAddChild)icerik).AddChild(sayfa);
            doc.Pages.Add(icerik);
        }
        pd.PrintDocument(doc.DocumentPaginator, isim);
        return true;
    }
}
