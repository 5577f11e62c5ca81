using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ALMERO.Arayuz;

/// <summary>
/// Ekran görüntüsü üretimi. Yakalanan ölçü öğenin <b>ActualWidth/ActualHeight</b> değeri ile
/// kenar boşluklarının toplamıdır.
/// </summary>
public static class EkranYakalayici
{
    /// <param name="zemin">
    /// Görüntünün altına çizilecek zemin; verilmezse zemin saydam kalır.
    /// </param>
    public static void Kaydet(FrameworkElement oge, string dosya, Brush? zemin = null)
    {
        var kenarlik = oge.Margin;
        // The margin is added on both sides and the size is rounded up to whole pixels. For
        // example, a width of 300.4 with margins of 10 and 10 gives 321. The size never drops
        // below 1, because RenderTargetBitmap rejects zero.
        var genislik = Math.Max(1, (int)Math.Ceiling(oge.ActualWidth + kenarlik.Left + kenarlik.Right));
        var yukseklik = Math.Max(1, (int)Math.Ceiling(oge.ActualHeight + kenarlik.Top + kenarlik.Bottom));

        var cizim = new DrawingVisual();
        using (var ctx = cizim.RenderOpen())
        {
            var alan = new Rect(0, 0, genislik, yukseklik);
            if (zemin is not null) ctx.DrawRectangle(zemin, null, alan);
            // A VisualBrush draws the element in its own coordinates, without its offset in the
            // parent, so the viewbox starts a margin before the element's origin and the margin
            // area around the element is captured too.
            var firca = new VisualBrush(oge)
            {
                Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top,
                ViewboxUnits = BrushMappingMode.Absolute,
                // Tuvalin dışına taşan öğeler kırpılır — ekran görüntüsü penceredeki GÖRÜNENDİR.
                Viewbox = new Rect(-kenarlik.Left, -kenarlik.Top, genislik, yukseklik),
                ViewportUnits = BrushMappingMode.Absolute,
                Viewport = alan,
            };
            ctx.DrawRectangle(firca, null, alan);
        }
        // At 96 DPI one device-independent unit maps to one pixel, so the bitmap matches the
        // measured size whatever the screen scaling.
        var hedef = new RenderTargetBitmap(genislik, yukseklik, 96, 96, PixelFormats.Pbgra32);
        hedef.Render(cizim);
        var kodlayici = new PngBitmapEncoder();
        kodlayici.Frames.Add(BitmapFrame.Create(hedef));
        var klasor = Path.GetDirectoryName(dosya);
        // A bare file name has no directory part, so nothing is created and the file goes to the
        // working directory.
        if (!string.IsNullOrEmpty(klasor)) Directory.CreateDirectory(klasor);
        using var akis = File.Create(dosya);
        kodlayici.Save(akis);
    }

    /// <summary>Penceredeki içeriği (pencere KABUĞUNU hariç tutarak) kaydeder.</summary>
    public static void PencereKaydet(Window pencere, string dosya)
    {
        // Nothing is saved when the content is not a FrameworkElement.
        if (pencere.Content is FrameworkElement oge) Kaydet(oge, dosya, pencere.Background);
    }

    /// <summary>Düzen ve çizimin tamamlanması için kısa bekleme.</summary>
    public static async Task Bekle(int milisaniye = 400)
    {
        await Task.Delay(milisaniye);
        // Yielding at ApplicationIdle lets pending layout and render passes finish before capture.
        await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Pencereyi ekranın dışında açar, isteğe bağlı hazırlıktan sonra içeriğini kaydeder ve
    /// istenirse kapatır.
    /// </summary>
    public static async Task PencereyiYakala(Window pencere, string dosya, int bekleme = 700,
        Func<Window, Task>? hazirla = null, bool kapat = true)
    {
        // Pencere görünür ekran alanının soluna, ekranın DIŞINA yerleştirilir.
        pencere.WindowStartupLocation = WindowStartupLocation.Manual;
        // The offset is at least 1600 plus 200, whatever the width. An unset (NaN) or huge Width
        // counts as 1600, so a window 800 wide is placed 1800 left of the virtual screen.
        pencere.Left = SystemParameters.VirtualScreenLeft - Math.Max(
            pencere.Width > 0 && pencere.Width < 1e4 ? pencere.Width : 1600, 1600) - 200;
        pencere.Top = 0;
        // ShowActivated is false so the hidden window does not take focus away from the user's
        // window.
        pencere.ShowActivated = false;
        pencere.ShowInTaskbar = false;
        pencere.Show();
        try
        {
            await Bekle(250);
            if (hazirla is not null) await hazirla(pencere);
            await Bekle(bekleme);
            PencereKaydet(pencere, dosya);
        }
        // A failing preparation or save still closes the hidden window.
        finally { if (kapat) pencere.Close(); }
    }
}
