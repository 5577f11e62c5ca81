/*
 * Defines an attached boolean Hatali, false by default, that any element can carry. It is read
 * through GetHatali and written through SetHatali, and nothing in this class reacts when it
 * changes.
 */
using System.Windows;

namespace ALMERO.Arayuz
{
    /// <summary>Doğrulanan alanlarda hatalı kenarlık görünümü için yerel doğrulama eklentisi.</summary>
    public static class Dogrulama
    {
        public static readonly DependencyProperty HataliProperty =
            DependencyProperty.RegisterAttached(
                "Hatali",
                typeof(bool),
                typeof(Dogrulama),
                new FrameworkPropertyMetadata(false));

        public static bool GetHatali(DependencyObject d) => (bool)d.GetValue(HataliProperty);

        public static void SetHatali(DependencyObject d, bool deger) => d.SetValue(HataliProperty, deger);
    }
}
