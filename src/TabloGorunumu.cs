/*
 * Describes table columns and wraps a table grid in a rounded card. A column holds a header, right
 * alignment, width text, minimum width and a wrap flag. A plain string converts to a column
 * implicitly. IzgaraGenisligi turns the width text into a GridLength. TabloGorunumu hosts the grid
 * directly, or inside a GenisTabloKabi whose star columns count as at least 90 px. It takes its
 * border and background from theme resources, and KartIcinde reshapes the frame when the table is
 * embedded in a card.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ALMERO.Arayuz;

public sealed class TabloSutunu(string baslik, bool sag = false, string genislik = "*",
    double enAz = 0, bool sar = false)
{
    public string Baslik { get; } = baslik;
    public bool Sag { get; } = sag;
    public string Genislik { get; } = genislik;
    public double EnAz { get; } = enAz;
    public bool Sar { get; } = sar;

    public static implicit operator TabloSutunu(string tanim)
    {
        var parcalar = tanim.Split(':');
        // Only the second colon segment is examined, case-insensitively: "Tutar:sag" gives a
        // right-aligned Auto column, while "Ad" gives a left-aligned star column.
        var sag = parcalar.Length > 1 && parcalar[1].Trim().Equals("sag", StringComparison.OrdinalIgnoreCase);
        return new(parcalar[0], sag, sag ? "Auto" : "*");
    }

    internal GridLength IzgaraGenisligi()
    {
        var deger = Genislik.Trim();
        if (deger.Equals("Auto", StringComparison.OrdinalIgnoreCase)) return GridLength.Auto;
        if (deger.EndsWith('*'))
        {
            // "2.5*" becomes 2.5 star; a bare "*" or an unparsable prefix becomes 1 star, and
            // parsing uses invariant culture, so the decimal separator is a dot.
            var oran = deger.Length != 1 && double.TryParse(deger[..^1],
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var parsed) ? parsed : 1;
            return new(oran, GridUnitType.Star);
        }
        // A plain number is pixels ("120" gives 120 px); any other text falls back to 1 star.
        return double.TryParse(deger, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var pikseller)
            ? new(pikseller)
            : new(1, GridUnitType.Star);
    }
}

public sealed class TabloGorunumu : Border
{
    public Grid Izgara { get; }
    public GenisTabloKabi? Kaydirici { get; }
    private readonly FrameworkElement _govde;
    public int SatirSayisi { get; internal set; }

    internal TabloGorunumu(Grid izgara, bool yatayKaydir = false)
    {
        Izgara = izgara;
        if (yatayKaydir)
        {
            // The grid is both the content and the summed grid, so the Border frame term in Ayarla
            // is skipped.
            Kaydirici = new GenisTabloKabi(izgara, izgara, 0, 90);
            _govde = Kaydirici;
        }
        else
        {
            _govde = izgara;
        }
        Child = _govde;
        CornerRadius = new(10);
        BorderThickness = new(1);
        SetResourceReference(BorderBrushProperty, "LineBrush");
        SetResourceReference(BackgroundProperty, "CardBrush");
        Ui.KoseleriKirp(_govde, new(9));
    }

    // Tabloyu kart yonetirse ana cerceve durur; yalniz ic cizgi kalir.
    internal void KartIcinde(bool baslikVar)
    {
        // Only the top line stays and the bottom corners round to 11, with a transparent
        // background so the card behind shows through.
        BorderThickness = new(0, 1, 0, 0);
        CornerRadius = new(0, 0, 11, 11);
        Background = System.Windows.Media.Brushes.Transparent;
        Ui.KoseleriKirp(_govde, new(0, 0, 11, 11));
        // Without a header, no separating line is drawn at all.
        if (!baslikVar) BorderThickness = new(0);
    }
}
