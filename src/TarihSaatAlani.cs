/*
 * Supplies date-time, time, multi-choice and colour inputs for forms. Each class builds its
 * controls in the constructor, hands them to GirdiAlani through GirdiAyarla and raises
 * DegistiBildir on edit events. DegerNesnesi converts between what is on screen and a loose value.
 * Time text is typed freely and normalised to hh:mm when focus leaves, while colours are picked
 * from a fixed palette or typed as hex.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ALMERO.Veri;

namespace ALMERO.Arayuz;

/// <summary>Tarih + saat: takvimden tarih, yanındaki metin kutusundan `SS:DD` biçiminde saat (boşsa gece
/// yarısı). Koda `DateTime?` (günün başı + saat) verir/alır; ekranda saat `HH:mm` olarak gösterilir.</summary>
public class TarihSaatAlani : GirdiAlani
{
    public DatePicker Secici { get; } = new() { SelectedDateFormat = DatePickerFormat.Short };
    /// <summary>
    /// MaxLength 5 fits exactly one hh:mm string.
    /// </summary>
    private readonly TextBox _saat = new() { Width = 64, TextAlignment = TextAlignment.Center, MaxLength = 5 };

    public TarihSaatAlani()
    {
        Secici.SelectedDateChanged += delegate { DegistiBildir(); };
        // Takvimin çözemediği yazımlarda elle yazılan biçimi takvime çevirip hatayı yut;
        // çözülemezse olay olduğu gibi bırakılır
        Secici.DateValidationError += delegate (object? _, DatePickerDateValidationErrorEventArgs e)
        {
            var tarih = Ayristir.Tarih(e.Text);
            if (tarih == null) return;
            // Only the date part is kept, because the time lives in the separate text box.
            Secici.SelectedDate = tarih.Value.Date;
            e.ThrowException = false;
        };
        YerTutucu.SetMetin(_saat, "SS:DD");
        _saat.TextChanged += delegate { DegistiBildir(); };
        // odaktan ayrılınca serbest biçimi SS:dd'ye indir
        _saat.LostKeyboardFocus += delegate
        {
            // Unparsable text is left as typed; the TimeSpan custom format needs the escaped
            // colon, and hh there is the hour component.
            if (Ayristir.Saat(_saat.Text) is { } saat)
                _saat.Text = saat.ToString(@"hh\:mm", System.Globalization.CultureInfo.InvariantCulture);
        };
        var kutu = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(),
                new ColumnDefinition { Width = GridLength.Auto },
            },
        };
        kutu.Children.Add(Secici);
        _saat.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(_saat, 1);
        kutu.Children.Add(_saat);
        GirdiAyarla(Secici, kutu);
    }

    public DateTime? Deger
    {
        get
        {
            if (Secici.SelectedDate is not { } tarih) return null;
            // A missing or unreadable time falls back to midnight, so a chosen day with an empty
            // box returns that day at 00:00; no date gives null whatever the time text says.
            var saat = Ayristir.Saat(_saat.Text) ?? TimeSpan.Zero;
            return tarih.Date + saat;
        }
        set
        {
            Secici.SelectedDate = value?.Date;
            // HH is the 24-hour DateTime format, so a value at half past two in the afternoon
            // shows as 14:30.
            _saat.Text = value == null ? string.Empty : value.Value.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Ekrandan okunan tarih-saat.</summary>
    public override object? DegerNesnesi { get => Deger; set => Deger = value == null ? null : value is DateTime dt ? dt : Cevir.Tarih(value); }
    /// <summary>
    /// Only the picker's enabled flag is read back; the time box is made read-only rather than
    /// disabled, so its text can still be selected.
    /// </summary>
    public override bool SaltOkunur { get => !Secici.IsEnabled; set { Secici.IsEnabled = !value; _saat.IsReadOnly = value; } }
}

/// <summary>Saat (SS:DD) alanı.</summary>
public class SaatAlani : GirdiAlani
{
    public TextBox Kutu { get; } = new() { MaxLength = 5 };

    public SaatAlani()
    {
        YerTutucu.SetMetin(Kutu, "SS:DD");
        Kutu.TextChanged += delegate { DegistiBildir(); };
        Kutu.LostKeyboardFocus += delegate
        {
            if (Ayristir.Saat(Kutu.Text) is { } saat)
                Kutu.Text = saat.ToString(@"hh\:mm", System.Globalization.CultureInfo.InvariantCulture);
        };
        GirdiAyarla(Kutu);
    }

    public override object? DegerNesnesi
    {
        // Parsable text comes back normalised to hh:mm; anything else comes back trimmed but
        // unchanged, so invalid entries still reach the caller as text.
        get => string.IsNullOrWhiteSpace(Kutu.Text)
            ? null
            : Ayristir.Saat(Kutu.Text) is { } saat
                ? saat.ToString(@"hh\:mm", System.Globalization.CultureInfo.InvariantCulture)
                : Kutu.Text.Trim();
        // Longer texts are cut to their first five characters, so "14:30:00" becomes "14:30";
        // shorter ones are shown as given.
        set => Kutu.Text = value == null
            ? string.Empty
            : Cevir.Metin(value) is { Length: >= 5 } m ? m[..5] : Cevir.Metin(value)!;
    }

    public override bool SaltOkunur { get => Kutu.IsReadOnly; set => Kutu.IsReadOnly = value; }
}

/// <summary>Çoklu seçim: kart çerçevesi içinde onay kutuları.</summary>
public class CokluSecimAlani : GirdiAlani
{
    private readonly WrapPanel _panel = new();
    /// <summary>
    /// Each pair keeps an option's stored value next to its box, in the order the options were
    /// supplied.
    /// </summary>
    private readonly List<(string Deger, CheckBox Kutu)> _kutular = [];

    public CokluSecimAlani(IEnumerable<KeyValuePair<string, string>> secenekler)
    {
        // Deconstruction takes the key as the stored value and the value as the visible label.
        foreach (var (deger, etiket) in secenekler)
        {
            var kutu = new CheckBox { Content = etiket, Margin = new Thickness(0, 2, 16, 4) };
            kutu.Checked += delegate { DegistiBildir(); };
            kutu.Unchecked += delegate { DegistiBildir(); };
            _kutular.Add((deger, kutu));
            _panel.Children.Add(kutu);
        }
        var kart = new Border { Child = _panel, Padding = new Thickness(10, 7, 10, 5) };
        kart.SetResourceReference(FrameworkElement.StyleProperty, "FlatCard");
        GirdiAyarla(_panel, kart);
    }

    /// <summary>Işaretli seçenekler (ekleme sırasıyla).</summary>
    public List<string> Secililer
        => _kutular.Where(k => k.Kutu.IsChecked == true).Select(k => k.Deger).ToList();

    /// <summary>Ekrandan okunan seçilenlerin listesi.</summary>
    public override object? DegerNesnesi
    {
        get => Secililer;
        set
        {
            // A string is not an IEnumerable<string>, so text falls through to the comma split:
            // "a, b,,c" becomes {a, b, c}.
            var secilen = value == null
                ? new HashSet<string>()
                : value is IEnumerable<string> gelenler
                    ? new HashSet<string>(gelenler)
                    : new HashSet<string>(Cevir.Metin(value).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            // Every box is reset, so options missing from the input are unchecked and values with
            // no matching option are dropped.
            foreach (var (deger, kutu) in _kutular)
                kutu.IsChecked = secilen.Contains(deger);
        }
    }
    /// <summary>
    /// Disabling the panel locks all its check boxes at once.
    /// </summary>
    public override bool SaltOkunur { get => !_panel.IsEnabled; set => _panel.IsEnabled = !value; }
}

/// <summary>Renk seçici: '#rrggbb' metni + renk önizleme kutusu; tıklayınca paletten seçim (boş bırakırsa
/// otomatik/varsayılan renk).</summary>
public class RenkAlani : GirdiAlani
{
    private static readonly string[] Palet =
    {
        "#2563eb", "#16a34a", "#d97706", "#9333ea", "#dc2626", "#0891b2",
        "#db2777", "#65a30d", "#92400e", "#1e3a8a", "#14b8a6", "#64748b",
    };
    private readonly Border _ornek;
    private readonly Popup _acilir;
    public TextBox Kutu { get; }

    public RenkAlani()
    {
        _ornek = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(6), Cursor = Cursors.Hand, BorderThickness = new Thickness(1) };
        // renk seçici panosu (metin kutusunun altında açılır)
        _acilir = new Popup { StaysOpen = false, AllowsTransparency = true, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        Kutu = new TextBox { MaxLength = 7 };
        YerTutucu.SetMetin(Kutu, "#rrggbb (boş: otomatik)");
        Kutu.Padding = new Thickness(38, 6, 9, 6);     // metin renk kutusunun üzerine binmesin
        Kutu.TextChanged += delegate { OrnegiYaz(); DegistiBildir(); };
        _ornek.SetResourceReference(Border.BorderBrushProperty, "LineStrongBrush");    // koyu temada da görünür çerçeve
        _ornek.HorizontalAlignment = HorizontalAlignment.Left;
        _ornek.Margin = new Thickness(9, 0, 0, 0);
        // A click on the swatch opens the palette below the text box unless the field is
        // read-only.
        _ornek.MouseLeftButtonUp += delegate
        {
            if (Kutu.IsReadOnly) return;
            _acilir.PlacementTarget = Kutu;
            _acilir.IsOpen = true;
        };
        // Width 180 holds six 30-pixel swatches per row (24 plus a margin of 3 on each side), so
        // the twelve colours form two rows.
        var pano = new WrapPanel { Width = 180 };
        foreach (var renk in Palet)
        {
            var nokta = new Border
            {
                Width = 24, Height = 24, CornerRadius = new CornerRadius(6), Margin = new Thickness(3),
                Background = new System.Windows.Media.SolidColorBrush(RenkAraclari.Coz(renk)), Cursor = Cursors.Hand,
                ToolTip = renk,
            };
            // Setting the text fires TextChanged, which repaints the preview and reports the
            // change, so the palette needs no separate notification.
            nokta.MouseLeftButtonUp += delegate { Kutu.Text = renk; _acilir.IsOpen = false; };
            pano.Children.Add(nokta);
        }
        var panoKab = new Border { Padding = new Thickness(6), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Child = pano, Margin = new Thickness(0, 4, 8, 8) };
        panoKab.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        panoKab.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        panoKab.SetResourceReference(UIElement.EffectProperty, "PopupShadow");
        _acilir.Child = panoKab;
        var yerlesim = new Grid();
        // The text box and the swatch share one grid cell, and the swatch sits over the box's left
        // padding.
        yerlesim.Children.Add(Kutu);
        yerlesim.Children.Add(_ornek);
        yerlesim.Children.Add(_acilir);
        GirdiAyarla(Kutu, yerlesim);
        OrnegiYaz();
    }

    private void OrnegiYaz()
    {
        var renk = Kutu.Text.Trim();
        // Only a full #rrggbb with six hex digits paints the swatch; a partial entry such as #12ab
        // keeps the neutral brush.
        if (System.Text.RegularExpressions.Regex.IsMatch(renk, "^#[0-9a-fA-F]{6}$"))
            _ornek.Background = new System.Windows.Media.SolidColorBrush(RenkAraclari.Coz(renk));
        else
            _ornek.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");      // nötr (boş/geçersiz)
    }

    public override object? DegerNesnesi
    {
        // The value is trimmed and lower-cased but not checked against the pattern, so #2563EB
        // reads as #2563eb.
        get => string.IsNullOrWhiteSpace(Kutu.Text) ? null : Kutu.Text.Trim().ToLowerInvariant();
        set => Kutu.Text = value == null ? string.Empty : Cevir.Metin(value);
    }
    public override bool SaltOkunur { get => Kutu.IsReadOnly; set => Kutu.IsReadOnly = value; }
}
