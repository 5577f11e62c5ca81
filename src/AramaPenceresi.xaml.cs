/*
 * A search dialog that runs a query as the user types, after a 250 ms pause, and lists the results
 * in a grid. The constructor runs the first search directly. Later searches come from the debounce
 * timer, or from Enter, which first runs any search still waiting. Ara refills the grid and
 * selects the first result, so Enter, double-click or Ac_Click can turn the current selection into
 * Secilen and close the window. Up and Down in the text box move the grid selection, so the focus
 * never has to leave the box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ALMERO.Veri;

namespace ALMERO.Arayuz;

/// <summary>
/// Genel arama penceresi: yazarken arar; seçilen sonuç Secilen özelliğine yazılır
/// (çift tıklama/Enter = aç, Esc = kapat).
/// </summary>
public partial class AramaPenceresi : AppPencere
{
    private readonly IAramaHizmeti _hizmet;
    /// <summary>
    /// Debounce timer. Every keystroke restarts it, and it fires only once typing has paused for
    /// its interval. The tick handler stops it, so each pause runs exactly one search.
    /// </summary>
    private readonly DispatcherTimer _gecikme;

    /// <summary>Açılmak için seçilen sonuç; iptalde null.</summary>
    public AramaSonucu? Secilen { get; private set; }

    public AramaPenceresi(IAramaHizmeti hizmet, string sorgu, MarkaBilgisi? marka = null)
    {
        _hizmet = hizmet;
        InitializeComponent();
        EscIleKapat = true;
        Title = (marka ?? MarkaBilgisi.Etkin).Ad + " — Arama";

        Tablo.Columns.Add(TurSutunu());
        Tablo.Columns.Add(Sutun.Metin("Kayıt", nameof(AramaSonucu.Baslik), "2.4*", 200, true));
        Tablo.Columns.Add(Sutun.Metin("Ayrıntı", nameof(AramaSonucu.Ayrinti), "3*", 160, false, true));
        VeriTablosu.CiftTiklama(Tablo, _ => Ac_Click(this, new RoutedEventArgs()));
        VeriTablosu.SetBosMesaj(Tablo, "Sonuç bulunamadı. Farklı bir kelime, kod veya telefon numarası deneyin.");

        _gecikme = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _gecikme.Tick += (_, _) => { _gecikme.Stop(); Ara(AramaKutusu.Text); };
        // The initial text is assigned before TextChanged is subscribed, so it does not start the
        // timer. The search for it runs directly through Ara below.
        AramaKutusu.Text = sorgu;
        AramaKutusu.TextChanged += (_, _) => { _gecikme.Stop(); _gecikme.Start(); };
        AramaKutusu.PreviewKeyDown += AramaKutusu_Tus;
        Ara(sorgu);

        Loaded += (_, _) =>
        {
            AramaKutusu.Focus();
            // Puts the caret after the pre-filled query, so typing continues the text instead of
            // replacing it.
            AramaKutusu.CaretIndex = AramaKutusu.Text.Length;
        };
    }

    /// <summary>Tür sütunu: küçük düzenli simge + metin.</summary>
    private static DataGridTemplateColumn TurSutunu()
    {
        // A template column has no display binding of its own, so its cell visuals are built here
        // with factories. Each factory declares the elements that every row's cell will create.
        FrameworkElementFactory panel = new(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

        FrameworkElementFactory kutu = new(typeof(Border));
        kutu.SetValue(FrameworkElement.WidthProperty, 30.0);
        kutu.SetValue(FrameworkElement.HeightProperty, 30.0);
        kutu.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        kutu.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 10, 0));
        // Resource references rather than fixed brushes, so the badge follows the current theme
        // resources.
        kutu.SetResourceReference(Border.BackgroundProperty, "AccentLightBrush");

        FrameworkElementFactory simge = new(typeof(Simge));
        simge.SetValue(Simge.BoyutProperty, 15.0);
        simge.SetResourceReference(Simge.RenkProperty, "AccentBrush");
        simge.SetBinding(
            Simge.AdProperty,
            new System.Windows.Data.Binding(nameof(AramaSonucu.Simge))
            {
                Converter = new TemsilciDonusturucu(v => v as string ?? "ara")
            });
        kutu.AppendChild(simge);

        FrameworkElementFactory metin = new(typeof(TextBlock));
        metin.SetValue(TextBlock.FontWeightProperty, FontWeights.Medium);
        metin.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        metin.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(AramaSonucu.Tur)));

        panel.AppendChild(kutu);
        panel.AppendChild(metin);

        var sablon = new DataTemplate { VisualTree = panel };
        // Sealing makes the template immutable before it is shared by all rows.
        sablon.Seal();
        return new DataGridTemplateColumn
        {
            Header = "Tür",
            CellTemplate = sablon,
            Width = new DataGridLength(150),
            MinWidth = 140,
            SortMemberPath = nameof(AramaSonucu.Tur)
        };
    }

    private void Ara(string sorgu)
    {
        sorgu = sorgu.Trim();
        BaslikText.Text = sorgu.Length == 0 ? "Arama" : "“" + sorgu + "” için arama sonuçları";
        // Queries shorter than two characters after trimming never reach the service. For example,
        // " a " trims to "a" (length 1), which clears the grid and shows the hint.
        if (sorgu.Length < 2)
        {
            Tablo.ItemsSource = Array.Empty<AramaSonucu>();
            AltText.Text = "Aramak için en az 2 karakter yazın.";
            return;
        }

        IReadOnlyList<AramaSonucu> sonuclar;
        try
        {
            sonuclar = _hizmet.Ara(sorgu);
        }
        catch (Exception ex)
        {
            sonuclar = Array.Empty<AramaSonucu>();
            AltText.Text = "Arama yapılamadı: " + ex.Message;
            Tablo.ItemsSource = sonuclar;
            return;
        }

        Tablo.ItemsSource = sonuclar;
        AltText.Text = sonuclar.Count == 0
            ? "Sonuç bulunamadı. Farklı bir kelime veya telefon numarası deneyin."
            : $"{sonuclar.Count} sonuç bulundu. Açmak için çift tıklayın veya Enter'a basın.";
        if (sonuclar.Count > 0)
        {
            // Preselecting the first row lets Enter open the top result with no arrow key pressed.
            Tablo.SelectedIndex = 0;
        }
    }

    private void AramaKutusu_Tus(object sender, System.Windows.Input.KeyEventArgs e)
    {
        switch (e.Key)
        {
            case System.Windows.Input.Key.Enter:
                // If a search is still waiting on the timer, it runs now, so Enter acts on the
                // text as typed rather than on stale results.
                if (_gecikme.IsEnabled)
                {
                    _gecikme.Stop();
                    Ara(AramaKutusu.Text);
                }
                Ac_Click(this, new RoutedEventArgs());
                e.Handled = true;
                break;
            case System.Windows.Input.Key.Down when Tablo.Items.Count > 0:
                // With no selection (index -1), Down gives 0 and selects the first row. At the
                // last row, Min keeps the index in place.
                Tablo.SelectedIndex = Math.Min(Tablo.Items.Count - 1, Tablo.SelectedIndex + 1);
                Tablo.ScrollIntoView(Tablo.SelectedItem);
                e.Handled = true;
                break;
            case System.Windows.Input.Key.Up when Tablo.Items.Count > 0:
                Tablo.SelectedIndex = Math.Max(0, Tablo.SelectedIndex - 1);
                Tablo.ScrollIntoView(Tablo.SelectedItem);
                e.Handled = true;
                break;
        }
    }

    private void Ac_Click(object sender, RoutedEventArgs e)
    {
        if (Tablo.SelectedItem is not AramaSonucu secilen)
        {
            // An empty grid closes nothing and returns silently. The warning appears only when
            // there are rows but none is selected.
            if (Tablo.Items.Count > 0)
            {
                Bildirim.Uyari("Listeden bir sonuç seçin.", owner: this);
            }
            return;
        }
        Secilen = secilen;
        Kapat(true);
    }

    private void Kapat_Click(object sender, RoutedEventArgs e) => Kapat(false);
}
