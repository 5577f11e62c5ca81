/*
 * WPF input fields built on GirdiAlani: plain text, password, number (with a money variant), date,
 * and a single-choice list. Each constructor creates its control, routes the control's change
 * event to DegistiBildir, and hands the control to GirdiAyarla. Each class overrides DegerNesnesi
 * so callers can read and write the value as an untyped object. SayiAlani parses text with
 * Ayristir.Ondalik and rewrites it through Metin when focus is lost or a format setting changes,
 * raising _bicimleniyor so its own rewrites send no change notice. SecimAlani rebuilds its item
 * list, with an optional empty entry, and restores the earlier selection by value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Shapes;

namespace ALMERO.Arayuz;

/// <summary>
/// Yazı girdi kutusu — tek satır veya çok satırlı.
/// </summary>
public class MetinAlani : GirdiAlani
{
    public TextBox Kutu { get; }

    /// <summary>
    /// When cokSatirli is true, the box accepts Enter, wraps, and grows between 78 and 220 units
    /// tall before it scrolls.
    /// </summary>
    public MetinAlani(bool cokSatirli = false)
    {
        Kutu = new TextBox();
        if (cokSatirli)
        {
            Kutu.AcceptsReturn = true;
            Kutu.TextWrapping = TextWrapping.Wrap;
            Kutu.MinHeight = 78;
            Kutu.MaxHeight = 220;
            Kutu.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
        // Every text change raises DegistiBildir, including text set through Deger or
        // DegerNesnesi.
        Kutu.TextChanged += (_, _) => DegistiBildir();
        GirdiAyarla(Kutu);
    }

    /// <summary>Elle yazılan metin (null olmaz; boşluklar kırpılmaz).</summary>
    public string Deger { get => Kutu.Text; set => Kutu.Text = value ?? ""; }

    /// <summary>Kutu boşken görünen soluk açıklama metni.</summary>
    public string? YerTutucuMetni { get => YerTutucu.GetMetin(Kutu); set => YerTutucu.SetMetin(Kutu, value ?? ""); }

    /// <summary>Azami karakter sayısı (0 = sınırsız).</summary>
    public int EnFazla { get => Kutu.MaxLength; set => Kutu.MaxLength = value; }

    public override object? DegerNesnesi
    {
        // Text that is only whitespace reads as null. Any other text is trimmed, so "  abc " gives
        // "abc", unlike Deger, which returns the raw text.
        get => string.IsNullOrWhiteSpace(Kutu.Text) ? null : Kutu.Text.Trim();
        // Any object is stored through ToString, and null clears the box.
        set => Kutu.Text = value?.ToString() ?? "";
    }

    /// <summary>Salt listeleme alanlarında — metin seçilip kopyalanabilir, ama değiştirilemez.</summary>
    public override bool SaltOkunur { get => Kutu.IsReadOnly; set => Kutu.IsReadOnly = value; }
}

/// <summary>
/// Şifre girdi kutusu.
/// </summary>
public class SifreAlani : GirdiAlani
{
    public PasswordBox Kutu { get; }

    public SifreAlani()
    {
        Kutu = new PasswordBox();
        Kutu.PasswordChanged += (_, _) => DegistiBildir();
        GirdiAyarla(Kutu);
    }

    public string Deger { get => Kutu.Password; set => Kutu.Password = value ?? ""; }

    public override object? DegerNesnesi
    {
        // Unlike MetinAlani, the password comes back untouched: an empty string stays empty and
        // spaces are kept.
        get => Kutu.Password;
        set => Kutu.Password = value?.ToString() ?? "";
    }
}

/// <summary>
/// Sayı girdi kutusu — ondalıklı; isteğe bağlı birim eki ("₺", "kg", "%").
/// </summary>
public class SayiAlani : GirdiAlani
{
    public TextBox Kutu { get; }
    private readonly TextBlock _birim = new();
    /// <summary>
    /// Set only while this class rewrites Kutu.Text itself, so the TextChanged handler skips
    /// DegistiBildir when only the look of the value changes.
    /// </summary>
    private bool _bicimleniyor;

    public SayiAlani(string? birim = null, int basamak = 0)
    {
        // Kutu does not exist yet here, so a nonzero basamak reaches YenidenBicimle while Kutu is
        // null, and its null check returns early.
        Basamak = basamak;
        Kutu = new TextBox { TextAlignment = TextAlignment.Right };
        Kutu.TextChanged += (_, _) => { if (!_bicimleniyor) DegistiBildir(); };
        Kutu.LostKeyboardFocus += (_, _) => Bicimle();
        // Typed characters other than digits, comma, period, minus and space are rejected. Whether
        // the whole text is a number is still decided by Ayristir.Ondalik.
        Kutu.PreviewTextInput += (_, e) =>
            e.Handled = e.Text.Any(c => !(char.IsDigit(c) || c is ',' or '.' or '-' or ' '));

        _birim.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        _birim.Margin = new Thickness(0, 0, 11, 0);
        _birim.HorizontalAlignment = HorizontalAlignment.Right;
        _birim.VerticalAlignment = VerticalAlignment.Center;
        // The unit label ignores hit testing, so clicks on it reach the TextBox underneath.
        _birim.IsHitTestVisible = false;

        var sar = new Grid();
        sar.Children.Add(Kutu);
        sar.Children.Add(_birim);
        GirdiAyarla(Kutu, sar);
        // Birim is set last because its setter changes Kutu.Padding and needs Kutu to exist.
        Birim = birim;
    }

    public string? Birim
    {
        get => _birim.Text;
        set
        {
            _birim.Text = value ?? "";
            _birim.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
            // Right padding leaves room for the unit: 16 plus 7.5 per character, so "kg" gives 31
            // and "₺" gives 23.5.
            Kutu.Padding = string.IsNullOrEmpty(value)
                ? new Thickness(9, 6, 9, 6)
                : new Thickness(9, 6, 16 + value.Length * 7.5, 6);
        }
    }

    /// <summary>Azami ondalık basamak. Para alanları bunu 2 alır.</summary>
    public int Basamak
    {
        get => _basamak;
        // The assignment inside the comparison stores the new value but compares the old one, so
        // reformatting happens only on a real change.
        set { if (_basamak != (_basamak = value)) YenidenBicimle(); }
    }
    private int _basamak;

    /// <summary>Sabit basamak: Basamak 2 ise "1.000,00".</summary>
    public bool SabitBasamak
    {
        get => _sabitBasamak;
        set { if (_sabitBasamak != (_sabitBasamak = value)) YenidenBicimle(); }
    }
    private bool _sabitBasamak = true;

    /// <summary>Binlik ayırıcı gruplama (1.000.000,00); kapalıyken "1000000".</summary>
    public bool BinlikAyrac
    {
        get => _binlikAyrac;
        set { if (_binlikAyrac != (_binlikAyrac = value)) YenidenBicimle(); }
    }
    private bool _binlikAyrac = true;

    /// <summary>Girilen değer biçim ayarları değişince tekrar biçimlenir.</summary>
    private void YenidenBicimle()
    {
        // Empty text stays empty, and text that fails to parse is left exactly as typed.
        if (Kutu is null || string.IsNullOrWhiteSpace(Kutu.Text)) return;
        var d = Ayristir.Ondalik(Kutu.Text);
        if (d is null) return;
        var metin = Metin(d);
        // Writing only when the text differs avoids a needless TextChanged event.
        if (metin == Kutu.Text) return;
        _bicimleniyor = true;
        Kutu.Text = metin;
        _bicimleniyor = false;
    }

    /// <summary>Kutu boş ya da okunabilir bir sayı.</summary>
    public bool GecerliMi => string.IsNullOrWhiteSpace(Kutu.Text) || Ayristir.Ondalik(Kutu.Text) is not null;

    /// <summary>En az (belirtilirse). Boşsa kenar denetimi yapılmaz.</summary>
    public decimal? EnAz { get; set; }
    /// <summary>En çok (belirtilirse). Boşsa kenar denetimi yapılmaz.</summary>
    public decimal? EnCok { get; set; }

    /// <summary>Geçerli mi, aralık/biçim içinde mi.</summary>
    public bool Denetle()
    {
        // Format is checked before range. An empty box passes, because Deger is then null and both
        // bound checks are skipped.
        if (!GecerliMi) { HataGoster("Geçerli bir sayı yazın."); return false; }
        var d = Deger;
        if (d is not null && EnAz is decimal a && d < a) { HataGoster($"En az {Bicim.SayiEsnek(EnAz)} olmalıdır."); return false; }
        if (d is not null && EnCok is decimal c && d > c) { HataGoster($"En fazla {Bicim.SayiEsnek(EnCok)} olabilir."); return false; }
        return true;
    }

    public decimal? Deger
    {
        // The value is parsed from the current text on each read, so before focus is lost it is
        // not yet rounded to Basamak.
        get => Ayristir.Ondalik(Kutu.Text);
        // Writes the formatted text without sending a change notice; null clears the box.
        set { _bicimleniyor = true; Kutu.Text = Metin(value); _bicimleniyor = false; }
    }

    /// <summary>
    /// With grouping and Basamak of zero or less, formatting is left to Ayristir.SayiMetni.
    /// Otherwise the value is rounded half away from zero and formatted with Bicim.Kultur. For
    /// example, Basamak 2 turns 1234.565 into 1234.57 with pattern "#,##0.00"; with SabitBasamak
    /// off the pattern is "#,##0.##", which drops trailing zeros.
    /// </summary>
    private string Metin(decimal? d)
    {
        if (d is null) return "";
        if (BinlikAyrac)
        {
            if (Basamak <= 0) return Ayristir.SayiMetni(d, 0);
            var yuvarlanmis = Math.Round(d.Value, Basamak, MidpointRounding.AwayFromZero);
            var son = SabitBasamak ? '0' : '#';
            return yuvarlanmis.ToString("#,##0." + new string(son, Basamak), Bicim.Kultur);
        }
        // Math.Max keeps the digit count at zero or more, because Math.Round on decimal rejects
        // negative counts. For example, Basamak 2 with 2.345 gives 2.35 in pattern "0.00".
        var duz = Math.Round(d.Value, Math.Max(0, Basamak), MidpointRounding.AwayFromZero);
        return duz.ToString(Basamak > 0 ? "0." + new string(SabitBasamak ? '0' : '#', Basamak) : "0", Bicim.Kultur);
    }

    /// <summary>Odak yitince girilen değeri temiz biçime getirir.</summary>
    protected virtual void Bicimle()
    {
        // Runs on LostKeyboardFocus. Empty or unparseable text is left alone, and subclasses may
        // override this method.
        var d = Ayristir.Ondalik(Kutu.Text);
        if (d is null) return;
        var metin = Metin(d);
        if (metin == Kutu.Text) return;
        _bicimleniyor = true;
        Kutu.Text = metin;
        _bicimleniyor = false;
    }

    public override object? DegerNesnesi
    {
        get => Deger;
        // int and long widen to decimal. A double is cast, which throws for NaN or values out of
        // decimal range. Other types are parsed from their ToString text.
        set => Deger = value switch
        {
            decimal d => d,
            double d => (decimal)d,
            long l => l,
            int i => i,
            string s => Ayristir.Ondalik(s),
            null => null,
            _ => Ayristir.Ondalik(value.ToString()),
        };
    }

    public override bool SaltOkunur { get => Kutu.IsReadOnly; set => Kutu.IsReadOnly = value; }
}

/// <summary>
/// Para (tutar) girdi kutusu — tam 2 basamak ("1000,00" → "1.000,00"), sağa dayalı.
/// </summary>
public class ParaAlani : SayiAlani
{
    /// <summary>
    /// Passes the unit and two decimals. SabitBasamak and BinlikAyrac default to true, so amounts
    /// show grouping and exactly two decimals.
    /// </summary>
    public ParaAlani(string paraBirimi = "₺") : base(paraBirimi, 2) { }
}

/// <summary>
/// Tarih girdi kutusu — WPF'in takvim seçicisi, kısa tarih biçimiyle.
/// </summary>
public class TarihAlani : GirdiAlani
{
    public DatePicker Secici { get; }

    public TarihAlani()
    {
        Secici = new DatePicker { SelectedDateFormat = DatePickerFormat.Short };
        Secici.SelectedDateChanged += (_, _) => DegistiBildir();
        // Kullanıcı "17/09/21" gibi kısa yazılanları geçerliyse kabul et.
        Secici.DateValidationError += (_, e) =>
        {
            // When DatePicker cannot parse typed text, Ayristir.Tarih tries it. On success, the
            // date is selected and the exception is suppressed; otherwise DatePicker's own error
            // handling stays in effect.
            var d = Ayristir.Tarih(e.Text);
            if (d is not null) { Secici.SelectedDate = d; e.ThrowException = false; }
        };
        GirdiAyarla(Secici);
    }

    public DateTime? Deger { get => Secici.SelectedDate; set => Secici.SelectedDate = value; }

    public override object? DegerNesnesi
    {
        get => Secici.SelectedDate;
        // Any type other than DateTime or string, including null, clears the selection.
        set => Secici.SelectedDate = value switch
        {
            DateTime d => d,
            string s => Ayristir.Tarih(s),
            _ => null,
        };
    }
}

/// <summary>
/// Seçim kutusu — listeden tek seçim. <c>Renk</c> dolu gelen seçenekte küçük
/// bir renk noktası da çizilir.
/// </summary>
public class SecimAlani : GirdiAlani
{
    public ComboBox Kutu { get; }

    /// <summary>Seçenekler değiştirilince son seçim korunur: <see cref="Secenekler"/>.</summary>
    public SecimAlani(IEnumerable<SecimOgesi>? secenekler = null, string? bosEtiket = "Seçiniz…")
    {
        Kutu = new ComboBox { DisplayMemberPath = "Etiket" };
        // Type-ahead search matches items by Etiket, the same property the list displays.
        System.Windows.Controls.TextSearch.SetTextPath(Kutu, "Etiket");
        Kutu.SelectionChanged += (_, _) => DegistiBildir();
        GirdiAyarla(Kutu);
        _bosEtiket = bosEtiket;
        // Called after _bosEtiket is set, so the empty entry is included. No item is selected yet,
        // so the empty entry becomes selected if there is one.
        Secenekler = secenekler?.ToList() ?? [];
    }

    private string? _bosEtiket;
    private List<SecimOgesi> _secenekler = [];

    public IReadOnlyList<SecimOgesi> Secenekler
    {
        get => _secenekler;
        set
        {
            // Read before ItemsSource is replaced, because replacing it changes the selection.
            var simdiki = SeciliDeger;
            _secenekler = value.ToList();
            var goster = new List<SecimOgesi>();
            // The empty entry, with a null Deger, goes into the displayed list only, not into
            // Secenekler.
            if (_bosEtiket is not null) goster.Add(new SecimOgesi(null, _bosEtiket));
            goster.AddRange(_secenekler);
            Kutu.ItemsSource = goster;
            // Renkli seçenek varsa her satıra küçük noktayla gösterilir.
            if (_secenekler.Any(s => s.Renk is not null))
            {
                // WPF does not allow DisplayMemberPath and ItemTemplate at the same time, so each
                // is cleared before the other is set.
                Kutu.DisplayMemberPath = null;
                Kutu.ItemTemplate = RenkliSablon();
            }
            else
            {
                Kutu.ItemTemplate = null;
                Kutu.DisplayMemberPath = "Etiket";
            }
            // If the earlier value is missing from the new list, nothing is selected. A null
            // earlier value selects the empty entry.
            SeciliDeger = simdiki;
        }
    }

    public string? SeciliDeger
    {
        get => (Kutu.SelectedItem as SecimOgesi)?.Deger;
        set
        {
            // Searches the displayed list, including the empty entry, with an ordinal,
            // case-sensitive match on Deger.
            var secenekler = Kutu.ItemsSource as IEnumerable<SecimOgesi> ?? Array.Empty<SecimOgesi>();
            var bulunan = secenekler.FirstOrDefault(s => string.Equals(s.Deger, value, StringComparison.Ordinal))
                ?? (value is null ? secenekler.FirstOrDefault(s => s.Deger is null) : null);
            Kutu.SelectedItem = bulunan;
        }
    }

    public SecimOgesi? SeciliOge => Kutu.SelectedItem as SecimOgesi;

    /// <summary>Liste açılmadan önce görünen varsayılan metin.</summary>
    public string? YerTutucuMetni { get => YerTutucu.GetMetin(Kutu); set => YerTutucu.SetMetin(Kutu, value ?? ""); }

    public override object? DegerNesnesi
    {
        get => SeciliDeger;
        // The value is matched through ToString, and null selects the empty entry if there is one.
        set => SeciliDeger = value?.ToString();
    }

    /// <summary>Renk noktası ve etiketten oluşan satır şablonu.</summary>
    internal static DataTemplate RenkliSablon()
    {
        // Builds the row in code as a horizontal StackPanel holding an 8×8 ellipse followed by the
        // label text.
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

        var nokta = new FrameworkElementFactory(typeof(Ellipse));
        nokta.SetValue(FrameworkElement.WidthProperty, 8.0);
        nokta.SetValue(FrameworkElement.HeightProperty, 8.0);
        nokta.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
        nokta.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // The dot's fill and its visibility are both bound to Renk, each through its own
        // converter.
        nokta.SetBinding(Shape.FillProperty, new Binding("Renk") { Converter = new AdliRenkDonusturucu() });
        nokta.SetBinding(UIElement.VisibilityProperty, new Binding("Renk") { Converter = new BosDegilGorunurlukDonusturucu() });

        var etiket = new FrameworkElementFactory(typeof(TextBlock));
        etiket.SetBinding(TextBlock.TextProperty, new Binding("Etiket"));

        panel.AppendChild(nokta);
        panel.AppendChild(etiket);

        var sablon = new DataTemplate { VisualTree = panel };
        // Sealing freezes the template before it is returned; each call builds a new template.
        sablon.Seal();
        return sablon;
    }
}
