/*
 * Wraps content in a left-aligned Border inside a horizontal-only scroller and sizes that Border's
 * width. The width is the largest of the viewport width, EnAz and, when a grid is given, the sum
 * of its columns with star columns counted at their minimum. When that sum exceeds the visible
 * width, a horizontal scrollbar appears. The width is recomputed whenever this control or the grid
 * changes size.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ALMERO.Arayuz;

public sealed class GenisTabloKabi : ScrollViewer
{
    public UIElement Icerik { get; }
    public TabloGorunumu? Tablo => Icerik as TabloGorunumu;
    public double EnAz { get; }
    private readonly Border _kap;
    private readonly Grid? _izgara;
    private readonly double _yildizEnAz;

    internal GenisTabloKabi(UIElement icerik, Grid? izgara, double enAz = 0, double yildizEnAz = 0)
    {
        Icerik = icerik;
        EnAz = Math.Max(0, enAz);
        _izgara = izgara;
        _yildizEnAz = Math.Max(0, yildizEnAz);
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        Focusable = false;
        _kap = new Border { Child = icerik, HorizontalAlignment = HorizontalAlignment.Left };
        Content = _kap;
        SizeChanged += (_, _) => Ayarla();
        if (izgara != null) izgara.SizeChanged += (_, _) => Ayarla();
        Ui.TekerlegiIlet(this);
    }

    private void Ayarla()
    {
        if (ActualWidth <= 0) return;
        var hedef = Math.Max(EnAz, ActualWidth);
        // Star columns count as max(MinWidth, _yildizEnAz) and the others as their actual width;
        // two star columns at minimum 90 plus a 120 px column give 300.
        if (_izgara?.ColumnDefinitions is { Count: > 0 })
        {
            var toplam = _izgara.ColumnDefinitions.Sum(c =>
                c.Width.IsStar ? Math.Max(c.MinWidth, _yildizEnAz) : c.ActualWidth);
            // A Border's frame and padding are added only when the content is a Border distinct
            // from the grid being summed.
            if (Icerik is Border govde && !ReferenceEquals(Icerik, _izgara))
                toplam += govde.BorderThickness.Left + govde.BorderThickness.Right
                       + govde.Padding.Left + govde.Padding.Right;
            hedef = Math.Max(hedef, Math.Ceiling(toplam));
        }
        // Width is written only when it is unset or differs by more than half a pixel, so
        // sub-pixel changes do not reassign it.
        if (double.IsNaN(_kap.Width) || Math.Abs(_kap.Width - hedef) > .5) _kap.Width = hedef;
    }
}
