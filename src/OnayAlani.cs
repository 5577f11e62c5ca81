/*
 * A yes/no input wrapping a CheckBox, with a layout picked in the constructor: a bare checkbox, a
 * stack with a hint line, or that stack inside a card border. Checking and unchecking both report
 * a change, and DegerNesnesi turns loosely typed stored values into a bool.
 */
using System.Windows;
using System.Windows.Controls;

namespace ALMERO.Arayuz;

/// <summary>Evet/Hayır alanı. <c>kart</c> ya da açıklama varsa satır, yoksa yalın bir onay kutusu olur.</summary>
public class OnayAlani : GirdiAlani
{
    public CheckBox Kutu { get; }

    public OnayAlani(string metin, string? aciklama = null, bool kart = false, bool anahtar = false)
    {
        // An empty text is set as-is. Any other text is wrapped in a TextBlock so long labels
        // wrap.
        Kutu = new CheckBox { Content = string.IsNullOrEmpty(metin) ? metin : new TextBlock { Text = metin, TextWrapping = TextWrapping.Wrap }, Margin = new Thickness(0, 2, 0, 2) };
        if (anahtar) Kutu.SetResourceReference(FrameworkElement.StyleProperty, "Anahtar");
        Kutu.Checked += (_, _) => DegistiBildir();
        Kutu.Unchecked += (_, _) => DegistiBildir();

        if (aciklama == null && !kart)
        {
            GirdiAyarla(Kutu);
            Kutu.Margin = new Thickness(0, 2, 0, 2);
            return;
        }

        var icerik = new StackPanel();
        icerik.Children.Add(Kutu);
        if (aciklama != null)
        {
            // The hint is indented further under the switch style (48) than under a plain checkbox
            // (26), so it lines up with the label.
            var not = new TextBlock { Text = aciklama, Margin = new Thickness(anahtar ? 48 : 26, 0, 0, 0) };
            not.SetResourceReference(FrameworkElement.StyleProperty, "Hint");
            icerik.Children.Add(not);
        }

        if (kart)
        {
            var r = new Border { Child = icerik };
            r.SetResourceReference(FrameworkElement.StyleProperty, "FlatCard");
            GirdiAyarla(Kutu, r);
        }
        else GirdiAyarla(Kutu, icerik);

        Kutu.Margin = new Thickness(0, 2, 0, 2);
    }

    public bool Deger
    {
        // An indeterminate (null) state reads as false.
        get => Kutu.IsChecked == true;
        set => Kutu.IsChecked = value;
    }

    public override object? DegerNesnesi
    {
        get => Deger;
        // Examples: 1L or "evet" gives true; "yes", null, or a double 1.0 gives false.
        set => Deger = value switch { bool b => b, long n => n != 0, int n => n != 0, string s => s is "1" or "true" or "True" or "evet", _ => false };
    }
}
