/*
 * Builds a dialog entirely in code. It has an icon badge coloured by IletiTuru, a title, a
 * message, optional collapsible technical details, and a button bar with an optional cancel button
 * and a confirm button. Colours and styles are set with SetResourceReference, so they follow later
 * changes to those resources. Onaylandi becomes true only through the confirm button. The cancel
 * button closes with Kapat(false), and the flag stays false.
 */
using System.Windows;
using System.Windows.Controls;

namespace ALMERO.Arayuz;

/// <summary>Açıklayıcı başlık + ne olacağı + onay butonunda emir.</summary>
public sealed class IletiPenceresi : AppPencere
{
    private readonly Button _tamam;
    public bool Onaylandi { get; private set; }

    public IletiPenceresi(IletiTuru tur, string baslik, string mesaj, string tamamMetni = "Tamam",
                          string? vazgecMetni = null, bool tehlikeli = false, string? ayrinti = null)
    {
        Title = baslik;
        Width = 470;
        // The width is fixed so that long text wraps, and the height grows to fit the content.
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        EscIleKapat = true;
        SetResourceReference(BackgroundProperty, "CardBrush");

        // Each type maps to an icon name, a strong brush key and a light brush key. Any unlisted
        // value falls back to the info style.
        var (simge, fircaRenk, hafif) = tur switch
        {
            IletiTuru.Basari => ("onay", "OkBrush", "OkLightBrush"),
            IletiTuru.Uyari => ("uyari", "WarnBrush", "WarnLightBrush"),
            IletiTuru.Hata => ("uyari", "DangerBrush", "DangerLightBrush"),
            IletiTuru.Soru => ("soru", "AccentBrush", "AccentLightBrush"),
            _ => ("bilgi", "AccentBrush", "AccentLightBrush"),
        };
        // A dangerous action overrides the type's icon and colours with the delete style.
        if (tehlikeli) (simge, fircaRenk, hafif) = ("sil", "DangerBrush", "DangerLightBrush");

        var rozet = new Border
        {
            Width = 44, Height = 44, CornerRadius = new CornerRadius(22), VerticalAlignment = VerticalAlignment.Top,
            Child = new Simge { Ad = simge, Boyut = 22 },
        };
        rozet.SetResourceReference(Border.BackgroundProperty, hafif);
        ((Simge)rozet.Child).SetResourceReference(Simge.RenkProperty, fircaRenk);

        var metinYigini = new StackPanel { Margin = new Thickness(16, 2, 0, 0) };
        metinYigini.Children.Add(new TextBlock { Text = baslik, FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        var govde = new TextBlock { Text = mesaj, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), LineHeight = 19 };
        govde.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        metinYigini.Children.Add(govde);

        // Whitespace-only details count as none. When details are given, the box starts collapsed,
        // and the link button toggles it and its own label.
        if (!string.IsNullOrWhiteSpace(ayrinti))
        {
            var kutu = new TextBox { Text = ayrinti, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
                                     VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 180,
                                     FontSize = 11.5, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
            kutu.SetResourceReference(Control.FontFamilyProperty, "MonoFont");
            var ac = new Button { Content = "Teknik ayrıntıları göster", Margin = new Thickness(-6, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            ac.SetResourceReference(FrameworkElement.StyleProperty, "LinkButton");
            ac.Click += (_, _) =>
            {
                var gorunur = kutu.Visibility == Visibility.Visible;
                kutu.Visibility = gorunur ? Visibility.Collapsed : Visibility.Visible;
                ac.Content = gorunur ? "Teknik ayrıntıları göster" : "Ayrıntıları gizle";
            };
            metinYigini.Children.Add(ac);
            metinYigini.Children.Add(kutu);
        }

        var ust = new Grid { Margin = new Thickness(24, 22, 24, 18) };
        ust.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ust.ColumnDefinitions.Add(new ColumnDefinition());
        ust.Children.Add(rozet);
        Grid.SetColumn(metinYigini, 1);
        ust.Children.Add(metinYigini);

        var dugmeler = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // A null vazgecMetni gives a single-button dialog. An empty string still adds a cancel
        // button.
        if (vazgecMetni is not null)
        {
            var v = new Button { Content = vazgecMetni, MinWidth = 96 };
            v.Click += (_, _) => Kapat(false);
            dugmeler.Children.Add(v);
        }
        _tamam = new Button { Content = tamamMetni, MinWidth = 96, IsDefault = true, Margin = new Thickness(0) };
        _tamam.SetResourceReference(FrameworkElement.StyleProperty, tehlikeli ? "DangerButton" : "PrimaryButton");  // Enter onay düğmesini tetikler
        // The flag is set before Kapat runs.
        _tamam.Click += (_, _) => { Onaylandi = true; Kapat(true); };
        dugmeler.Children.Add(_tamam);

        var butonCubugu = new Border { BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(24, 12, 24, 12), Child = dugmeler };
        butonCubugu.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        butonCubugu.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");

        var kok = new DockPanel();
        // The button bar is added and docked first. The grid added last fills the remaining space,
        // so changing this order would change the layout.
        DockPanel.SetDock(butonCubugu, Dock.Bottom);
        kok.Children.Add(butonCubugu);
        kok.Children.Add(ust);

        Content = kok;
        // Focus is set on Loaded because the button can take keyboard focus only once it is in the
        // live visual tree.
        Loaded += (_, _) => _tamam.Focus();
    }
}
