/*
 * Builds a card-style filter row with a search box and any number of keyed filter controls: lists,
 * date ranges and free-text boxes. Each Ekle method registers its control in a case-insensitive
 * dictionary, appends it to _ogeler and calls Yeniden to rebuild the grid columns in the order the
 * controls were added. Combo and date changes call Bildir at once, while typing in any text box
 * goes through GecikmeliBildir and a 250 ms timer. Both paths end in the Degisti event. Temizle
 * resets every control with _bastir set, so Degisti fires only once. Callers read values back by
 * key and report visible and total counts through Sayac.
 */
namespace ALMERO.Arayuz;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

/// <summary>Veri ekranlarına eklenen ortak süzme satırı; arama kutusu ve seçimlere bağlı sayaç üretir.</summary>
public class FiltreCubugu : Border
{
    /// <summary>
    /// Link shown only while FiltreVarMi is true; Bildir updates its visibility.
    /// </summary>
    private readonly Button _temizle;
    /// <summary>
    /// Restarted on every keystroke, so Bildir runs once, 250 ms after the last change.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _gecikme;
    /// <summary>
    /// True only inside Temizle, so the change handlers fired by each reset do not each raise
    /// Degisti.
    /// </summary>
    private bool _bastir;
    private readonly Grid _izgara = new Grid();
    /// <summary>
    /// Registering the same key again points it at the new control, but the earlier control stays
    /// in _ogeler and on screen.
    /// </summary>
    private readonly Dictionary<string, ComboBox> _secimler = new Dictionary<string, ComboBox>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (DatePicker Bas, DatePicker Bit)> _tarihler = new Dictionary<string, (DatePicker Bas, DatePicker Bit)>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, TextBox> _metinler = new Dictionary<string, TextBox>(StringComparer.OrdinalIgnoreCase);
    private readonly TextBlock _sayac = new TextBlock();
    /// <summary>
    /// Layout entries in the order they were added; Yeniden turns them into columns in this order.
    /// </summary>
    private readonly List<(UIElement Oge, GridLength Genislik, double EnAz)> _ogeler = new List<(UIElement Oge, GridLength Genislik, double EnAz)>();

    public FiltreCubugu(string aramaIpucu = "Ara…")
    {
        SetResourceReference(StyleProperty, "Card");
        Padding = new Thickness(12);
        Margin = new Thickness(0, 0, 0, 14);

        AramaKutusu = new TextBox { MinHeight = 36 };
        AramaKutusu.SetResourceReference(StyleProperty, "AramaKutusu");
        YerTutucu.SetMetin(AramaKutusu, aramaIpucu);
        AramaKutusu.TextChanged += (_, _) => GecikmeliBildir();

        _gecikme = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        // Stopping inside Tick makes the timer one-shot until the next keystroke restarts it.
        _gecikme.Tick += (_, _) => { _gecikme.Stop(); Bildir(); };

        _temizle = Ui.Baglanti("Temizle", Temizle);
        _temizle.Margin = new Thickness(4, 0, 0, 0);
        _temizle.VerticalAlignment = VerticalAlignment.Center;
        _temizle.Visibility = Visibility.Collapsed;
        _sayac.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        _sayac.Margin = new Thickness(12, 0, 4, 0);
        _sayac.VerticalAlignment = VerticalAlignment.Center;

        Child = _izgara;
        // The search box takes 2.2 star shares; with one default-width list beside it, it gets 2.2
        // of 3.2 of the star space.
        Yerlestir(AramaKutusu, new GridLength(2.2, GridUnitType.Star), 0);
        // Run here too, so the clear link and counter columns exist even when no filters are
        // added.
        Yeniden();
    }

    /// <summary>Arama metni kutusu (ör. enter'a bağlanmak için).</summary>
    public TextBox AramaKutusu { get; }

    public string AramaMetni
    {
        // Trimmed, so a box holding only spaces counts as empty in FiltreVarMi.
        get => AramaKutusu.Text.Trim();
        set => AramaKutusu.Text = value ?? string.Empty;
    }

    /// <summary>Her değişimde tetiklenen bildirim; birkaç seçim birden değiştirilirken (Temizle) tek seferlik çalışır.</summary>
    public event EventHandler Degisti;

    private void Yerlestir(UIElement oge, GridLength genislik, double enAz)
        => _ogeler.Add((oge, genislik, enAz));

    /// <summary>
    /// Rebuilds every column from scratch after each addition. Each filter control gets a 10-pixel
    /// right margin except the last, and the clear link and counter always take the two Auto
    /// columns at the end.
    /// </summary>
    private void Yeniden()
    {
        _izgara.Children.Clear();
        _izgara.ColumnDefinitions.Clear();
        var sira = 0;
        foreach (var (oge, genislik, enAz) in _ogeler)
        {
            _izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = genislik, MinWidth = enAz });
            if (oge is FrameworkElement el) el.Margin = new Thickness(0, 0, sira == _ogeler.Count - 1 ? 0 : 10, 0);
            Grid.SetColumn(oge, sira++);
            _izgara.Children.Add(oge);
        }
        _izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_temizle, sira++);
        _izgara.Children.Add(_temizle);
        _izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_sayac, sira);
        _izgara.Children.Add(_sayac);
    }

    /// <summary>Liste tabanlı süzme; ilk öğe "tümü" seçeneğidir.</summary>
    public ComboBox SecimEkle(string anahtar, string tumuEtiketi, IEnumerable<SecimOgesi> secenekler, double genislik = 0)
    {
        var k = new ComboBox { MinHeight = 36, ToolTip = tumuEtiketi };
        // The "all" entry is always index 0; FiltreVarMi treats any index above 0 as an active
        // filter.
        var liste = new List<SecimOgesi> { new(null, tumuEtiketi) };
        liste.AddRange(secenekler);
        k.ItemsSource = liste;
        // A colored item template is used if any option has a Renk; otherwise only Etiket is
        // shown.
        if (liste.Any(s => s.Renk != null)) k.ItemTemplate = SecimAlani.RenkliSablon();
        else k.DisplayMemberPath = "Etiket";
        // Set before the handler is attached, so the initial selection does not raise Degisti.
        k.SelectedIndex = 0;
        k.SelectionChanged += (_, _) => Bildir();
        _secimler[anahtar] = k;
        // A positive width is fixed pixels; 0 or less gives one star share. Either way the column
        // is at least 120 wide.
        Yerlestir(k, genislik > 0 ? new GridLength(genislik) : new GridLength(1, GridUnitType.Star), 120);
        Yeniden();
        return k;
    }

    /// <summary>Tarih aralığı (DatePicker çifti).</summary>
    public (DatePicker Bas, DatePicker Bit) TarihAraligiEkle(string anahtar, string basIpucu = "Başlangıç", string bitIpucu = "Bitiş")
    {
        var bas = new DatePicker { MinHeight = 36, Width = 136, Margin = new Thickness(0) };
        var bit = new DatePicker { MinHeight = 36, Width = 136, Margin = new Thickness(0) };
        YerTutucu.SetMetin(bas, basIpucu);
        YerTutucu.SetMetin(bit, bitIpucu);
        // Date changes notify immediately, with no debounce.
        bas.SelectedDateChanged += (_, _) => Bildir();
        bit.SelectedDateChanged += (_, _) => Bildir();
        var tire = new TextBlock { Text = "–", Margin = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        tire.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        sp.Children.Add(bas);
        sp.Children.Add(tire);
        sp.Children.Add(bit);
        _tarihler[anahtar] = (bas, bit);
        Yerlestir(sp, GridLength.Auto, 0);
        Yeniden();
        return (bas, bit);
    }

    /// <summary>Serbest metin süzgeci (ör. hesap no, firma adı); yazım gecikmeli bildirilir.</summary>
    public TextBox MetinEkle(string anahtar, string ipucu, double genislik = 120)
    {
        var k = new TextBox { MinHeight = 36 };
        YerTutucu.SetMetin(k, ipucu);
        k.TextChanged += (_, _) => GecikmeliBildir();
        _metinler[anahtar] = k;
        // The fixed width defaults to 120, with an 80-pixel column minimum.
        Yerlestir(k, new GridLength(genislik), 80);
        Yeniden();
        return k;
    }

    /// <summary>Listede verilen değeri seçer ya da metin süzgecine yazar; bulunamazsa false döner.</summary>
    public bool SecimAyarla(string anahtar, string deger)
    {
        // List keys are checked before text keys, so if a key is in both, the list wins.
        if (_secimler.TryGetValue(anahtar, out var k))
        {
            if (k.ItemsSource is not IEnumerable<SecimOgesi> liste) return false;
            var oge = liste.FirstOrDefault(s => s.Deger == deger);
            if (oge == null) return false;
            // Selecting raises SelectionChanged, so Degisti fires immediately. The text branch
            // below goes through the 250 ms delay instead.
            k.SelectedItem = oge;
            return true;
        }
        if (_metinler.TryGetValue(anahtar, out var t))
        {
            // The text branch accepts any value and always reports success; null becomes an empty
            // box.
            t.Text = deger ?? string.Empty;
            return true;
        }
        return false;
    }

    /// <summary>Seçili değer; seçilmemişse null.</summary>
    public string Secim(string anahtar)
        => _secimler.TryGetValue(anahtar, out var k) && k.SelectedItem is SecimOgesi o ? o.Deger : null;

    /// <summary>
    /// An unknown key gives (null, null); either end can also be null on its own.
    /// </summary>
    public (DateTime? Bas, DateTime? Bit) TarihAraligi(string anahtar)
        => _tarihler.TryGetValue(anahtar, out var p) ? (p.Bas.SelectedDate, p.Bit.SelectedDate) : (null, null);

    /// <summary>
    /// Blank or whitespace text, or an unknown key, gives null; otherwise the text is trimmed.
    /// </summary>
    public string Metin(string anahtar)
        => _metinler.TryGetValue(anahtar, out var k) && !string.IsNullOrWhiteSpace(k.Text) ? k.Text.Trim() : null;

    public bool FiltreVarMi
        => AramaMetni.Length > 0
            || _secimler.Values.Any(k => k.SelectedIndex > 0)
            || _tarihler.Values.Any(p => p.Bas.SelectedDate != null || p.Bit.SelectedDate != null)
            || _metinler.Values.Any(k => !string.IsNullOrWhiteSpace(k.Text));

    /// <summary>
    /// With 1234 of 1234 rows and no filter, it shows the total followed by " kayıt". With 12 of
    /// 1234, or any active filter, it shows "12 / 1234". Digit grouping follows Bicim.Kultur.
    /// </summary>
    public void Sayac(int gorunen, int toplam)
        => _sayac.Text = gorunen == toplam && !FiltreVarMi
            ? toplam.ToString("#,##0", Bicim.Kultur) + " kayıt"
            : gorunen.ToString("#,##0", Bicim.Kultur) + " / " + toplam.ToString("#,##0", Bicim.Kultur);

    public void Temizle()
    {
        // Clearing the boxes raises TextChanged; GecikmeliBildir sees _bastir and skips the timer.
        _bastir = true;
        AramaKutusu.Clear();
        foreach (var k in _secimler.Values) k.SelectedIndex = 0;
        foreach (var p in _tarihler.Values) { p.Bas.SelectedDate = null; p.Bit.SelectedDate = null; }
        foreach (var k in _metinler.Values) k.Clear();
        _bastir = false;
        // Drops a delay still pending from earlier typing, so it cannot raise a second Degisti
        // after this one.
        _gecikme.Stop();
        Bildir();
    }

    private void GecikmeliBildir()
    {
        if (_bastir) return;
        _gecikme.Stop();
        _gecikme.Start();
    }

    private void Bildir()
    {
        if (_bastir) return;
        // The link's visibility changes only here, so after typing it appears with the 250 ms
        // delay.
        _temizle.Visibility = FiltreVarMi ? Visibility.Visible : Visibility.Collapsed;
        Degisti?.Invoke(this, EventArgs.Empty);
    }
}
