using System.Windows;
using System.Windows.Controls;

namespace ALMERO.Arayuz
{
    /// <summary>Giriş denetimlerine yer tutucu metin iliştiren ekli özellik. Şifre kutularında
    /// kutunun boş olup olmadığı ayrıca <c>SifreBos</c> ile izlenir.</summary>
    public static class YerTutucu
    {
        /// <summary>
        /// Default is an empty string, so a control with no placeholder set still has a non-null
        /// value and MetinDegisti runs only when a value is actually assigned.
        /// </summary>
        public static readonly DependencyProperty MetinProperty =
            DependencyProperty.RegisterAttached(
                "Metin",
                typeof(string),
                typeof(YerTutucu),
                new FrameworkPropertyMetadata(string.Empty, MetinDegisti));

        public static string GetMetin(DependencyObject d) => (string)d.GetValue(MetinProperty);

        public static void SetMetin(DependencyObject d, string deger) => d.SetValue(MetinProperty, deger);

        // Şifre kutusu (PasswordBox) için izleme: bu türün bağlanabilir bir 'Password'
        // özelliği olmadığından, boş olup olmadığını bu özellikle takip ederiz.
        public static readonly DependencyProperty SifreBosProperty =
            DependencyProperty.RegisterAttached(
                "SifreBos",
                typeof(bool),
                typeof(YerTutucu),
                new FrameworkPropertyMetadata(true));

        public static bool GetSifreBos(DependencyObject d) => (bool)d.GetValue(SifreBosProperty);

        public static void SetSifreBos(DependencyObject d, bool deger) => d.SetValue(SifreBosProperty, deger);

        private static void MetinDegisti(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only password boxes need tracking; other controls ignore Metin changes here, and the
            // value is read by their templates.
            if (d is not PasswordBox kutu)
                return;

            // Detaching before attaching keeps exactly one handler when Metin changes more than
            // once on the same box, so PasswordChanged never fires SifreDegisti twice.
            kutu.PasswordChanged -= SifreDegisti;
            kutu.PasswordChanged += SifreDegisti;
            // Seeds SifreBos from the current password, since a box that already holds text when
            // Metin is set would otherwise keep the default of true.
            SetSifreBos(kutu, SifreBosMu(kutu));
        }

        /// <summary>
        /// Reads SecurePassword.Length rather than the plain text, so emptiness is known without
        /// copying the password into a string.
        /// </summary>
        private static void SifreDegisti(object sender, RoutedEventArgs e)
        {
            if (sender is PasswordBox kutu)
                SetSifreBos(kutu, SifreBosMu(kutu));
        }

        // SecurePassword hands out a new copy on every read, so the copy is disposed at once.
        private static bool SifreBosMu(PasswordBox kutu)
        {
            using var sifre = kutu.SecurePassword;
            return sifre.Length == 0;
        }
    }
}
