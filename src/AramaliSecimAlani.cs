/*
 * A searchable drop-down built from a text box, an arrow icon and a pop-up list placed together in
 * one grid. Typing refills the list through Suz, either by handing the text to Sorgu or by
 * matching it against Secenekler in memory, and the result is cut to EnFazlaSonuc items. The
 * chosen item is kept in _secili, apart from the text, and is dropped as soon as the text no
 * longer equals its label. Sec records a pick made by click or Enter, closes the pop-up and
 * reports the change. MetniGeriYukle writes the label back under the _yaziliyor guard so that the
 * TextChanged handler ignores that write.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace ALMERO.Arayuz;

/// <summary>Aranabilir açılır seçim — yazarak süzülür ve bir önerinin seçilip seçilmediği belli olur.</summary>
/// <remarks>
/// Seçim kutudaki metinden ayrı tutulur: metin seçimin etiketinden farklılaşınca seçim kalkar,
/// odak önericinin dışına çıkınca kutu yeniden seçimin etiketini gösterir.
/// <para>
/// Her iki yol da desteklenir: <b>yerel</b> — <see cref="Secenekler"/> verilir, süzme
/// bellekte yapılır; <b>sorgu ile</b> — <see cref="Sorgu"/> verilir, süzmeyi o yapar.
/// </para>
/// </remarks>
public class AramaliSecimAlani : GirdiAlani
{
    /// <summary>
    /// When set, Suz passes the typed text to it and shows its result without further filtering,
    /// and the SeciliDeger setter calls it with an empty string when the value is not in
    /// Secenekler.
    /// </summary>
    public Func<string, IEnumerable<SecimOgesi>>? Sorgu { get; set; }

    private readonly TextBox _kutu = new();
    public TextBox Kutu => _kutu;

    private readonly Popup _acilir = new();
    private readonly ListBox _liste = new();
    private readonly Simge _ok = new() { Ad = "asagi", Boyut = 14 };
    /// <summary>
    /// Kept as an empty list instead of null, so Where and FirstOrDefault run without null checks.
    /// </summary>
    private IReadOnlyList<SecimOgesi> _secenekler = Array.Empty<SecimOgesi>();
    private SecimOgesi? _secili;
    /// <summary>
    /// True only while MetniGeriYukle assigns the text, so the TextChanged handler does not clear
    /// the selection or reopen the pop-up for that write.
    /// </summary>
    private bool _yaziliyor;

    /// <summary>
    /// Applied with Take after filtering, so a large Sorgu result is cut to this many list items.
    /// </summary>
    public int EnFazlaSonuc { get; set; } = 200;

    public AramaliSecimAlani(IEnumerable<SecimOgesi>? secenekler = null)
    {
        // The right padding of 30 leaves room for the arrow icon laid over the right edge (margin
        // 10, size 14).
        _kutu.Padding = new Thickness(9, 6, 30, 6);
        _kutu.TextChanged += (_, _) =>
        {
            if (_yaziliyor) return;
            // Example: with "Ankara" selected, typing "Ank" clears the selection and reports the
            // change. Typing the full label again does not bring the selection back, because
            // _secili is already null.
            if (_secili != null && _kutu.Text != _secili.Etiket) { _secili = null; DegistiBildir(); }
            Suz(_kutu.Text);
            // The pop-up opens only while keyboard focus is inside the box, so a text change made
            // without focus only refills the list.
            _acilir.IsOpen = _kutu.IsKeyboardFocusWithin;
        };
        _kutu.PreviewKeyDown += KutuTusu;
        // Metin kutuları odaklanınca tümü seçili hâlde açılır: doğrudan aranacak metni yazmak mümkün olsun.
        _kutu.GotKeyboardFocus += (_, _) => _kutu.SelectAll();
        // Tıklayınca öneri listesi açılır; seçim varsa tüm seçenekler, yoksa yazılana göre süzülenler gösterilir.
        _kutu.PreviewMouseLeftButtonUp += (_, _) =>
        {
            if (_acilir.IsOpen || _kutu.IsReadOnly || !_kutu.IsEnabled) return;
            // With a selection, the box shows its label, so filtering by that label would leave
            // only that one item. An empty string shows every match instead.
            Suz(_secili == null ? _kutu.Text : string.Empty);
            _acilir.IsOpen = true;
        };
        // Odak listeye geçtiyse kapatılmaz; yalnız önericinin dışına çıkınca kapanır.
        _kutu.LostKeyboardFocus += (_, e) =>
        {
            if (e.NewFocus is DependencyObject d && (_liste.IsAncestorOf(d) || d == _liste)) return;
            _acilir.IsOpen = false;
            // Any typed text that was never picked is thrown away. With no selection, the box
            // becomes empty.
            MetniGeriYukle();
        };

        _ok.SetResourceReference(Simge.RenkProperty, "MutedBrush");
        _ok.HorizontalAlignment = HorizontalAlignment.Right;
        _ok.VerticalAlignment = VerticalAlignment.Center;
        _ok.Margin = new Thickness(0, 0, 10, 0);

        _liste.BorderThickness = new Thickness(0);
        _liste.Background = Brushes.Transparent;
        _liste.MaxHeight = 300;
        _liste.DisplayMemberPath = nameof(SecimOgesi.Etiket);
        // Keeping the list unfocusable leaves keyboard focus in the text box, so arrow keys and
        // Enter keep going through KutuTusu.
        _liste.Focusable = false;
        _liste.PreviewMouseLeftButtonUp += (_, e) =>
        {
            // Walks up from the clicked element to its ListBoxItem. A click on padding or the
            // scrollbar finds no item and is ignored.
            if (VeriTablosu.Ata<ListBoxItem>(e.OriginalSource as DependencyObject)?.Content is SecimOgesi oge) Sec(oge);
        };

        var ic = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(4), Child = _liste, Margin = new Thickness(8, 0, 8, 10) };
        ic.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        ic.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        ic.SetResourceReference(UIElement.EffectProperty, "PopupShadow");
        // Binding MinWidth to the box's ActualWidth keeps the pop-up at least as wide as the
        // input. The -8 horizontal offset cancels the 8-unit side margin.
        ic.SetBinding(MinWidthProperty, new Binding(nameof(ActualWidth)) { Source = _kutu });
        _acilir.Child = ic;
        _acilir.PlacementTarget = _kutu;
        _acilir.Placement = PlacementMode.Bottom;
        _acilir.VerticalOffset = 4;
        _acilir.HorizontalOffset = -8;
        _acilir.AllowsTransparency = true;
        _acilir.StaysOpen = false;

        var kok = new Grid();
        kok.Children.Add(_kutu);
        kok.Children.Add(_ok);
        kok.Children.Add(_acilir);
        GirdiAyarla(_kutu, kok);

        // Assigning through the property runs Suz once, so the list is filled before the first
        // click.
        Secenekler = secenekler?.ToList() ?? [];
    }

    public IReadOnlyList<SecimOgesi> Secenekler
    {
        get => _secenekler;
        set
        {
            _secenekler = value ?? [];
            // Refilling with empty text shows every option, not just those matching the current
            // text.
            Suz(string.Empty);
        }
    }

    public SecimOgesi? SeciliOge => _secili;

    public string? SeciliDeger
    {
        get => _secili?.Deger;
        // Lookup order is Secenekler first, then Sorgu called with an empty string. If neither
        // holds the value, the selection becomes null and the box is emptied.
        set { _secili = value == null ? null : _secenekler.FirstOrDefault(s => s.Deger == value) ?? Sorgu?.Invoke(string.Empty).FirstOrDefault(s => s.Deger == value); MetniGeriYukle(); }
    }

    /// <summary>Seçimi doğrudan verilen öğeyle kurar (kimlikten çözülen etiket gibi).</summary>
    public void SeciliAyarla(SecimOgesi? oge) { _secili = oge; MetniGeriYukle(); }

    /// <summary>Kutu boşken görünen ipucu — örn. <i>Ad veya kod ile arayın…</i></summary>
    public string? YerTutucuMetni
    {
        get => YerTutucu.GetMetin(_kutu);
        set => YerTutucu.SetMetin(_kutu, value ?? string.Empty);
    }

    public override object? DegerNesnesi
    {
        get => SeciliDeger;
        // The value goes through ToString, so a numeric 5 matches an item whose Deger is "5".
        set => SeciliDeger = value?.ToString();
    }

    public override bool SaltOkunur
    {
        get => _kutu.IsReadOnly;
        // Read-only mode also removes the box from tab order and hides the arrow, and the click
        // handler then refuses to open the list.
        set { _kutu.IsReadOnly = value; _kutu.IsTabStop = !value; _ok.Visibility = value ? Visibility.Collapsed : Visibility.Visible; }
    }

    private void Suz(string metin)
    {
        var sonuc = Sorgu != null
            ? Sorgu(metin)
            : _secenekler.Where(s => Bicim.Icerir(s.Etiket, metin));
        _liste.ItemsSource = sonuc.Take(EnFazlaSonuc).ToList();
        // Preselecting the first item lets Enter take the top match without any arrow key.
        if (_liste.Items.Count > 0) _liste.SelectedIndex = 0;
    }

    private void Sec(SecimOgesi oge)
    {
        _secili = oge;
        MetniGeriYukle();
        _acilir.IsOpen = false;
        DegistiBildir();
        _kutu.Focus();
        // Selecting all the text makes the next keystroke replace the label and start a new
        // search.
        _kutu.SelectAll();
    }

    private void MetniGeriYukle()
    {
        _yaziliyor = true;
        _kutu.Text = _secili?.Etiket ?? string.Empty;
        _yaziliyor = false;
    }

    private void KutuTusu(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                // When the pop-up is closed, Enter and Escape are left unhandled and pass on to
                // other handlers.
                if (!_acilir.IsOpen) break;
                if (_liste.SelectedItem is SecimOgesi oge) Sec(oge);
                // Marked handled even when the list is empty, so Enter then does nothing.
                e.Handled = true;
                break;

            case Key.Escape:
                if (!_acilir.IsOpen) break;
                _acilir.IsOpen = false;
                MetniGeriYukle();
                e.Handled = true;
                break;

            case Key.Down:
                // On a closed pop-up, Down opens it the same way a click does. When it is open,
                // Down moves down one item and stops at the last.
                if (!_acilir.IsOpen) { Suz(_secili == null ? _kutu.Text : string.Empty); _acilir.IsOpen = true; }
                else if (_liste.SelectedIndex < _liste.Items.Count - 1) _liste.SelectedIndex++;
                _liste.ScrollIntoView(_liste.SelectedItem);
                e.Handled = true;
                break;

            case Key.Up:
                // Up never opens the pop-up and stops at the first item.
                if (_acilir.IsOpen && _liste.SelectedIndex > 0) _liste.SelectedIndex--;
                _liste.ScrollIntoView(_liste.SelectedItem);
                e.Handled = true;
                break;
        }
    }
}
