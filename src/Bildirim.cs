using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ALMERO.Arayuz;

/// <summary>
/// Pencerenin sağ alt köşesinde beliren ve kendiliğinden kapanan kısa bildirimler (toast).
/// Aynı anda açık bildirimler üst üste dizilir; tıklanan bildirim hemen kapanır.
/// </summary>
public static class Bildirim
{
    private const double Genislik = 340;
    private const double Kenar = 16;
    private static readonly List<Window> Acik = new();

    public static void Basari(string baslik, string? mesaj = null, Window? owner = null) => Goster(baslik, mesaj, BildirimTuru.Basari, owner, 4);

    public static void Uyari(string baslik, string? mesaj = null, Window? owner = null) => Goster(baslik, mesaj, BildirimTuru.Uyari, owner, 6);

    public static void Hata(string baslik, string? mesaj = null, Window? owner = null) => Goster(baslik, mesaj, BildirimTuru.Hata, owner, 7);

    /// <summary>
    /// Bildirimi <paramref name="pencere"/>nin (yoksa etkin pencerenin, o da yoksa ekranın) sağ alt
    /// köşesinde <paramref name="saniye"/> saniye gösterir.
    /// </summary>
    public static void Goster(string baslik, string? mesaj, BildirimTuru tur, Window? pencere, int saniye)
    {
        var dagitici = Application.Current?.Dispatcher;
        if (dagitici == null) return;
        if (!dagitici.CheckAccess())
        {
            dagitici.BeginInvoke(() => Goster(baslik, mesaj, tur, pencere, saniye));
            return;
        }
        TemaYoneticisi.GerekirseKur();
        var sahip = pencere is { IsVisible: true } and not BildirimPenceresi ? pencere : EtkinSahip();

        // The kinds are matched by name: BildirimTuru and IletiTuru number their members differently.
        var (simge, renk) = tur switch
        {
            BildirimTuru.Basari => ("onay", "OkBrush"),
            BildirimTuru.Uyari => ("uyari", "WarnBrush"),
            BildirimTuru.Hata => ("uyari", "DangerBrush"),
            _ => ("bilgi", "InfoBrush"),
        };

        var isaret = new Simge { Ad = simge, Boyut = 18, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 1, 12, 0) };
        isaret.SetResourceReference(Simge.RenkProperty, renk);
        var metinler = new StackPanel();
        var ust = new TextBlock { Text = baslik, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        ust.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        metinler.Children.Add(ust);
        if (!string.IsNullOrWhiteSpace(mesaj))
        {
            var alt = new TextBlock { Text = mesaj, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0), FontSize = 12.5 };
            alt.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            metinler.Children.Add(alt);
        }
        var satir = new DockPanel();
        DockPanel.SetDock(isaret, Dock.Left);
        satir.Children.Add(isaret);
        satir.Children.Add(metinler);

        var serit = new Border { Width = 4, CornerRadius = new CornerRadius(10, 0, 0, 10) };
        serit.SetResourceReference(Border.BackgroundProperty, renk);
        DockPanel.SetDock(serit, Dock.Left);
        var govde = new DockPanel();
        govde.Children.Add(serit);
        govde.Children.Add(new Border { Padding = new Thickness(14, 12, 16, 13), Child = satir });

        var kart = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            // The margin leaves room for the drop shadow inside the transparent window.
            Margin = new Thickness(12),
            Child = govde,
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        kart.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        kart.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        kart.SetResourceReference(UIElement.EffectProperty, "PopupShadow");

        var toast = new BildirimPenceresi
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowActivated = false,
            Focusable = false,
            Topmost = sahip == null,
            Width = Genislik + 24,
            SizeToContent = SizeToContent.Height,
            Content = kart,
            Opacity = 0,
        };
        if (sahip != null) toast.Owner = sahip;

        var zaman = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Max(1, saniye)) };
        zaman.Tick += (_, _) => { zaman.Stop(); toast.Close(); };
        // The pointer over a toast holds it open so that a long message can be read.
        kart.MouseEnter += (_, _) => zaman.Stop();
        kart.MouseLeave += (_, _) => zaman.Start();
        kart.MouseLeftButtonUp += (_, _) => { zaman.Stop(); toast.Close(); };
        toast.Closed += (_, _) => { zaman.Stop(); Acik.Remove(toast); Yerlestir(); };
        toast.ContentRendered += (_, _) => Yerlestir();

        Acik.Add(toast);
        toast.Show();
        toast.Opacity = 1;
        Yerlestir();
        zaman.Start();
    }

    /// <summary>
    /// Açık bildirimleri sahiplerinin sağ alt köşesinden yukarı doğru dizer; en yenisi en alttadır.
    /// </summary>
    private static void Yerlestir()
    {
        // Each window sits 12 units outside its card (the shadow margin), hence the +12 terms; cards
        // keep 8 units between them.
        foreach (var grup in Acik.GroupBy(t => (object?)t.Owner ?? Acik))
        {
            var alan = Alan(grup.First().Owner);
            double alt = alan.Bottom - Kenar + 12;
            foreach (var t in grup.Reverse())
            {
                double yuk = t.ActualHeight > 0 ? t.ActualHeight : 90;
                t.Left = alan.Right - Kenar + 12 - t.Width;
                t.Top = alt - yuk;
                alt = t.Top + 12 - 8 + 12;
            }
        }
    }

    /// <summary>
    /// Bildirim ve ileti pencerelerine sahip olacak görünür pencere; bildirimlerin kendisi sayılmaz
    /// (kendiliğinden kapanan bir sahip, sahiplendiği pencereyi de kapatırdı).
    /// </summary>
    internal static Window? EtkinSahip()
    {
        var w = AppPencere.EtkinPencere();
        if (w is BildirimPenceresi)
            w = Application.Current?.Windows.OfType<Window>().LastOrDefault(x => x.IsVisible && x is not BildirimPenceresi);
        return w is { IsVisible: true } ? w : null;
    }

    private static Rect Alan(Window? sahip)
    {
        if (sahip == null || sahip.WindowState == WindowState.Minimized) return SystemParameters.WorkArea;
        // A maximised window reports its restore position, so the work area stands in for it.
        if (sahip.WindowState == WindowState.Maximized) return SystemParameters.WorkArea;
        return new Rect(sahip.Left, sahip.Top, sahip.ActualWidth, sahip.ActualHeight);
    }
}

/// <summary>Bir bildirimin kenarlıksız, saydam penceresi.</summary>
internal sealed class BildirimPenceresi : Window
{
}
