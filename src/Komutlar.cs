/*
 * Declares three shared routed UI commands, Ara, Yenile and Kaydet, each owned by Komutlar and
 * using its own name as both display text and command name.
 */
using System.Windows.Input;

namespace ALMERO.Arayuz
{
    /// <summary>Uygulama genelinde kullanılan yönlendirilmiş komutlar.</summary>
    public static class Komutlar
    {
        public static readonly RoutedUICommand Ara = new RoutedUICommand("Ara", "Ara", typeof(Komutlar));
        public static readonly RoutedUICommand Yenile = new RoutedUICommand("Yenile", "Yenile", typeof(Komutlar));
        public static readonly RoutedUICommand Kaydet = new RoutedUICommand("Kaydet", "Kaydet", typeof(Komutlar));
    }
}
