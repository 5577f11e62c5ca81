/*
 * Defines an attached string Anahtar, null by default, that can be set on any element. It is read
 * and written through GetAnahtar and SetAnahtar, and nothing here reacts to changes.
 */
using System.Windows;

namespace ALMERO.Arayuz
{
    /// <summary>Gezinme düğmelerine hedef sayfanın anahtarını iliştirmek için kullanılan ekli özellik.</summary>
    public static class Gezinme
    {
        public static readonly DependencyProperty AnahtarProperty =
            DependencyProperty.RegisterAttached(
                "Anahtar",
                typeof(string),
                typeof(Gezinme),
                new PropertyMetadata(null));

        public static string GetAnahtar(DependencyObject d) => (string)d.GetValue(AnahtarProperty);

        public static void SetAnahtar(DependencyObject d, string deger) => d.SetValue(AnahtarProperty, deger);
    }
}
