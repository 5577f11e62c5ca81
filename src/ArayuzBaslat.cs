using System.Globalization;
using System.Windows;
using System.Windows.Markup;

namespace ALMERO.Arayuz;

/// <summary>
/// Programın tamamında geçerli kültür ve dil ayarı: işletim sisteminin bölgesinden bağımsız olarak
/// tr-TR kullanılır.
/// </summary>
public static class ArayuzBaslat
{
    public static void TurkceKulturuUygula()
    {
        // The same instance is set for the defaults of new threads and for the current thread; the
        // current thread's culture was fixed before this call and would not follow the defaults.
        var tr = new CultureInfo("tr-TR");
        CultureInfo.DefaultThreadCurrentCulture = tr;
        CultureInfo.DefaultThreadCurrentUICulture = tr;
        Thread.CurrentThread.CurrentCulture = tr;
        Thread.CurrentThread.CurrentUICulture = tr;
        // Culture assignment repeats on every call, but the metadata override may run only once
        // per type in the process.
        if (_kulturUygulandi) return;
        _kulturUygulandi = true;
        // Tüm öğelerin varsayılan dili (xml:lang) tr-TR olur.
        try
        {
            // This override sets the default language for every element, so binding conversions
            // format dates and numbers in Turkish.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(tr.IetfLanguageTag)));
        }
        catch (ArgumentException)
        {
            // Meta veri zaten geçersiz kılınmışsa yok sayılır.
        }
    }

    private static bool _kulturUygulandi;

    /// <summary>Kültürü uygular, etkin markayı atar ve temayı marka rengiyle kurar.</summary>
    public static void Hazirla(Application app, MarkaBilgisi marka, string? tema = null)
    {
        TurkceKulturuUygula();
        MarkaBilgisi.Etkin = marka;
        // When no theme is given, "acik" is used.
        TemaYoneticisi.Kur(app, marka.Renk, tema ?? "acik");
    }
}
