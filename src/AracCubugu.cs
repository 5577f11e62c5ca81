/*
 * Builds the toolbar that sits above a list as a two-column Grid. The left column is a wrapping
 * panel that collects action buttons, menu buttons and separators. The right column is a
 * horizontal stack for right-aligned extras such as search or the segmented view picker. Every
 * button-adding method goes through Yerlestir, which applies the same spacing and returns the
 * button, so callers can pass it on to SecimGerektirir. SecimGerektirir keeps one shared list of
 * buttons, and SecimVar enables or disables them all together when the list's selection changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ALMERO.Arayuz;

/// <summary>
/// Bir listenin üzerindeki araç çubuğu: sol tarafta eylem düğmeleri ve açılır menüler,
/// sağ tarafta sağa yaslı ek öğeler (arama, görünüm anahtarı).
/// </summary>
public class AracCubugu : Grid
{
    private readonly WrapPanel _sol = new();
    private readonly StackPanel _sag = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
    /// <summary>
    /// Grows with each SecimGerektirir call and is never emptied here, so a button registered twice
    /// is toggled twice.
    /// </summary>
    private readonly List<Button> _secimGerektirenler = new();

    public AracCubugu()
    {
        Margin = new Thickness(0, 0, 0, 6);
        // The star-sized first column takes whatever width the right column leaves, so the left
        // WrapPanel wraps when space runs short.
        ColumnDefinitions.Add(new ColumnDefinition());
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // _sol stays in the default column 0, so only the right stack needs SetColumn.
        Children.Add(_sol);
        SetColumn(_sag, 1);
        _sag.VerticalAlignment = VerticalAlignment.Top;
        Children.Add(_sag);
    }

    private Button Yerlestir(Button b)
    {
        // Right and bottom spacing of 8 keeps buttons apart both within a row and between wrapped
        // rows.
        b.Margin = new Thickness(0, 0, 8, 8);
        _sol.Children.Add(b);
        return b;
    }

    /// <summary>Birincil eylem düğmesi.</summary>
    public Button Birincil(string etiket, string simge, Action tikla)
        => Yerlestir(Ui.Buton(etiket, "ana", simge, tikla));

    public Button Ekle(string etiket, string simge, Action tikla, string tur = "ikincil")
        => Yerlestir(Ui.Buton(etiket, tur, simge, tikla));

    public Button Renkli(string etiket, string simge, Action tikla, string renk)
    {
        var b = Ui.Buton(etiket, "ikincil", simge, tikla);
        // A resource reference rather than a fixed brush, so the colour follows later changes to
        // the resource dictionary.
        b.SetResourceReference(Control.ForegroundProperty, RenkPaleti.Anahtar(renk));
        return Yerlestir(b);
    }

    public void Ayrac()
    {
        var ayrac = new Border
        {
            Width = 1,
            Height = 22,
            Margin = new Thickness(2, 6, 10, 14),
            VerticalAlignment = VerticalAlignment.Top,
        };
        ayrac.SetResourceReference(Border.BackgroundProperty, "LineBrush");
        _sol.Children.Add(ayrac);
    }

    /// <summary>Açılır menü düğmesi — varsayılan simge aşağı oku; "sil" simgeli öğe tehlike stilindedir.</summary>
    public Button Menu(string etiket, string? simge, IEnumerable<HizliIslem> ogeler)
    {
        var b = Ui.Buton(etiket, "ikincil", simge ?? "asagi");
        var menu = new ContextMenu { Placement = PlacementMode.Bottom, PlacementTarget = b };
        foreach (var o in ogeler)
        {
            // A "-" label becomes a separator, and that entry's action is never wired up.
            if (o.Etiket == "-") { menu.Items.Add(new Separator()); continue; }
            var mi = new MenuItem { Header = o.Etiket };
            SimgeEki.SetAd(mi, o.Simge);
            // Copies the action into a local so each menu item's handler calls its own entry.
            var eylem = o.Tikla;
            mi.Click += (_, _) => eylem();
            if (o.Simge == "sil") mi.SetResourceReference(FrameworkElement.StyleProperty, "DangerMenuItem");
            menu.Items.Add(mi);
        }
        b.ContextMenu = menu;
        // A left click opens the menu below the button, and PlacementTarget is set again before
        // each opening.
        b.Click += (_, _) => { menu.PlacementTarget = b; menu.IsOpen = true; };
        return Yerlestir(b);
    }

    /// <summary>Sağa yaslı ek öğe — arama, görünüm anahtarı.</summary>
    public T Sag<T>(T oge) where T : UIElement
    {
        // Only items after the first get an 8-pixel left gap, and this replaces any margin the
        // caller set.
        if (oge is FrameworkElement fe && _sag.Children.Count > 0) fe.Margin = new Thickness(8, 0, 0, 0);
        _sag.Children.Add(oge);
        return oge;
    }

    /// <summary>Segmentli görünüm seçici — seçeneklerden yalnız biri seçili olur.</summary>
    public Border GorunumSecici(IEnumerable<(string Etiket, string Simge)> secenekler, Action<int> secildi, int secili = 0)
    {
        var kap = new Border
        {
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(3),
            BorderThickness = new Thickness(1),
        };
        kap.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
        kap.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        // A unique group name per picker keeps two pickers' radio buttons from unchecking each
        // other.
        var grup = "Gorunum" + Guid.NewGuid().ToString("N");
        int indeks = 0;
        foreach (var (etiket, simge) in secenekler)
        {
            // Captures a per-iteration copy, so the third option reports 2 rather than the final
            // count.
            int i = indeks++;
            // IsChecked is set before the Checked handler is attached, so the initial selection
            // does not call secildi. If secili is out of range, no option starts checked.
            var dugme = new RadioButton { Content = etiket, GroupName = grup, IsChecked = (i == secili) };
            dugme.SetResourceReference(FrameworkElement.StyleProperty, "SegmentToggle");
            SimgeEki.SetAd(dugme, simge);
            // Checked fires only on becoming checked, so clicking the already selected option does
            // not call secildi again.
            dugme.Checked += (_, _) => secildi(i);
            panel.Children.Add(dugme);
        }
        kap.Child = panel;
        Sag(kap);
        return kap;
    }

    /// <summary>Bu düğmeler yalnız listede kayıt seçiliyken etkin olur.</summary>
    public void SecimGerektirir(params Button[] dugmeler)
    {
        _secimGerektirenler.AddRange(dugmeler);
        // Starts every registered button disabled, including ones registered earlier, on the
        // assumption that nothing is selected yet.
        SecimVar(false);
    }

    public void SecimVar(bool secimVar)
    {
        foreach (var b in _secimGerektirenler) b.IsEnabled = secimVar;
    }

    /// <summary>
    /// Yields only buttons from the left panel; separators and right-side items are skipped.
    /// </summary>
    public IEnumerable<Button> Dugmeler => _sol.Children.OfType<Button>();
}
