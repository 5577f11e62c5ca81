/*
 * Keeps one shared resource dictionary of brushes whose colors are bound to per-key color sources,
 * so switching between light, dark and system themes or changing the brand color only rewrites
 * colors on existing objects. Kur loads the light and dark palettes and the style dictionary,
 * builds the live dictionary from the light palette, merges both into the application, then calls
 * Uygula. Uygula copies the chosen palette into the color sources, derives accent, chart and
 * named-color tones from the brand color, recolors every open window's title bar and raises
 * TemaDegisti. Lookups through Renk, Firca and AdliFirca set the theme up on demand via
 * GerekirseKur, and all state is static.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;

namespace ALMERO.Arayuz;

/// <summary>
/// Tema anahtarlarının her biri bu canlı sözlükteki bir SolidColorBrush
/// nesnesine işaret eder; tema değişince yalnızca içindeki renk değişir ve
/// bütün arayüz aynı anda tepki verir. Sözlük uygulamanın kaynaklarına
/// eklendiği için bütün pencerelerce paylaşılır.
/// </summary>
public static class TemaYoneticisi
{
    /// <summary>
    /// Mode names accepted by Uygula; comparison is exact, so any other string, including a
    /// differently cased one, is treated as Acik.
    /// </summary>
    public const string Acik = "acik";
    public const string Koyu = "koyu";
    public const string Sistem = "sistem";

    /// <summary>Tema stil dosyalarının paket içindeki kökü.</summary>
    private const string PaketKoku = "pack://application:,,,/ALMERO.Arayuz;component/";

    /// <summary>
    /// Default brand color; Kur and MarkaRengiAyarla pass it to RenkAraclari.Coz as the fallback
    /// value.
    /// </summary>
    private static Color _marka = Color.FromRgb(0x25, 0x63, 0xEB);

    /// <summary>
    /// The requested mode, which may be Sistem; KoyuMu holds the resolved light or dark result.
    /// </summary>
    public static string Mod { get; private set; } = Acik;
    public static bool KoyuMu { get; private set; }
    /// <summary>
    /// True once the live dictionary exists, that is after the first Kur.
    /// </summary>
    public static bool KurulduMu => _canli != null;
    public static Color MarkaRengi => _marka;
    public static event EventHandler? TemaDegisti;

    /// <summary>Her canlı fırça bu anahtarlardan biriyle kendi renk kaynağına bağlanır.</summary>
    private static readonly Dictionary<string, RenkKaynagi> Kaynaklar = new(StringComparer.Ordinal);

    /// <summary>
    /// Binding source for one color key; PropertyChanged is raised only when the value actually
    /// differs, so reassigning the same color does not notify bound brushes.
    /// </summary>
    private sealed class RenkKaynagi : INotifyPropertyChanged
    {
        private Color _renk;
        public Color Renk
        {
            get => _renk;
            set { if (_renk == value) return; _renk = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Renk))); }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    [System.Runtime.InteropServices.DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// _canli is the dictionary merged into the application; the two palettes are kept so every
    /// theme switch can copy from them.
    /// </summary>
    private static ResourceDictionary? _canli;
    private static ResourceDictionary? _stiller;
    private static ResourceDictionary? _acikPalet;
    private static ResourceDictionary? _koyuPalet;
    /// <summary>
    /// Keeps SistemiIzle from attaching its system event handler more than once.
    /// </summary>
    private static bool _sistemIzleniyor;

    /// <summary>Renk teması ve ortak stil sözlüklerini uygulamaya kurar. Her başlangıçta bir kez çağrılır.</summary>
    public static void Kur(Application? app = null, string? markaRengi = null, string? mod = null)
    {
        // Without an application there is no resource collection to merge into, so this throws.
        app ??= Application.Current
            ?? throw new InvalidOperationException("TemaYoneticisi.Kur çağrılmadan önce bir System.Windows.Application nesnesi oluşturulmalıdır.");

        if (!string.IsNullOrWhiteSpace(markaRengi))
            _marka = RenkAraclari.Coz(markaRengi!, _marka);

        // Dictionaries are built and merged only on the first call; later calls just update the
        // brand color and reapply the mode.
        if (_canli == null)
        {
            _acikPalet = new ResourceDictionary { Source = new Uri(PaketKoku + "Tema/Acik.xaml", UriKind.Absolute) };
            _koyuPalet = new ResourceDictionary { Source = new Uri(PaketKoku + "Tema/Koyu.xaml", UriKind.Absolute) };
            // The live dictionary starts from the light palette's keys; keys found only in the
            // dark palette get live brushes later through FircaRengi.
            _canli = CanliSozlukOlustur(_acikPalet);
            _stiller = new ResourceDictionary { Source = new Uri(PaketKoku + "Tema/Stiller.xaml", UriKind.Absolute) };
            Collection<ResourceDictionary> birlestirilmis = app.Resources.MergedDictionaries;
            // Inserting at indices 0 and 1 puts these ahead of dictionaries the application merged
            // earlier, and WPF lets later merged dictionaries win, so the application's own
            // entries can override these keys.
            birlestirilmis.Insert(0, _canli);
            birlestirilmis.Insert(1, _stiller);
        }

        // With no mode argument the current Mod is reapplied, so a repeat Kur carrying only a new
        // brand color keeps the current theme.
        Uygula(mod ?? Mod);
    }

    /// <summary>Kur hiç çağrılmamışsa temayı geçerli uygulamaya kurar.</summary>
    public static void GerekirseKur()
    {
        // Does nothing once set up, or when no application exists yet.
        if (_canli == null && Application.Current != null)
            Kur(Application.Current);
    }

    public static void Uygula(string mod)
    {
        // Example: "koyu" and "sistem" are kept, while null or "KOYU" becomes Acik.
        Mod = mod == Koyu || mod == Sistem ? mod : Acik;
        if (_canli == null || _acikPalet == null || _koyuPalet == null)
        {
            // Here Kur itself calls Uygula with the Mod just stored, so on this path the theme is
            // applied twice with the same result.
            GerekirseKur();
            if (_canli == null)
                return;
        }
        // Sistem is resolved through the registry on every call rather than cached.
        bool koyu = Mod == Koyu || (Mod == Sistem && SistemKoyuMu());
        KoyuMu = koyu;
        // Palette colors are copied first so the brand and named tones written next win over any
        // palette entry with the same key.
        PaletiKopyala(koyu ? _koyuPalet! : _acikPalet!);
        MarkaTonlariniUret(koyu);
        AdliRenkleriUret(koyu);
        // Watching starts the first time Sistem is applied and is never detached; the handler
        // itself checks Mod.
        if (Mod == Sistem)
            SistemiIzle();
        if (Application.Current != null)
        {
            // Only windows open right now are recolored; windows opened later are not covered
            // here.
            foreach (Window pencere in Application.Current.Windows)
                BaslikCubugunuAyarla(pencere);
        }
        // Sender is null because the class is static.
        TemaDegisti?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>Marka rengi değişince tonlar yeniden üretilir; değişiklik anında görünür.</summary>
    public static void MarkaRengiAyarla(string hex)
    {
        // Before setup only the stored color changes; Kur applies it later.
        _marka = RenkAraclari.Coz(hex, _marka);
        if (_canli == null)
            return;
        MarkaTonlariniUret(KoyuMu);
        AdliRenkleriUret(KoyuMu);
        TemaDegisti?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Toggles from the resolved KoyuMu, so in Sistem mode on a dark system this switches to Acik
    /// and leaves system mode.
    /// </summary>
    public static string Degistir()
    {
        string yeni = KoyuMu ? Acik : Koyu;
        Uygula(yeni);
        return yeni;
    }

    public static bool SistemKoyuMu()
    {
        try
        {
            using var anahtar = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A value of 0 means apps use the dark theme; a missing key or a non-integer value
            // yields false, meaning light.
            return anahtar?.GetValue("AppsUseLightTheme") is int d && d == 0;
        }
        catch (Exception)
        {
            // Any failure reading the registry is treated as light.
            return false;
        }
    }

    /// <summary>Bir renk anahtarının geçerli değeri (SolidColorBrush → Color dönüşümü dâhil).</summary>
    public static Color Renk(string anahtar, Color yedek)
    {
        // A Color entry is returned as is, a SolidColorBrush gives its current color, and anything
        // else or a missing key yields yedek.
        var nesne = Bul(anahtar);
        return nesne switch
        {
            Color color => color,
            SolidColorBrush firca => firca.Color,
            _ => yedek
        };
    }

    /// <summary>
    /// A missing or non-brush resource falls back to gray.
    /// </summary>
    public static Brush Firca(string anahtar) => Bul(anahtar) as Brush ?? Brushes.Gray;

    /// <summary>C# kodundan adlı renk fırçası gereken yerlerde kullanılır.</summary>
    public static Brush AdliFirca(string ad, string? tur = null)
        => Firca(RenkPaleti.Anahtar(ad, tur));

    /// <summary>
    /// Triggers setup first, so calls made before Kur still resolve live entries.
    /// </summary>
    private static object? Bul(string anahtar)
    {
        GerekirseKur();
        // Önce canlı sözlükte aranır.
        if (_canli != null && _canli.Contains(anahtar))
            return _canli[anahtar];
        // "Renk." ile başlamayan, Brush/Color içermeyen adlar adlı renk anahtarına
        // çevrilerek denenir.
        if (_canli != null
            && !anahtar.StartsWith("Renk.", StringComparison.Ordinal)
            && !anahtar.Contains("Brush", StringComparison.Ordinal)
            && !anahtar.Contains("Color", StringComparison.Ordinal))
        {
            // Example: "ana" is tried as RenkPaleti.Anahtar("ana"), whereas "AccentBrush" skips
            // this step because it contains "Brush".
            string ad = RenkPaleti.Anahtar(anahtar);
            if (_canli.Contains(ad))
                return _canli[ad];
        }
        // Last resort searches the application's resources, including the style dictionary; yields
        // null when no application exists.
        return Application.Current?.TryFindResource(anahtar);
    }

    /// <summary>Pencerenin başlık çubuğunu temaya göre koyu ya da açık yapar.</summary>
    public static void BaslikCubugunuAyarla(Window pencere)
    {
        try
        {
            // The handle stays zero until the window's native source exists, and then nothing is
            // changed.
            nint hwnd = new WindowInteropHelper(pencere).Handle;
            if (hwnd == IntPtr.Zero)
                return;
            // The attribute takes a 4-byte boolean, hence an int passed with size 4.
            int koyu = KoyuMu ? 1 : 0;
            // DWMWA_USE_IMMERSIVE_DARK_MODE = 20 (Windows 10 20H1+); eskilerde 19
            if (DwmSetWindowAttribute(hwnd, 20, ref koyu, 4) != 0)
                DwmSetWindowAttribute(hwnd, 19, ref koyu, 4);
        }
        catch (Exception)
        {
            // başlık çubuğunu boyayamamak arayüzü çalışmaz hâle getirmemelidir.
        }
    }

    /// <summary>
    /// Reuses the existing source for a key and resets its color, so building a new brush for a
    /// known key also recolors every brush already bound to it.
    /// </summary>
    private static RenkKaynagi Kaynak(string anahtar, Color ilk)
    {
        if (!Kaynaklar.TryGetValue(anahtar, out var kaynak))
            Kaynaklar[anahtar] = kaynak = new RenkKaynagi();
        kaynak.Renk = ilk;
        return kaynak;
    }

    /// <summary>
    /// The brush starts at ilk and then follows its source through a one-way binding, so later
    /// changes come only from assigning the source's Renk.
    /// </summary>
    private static SolidColorBrush CanliFirca(string anahtar, Color ilk)
    {
        var firca = new SolidColorBrush(ilk);
        BindingOperations.SetBinding(firca, SolidColorBrush.ColorProperty, new Binding(nameof(RenkKaynagi.Renk))
        {
            Source = Kaynak(anahtar, ilk),
            Mode = BindingMode.OneWay
        });
        return firca;
    }

    private static LinearGradientBrush CanliGecis(string anahtar, params Color[] renkler)
    {
        GradientStopCollection duraklar = new();
        for (int i = 0; i < renkler.Length; i++)
        {
            // Offsets spread evenly: three colors sit at 0, 0.5 and 1, and a single color sits at
            // 0.
            GradientStop durak = new(renkler[i], renkler.Length == 1 ? 0 : (double)i / (renkler.Length - 1));
            // Each stop binds to the key anahtar#i, such as MarkaPaneliBrush#1, which
            // MarkaTonlariniUret recolors by that exact name.
            BindingOperations.SetBinding(durak, GradientStop.ColorProperty, new Binding(nameof(RenkKaynagi.Renk))
            {
                Source = Kaynak(anahtar + "#" + i, renkler[i]),
                Mode = BindingMode.OneWay
            });
            duraklar.Add(durak);
        }
        // Her durak kendi renk kaynağına bağlıdır; tema değişimi aynı fırçayı yeniden renklendirir.
        return new LinearGradientBrush(duraklar, new Point(0, 0), new Point(1, 1));
    }

    /// <summary>
    /// Paletin kopyasını, içindeki fırçaları canlı fırçalara çevirerek oluşturur;
    /// adlı renkler ve marka fırçaları da bu sözlüğe eklenir.
    /// </summary>
    private static ResourceDictionary CanliSozlukOlustur(ResourceDictionary palet)
    {
        // Brush values become live brushes under their key's string form; Color values and other
        // resources are copied unchanged.
        ResourceDictionary kopya = new();
        foreach (var anahtar in palet.Keys)
        {
            var deger = palet[anahtar];
            kopya[anahtar] = deger is SolidColorBrush firca
                ? CanliFirca(anahtar.ToString()!, firca.Color)
                : deger is Color renk ? renk : deger;
        }

        // Adlı renkler ve türleri için canlı fırçalar; renkleri tema uygulanınca üretilir.
        foreach (string ad in RenkPaleti.Adlar.Append("ana"))
        {
            // Three keys per name (base, Zemin, Metin), gray until AdliRenkleriUret or, for the
            // appended "ana", MarkaTonlariniUret sets them.
            foreach (string? tur in new[] { null, "Zemin", "Metin" })
            {
                string anahtar = RenkPaleti.Anahtar(ad, tur);
                kopya[anahtar] = CanliFirca(anahtar, System.Windows.Media.Colors.Gray);
            }
        }

        // Marka renginden üretilen tonlar da aynı canlı sözlüğe yazılan fırçalardır.
        kopya["MarkaVurguBrush"] = CanliFirca("MarkaVurguBrush", Colors.LightBlue);
        // These starting stop colors are overwritten by MarkaTonlariniUret on the first Uygula.
        kopya["MarkaKarosuBrush"] = CanliGecis("MarkaKarosuBrush", RenkAraclari.Coz("#3B82F6"), RenkAraclari.Coz("#6366F1"));
        kopya["MarkaPaneliBrush"] = CanliGecis("MarkaPaneliBrush", RenkAraclari.Coz("#0B1528"), RenkAraclari.Coz("#132A55"), RenkAraclari.Coz("#1D3E8A"));
        // Orta durak 0.6 konumundadır.
        if (kopya["MarkaPaneliBrush"] is LinearGradientBrush panelGecisi)
            panelGecisi.GradientStops[1].Offset = 0.6;
        // Sabit renkli canlı fırçalar.
        foreach (var tanim in new (string Anahtar, string Hex)[]
        {
            ("MarkaPaneliMetinBrush", "#C7D2E6"),
            ("MarkaPaneliSolukBrush", "#93A4C3"),
            ("MarkaPaneliSurumBrush", "#6E7FA0"),
            ("AvatarBrush", "#334155"),
            ("SuccessButtonBrush", "#16A34A"),
            ("SuccessButtonHoverBrush", "#15803D"),
            ("YedekIyiBrush", "#34D399"),
            ("YedekUyariBrush", "#FBBF24"),
            ("YedekHataBrush", "#F87171"),
        })
            kopya[tanim.Anahtar] = CanliFirca(tanim.Anahtar, RenkAraclari.Coz(tanim.Hex));
        return kopya;
    }

    /// <summary>
    /// Tema renklerini YENİ nesnelerle DEĞİL, canlı sözlükteki mevcut
    /// nesnelerin rengini değiştirerek uygular — önceden bağlanan pencereler
    /// tepki verebilsin diye.
    /// </summary>
    private static void PaletiKopyala(ResourceDictionary palet)
    {
        // Before setup there is nothing to recolor.
        if (_canli == null)
            return;
        foreach (var anahtar in palet.Keys)
        {
            // Brushes update their existing sources; plain Color entries are replaced by key,
            // which consumers see only if they look the key up again, as DynamicResource does.
            switch (palet[anahtar])
            {
                case SolidColorBrush firca:
                    FircaRengi(anahtar.ToString()!, firca.Color);
                    break;
                case Color renk:
                    _canli[anahtar] = renk;
                    break;
            }
        }
    }

    /// <summary>
    /// A known key updates its bound source; an unknown key gets a new live brush in the
    /// dictionary, which also registers a source for later updates.
    /// </summary>
    private static void FircaRengi(string anahtar, Color renk)
    {
        if (Kaynaklar.TryGetValue(anahtar, out var kaynak))
            kaynak.Renk = renk;
        else if (_canli != null)
            _canli[anahtar] = CanliFirca(anahtar, renk);
    }

    /// <summary>
    /// Marka renginden vurgu tonlarını üretir. Açık temada vurgu, beyaz üzerinde
    /// okunabilir olana dek koyulaştırılır; koyu temada koyu zemin üzerinde
    /// okunabilir olana dek açılır.
    /// </summary>
    private static void MarkaTonlariniUret(bool koyu)
    {
        if (_canli == null)
            return;
        var beyaz = Colors.White;
        var koyuYazi = RenkAraclari.Coz("#0B1528");
        var (h, s, l) = RenkAraclari.Hsl(_marka);
        Color koyuZemin = RenkAraclari.Coz("#111A2A");
        // Lightness is kept between 0.42 and 0.72: 0.50 becomes 0.58, 0.30 becomes 0.42 and 0.70
        // becomes 0.72.
        double koyuAciklik = Math.Clamp(l + 0.08, 0.42, 0.72);
        Color koyuAccent = RenkAraclari.HsldenRenk(h, s, koyuAciklik);
        // Lightens in 0.02 steps until contrast with the dark surface reaches 4.3 or lightness
        // passes 0.8, at most about nineteen steps from 0.42.
        while (RenkAraclari.Kontrast(koyuAccent, koyuZemin) < 4.3 && koyuAciklik < 0.8)
        {
            koyuAciklik += 0.02;
            koyuAccent = RenkAraclari.HsldenRenk(h, s, koyuAciklik);
        }
        Color accent, hover, pressed, light, metin;
        if (!koyu)
        {
            // The brand color itself is tried first, so one that already reaches 3.4 contrast
            // against white is used unchanged; otherwise it darkens in 0.02 steps, stopping once
            // lightness reaches 0.12.
            double adayAciklik = l;
            accent = _marka;
            while (RenkAraclari.Kontrast(accent, beyaz) < 3.4 && adayAciklik > 0.12)
            {
                adayAciklik -= 0.02;
                accent = RenkAraclari.HsldenRenk(h, s, adayAciklik);
            }
            // Hover and pressed darken the accent's lightness by 0.06 and 0.12; the dark branch
            // uses 0.05 and 0.10.
            hover = RenkAraclari.AcikligiDegistir(accent, -0.06);
            pressed = RenkAraclari.AcikligiDegistir(accent, -0.12);
            light = RenkAraclari.Karistir(accent, beyaz, 0.10);
            metin = RenkAraclari.Karistir(accent, RenkAraclari.Coz("#0F172A"), 0.86);
        }
        else
        {
            accent = koyuAccent;
            hover = RenkAraclari.AcikligiDegistir(accent, -0.05);
            pressed = RenkAraclari.AcikligiDegistir(accent, -0.10);
            light = RenkAraclari.Karistir(accent, koyuZemin, 0.17);
            metin = RenkAraclari.Karistir(accent, RenkAraclari.Coz("#E6EAF2"), 0.85);
        }

        // Text on the accent is white when its contrast reaches 3.0, otherwise the dark text
        // color.
        Color on = RenkAraclari.Kontrast(beyaz, accent) >= 3.0 ? beyaz : koyuYazi;
        FircaRengi("AccentBrush", accent);
        FircaRengi("AccentHoverBrush", hover);
        FircaRengi("AccentPressedBrush", pressed);
        FircaRengi("AccentLightBrush", light);
        FircaRengi("OnAccentBrush", on);
        // The "ana" keys mirror the accent tones so named-color lookups of "ana" follow the brand.
        FircaRengi(RenkPaleti.Anahtar("ana"), accent);
        FircaRengi(RenkPaleti.Anahtar("ana", "Zemin"), light);
        FircaRengi(RenkPaleti.Anahtar("ana", "Metin"), metin);

        // Grafik renkleri: ilki vurgu rengidir; varsayılanlardan vurguya en yakın olan,
        // ton farkı 30'dan azsa listeden çıkarılır.
        List<Color> aday = (koyu ? VarsayilanGrafikKoyu : VarsayilanGrafikAcik)
            .Select(x => RenkAraclari.Coz(x)).ToList();
        // Example: if the closest default is 12 degrees of hue from the accent it is dropped; at
        // 45 degrees all six stay.
        Color birinci = aday.OrderBy(c => RenkAraclari.TonFarki(c, accent)).First();
        if (RenkAraclari.TonFarki(birinci, accent) < 30.0)
            aday.Remove(birinci);
        _canli["Chart1Color"] = accent;
        // Chart2 to Chart6 take candidates in order; with one removed the five left are each used
        // once, otherwise the sixth default goes unused.
        for (int i = 0; i < 5; i++)
            _canli[$"Chart{i + 2}Color"] = aday[i % aday.Count];

        // MarkaPaneliBrush: koyu zeminden vurguya doğru üç duraklı çapraz geçiş.
        FircaRengi("MarkaPaneliBrush#0", koyuYazi);
        // These keys must match the anahtar#i naming used by CanliGecis, or FircaRengi adds
        // unrelated brushes instead.
        FircaRengi("MarkaPaneliBrush#1", RenkAraclari.Karistir(koyuAccent, koyuYazi, 0.22));
        FircaRengi("MarkaPaneliBrush#2", RenkAraclari.Karistir(koyuAccent, koyuYazi, 0.44));

        // MarkaKarosuBrush: aynı etkenden iki tonluk çapraz geçiş, ikincisi 20° ilerde.
        var (kh, ks, kl) = RenkAraclari.Hsl(koyuAccent);
        FircaRengi("MarkaKarosuBrush#0", koyuAccent);
        // Second stop is 20 degrees further in hue, with lightness at least 0.45.
        FircaRengi("MarkaKarosuBrush#1", RenkAraclari.HsldenRenk(kh + 20, ks, Math.Max(0.45, kl - 0.02)));

        // MarkaVurguBrush: marka renginden türeyen açık fırça
        {
            var (vh, vs, _) = RenkAraclari.Hsl(koyuAccent);
            // Uses the dark-theme accent in both themes, with saturation capped at 0.9 and
            // lightness fixed at 0.7.
            FircaRengi("MarkaVurguBrush", RenkAraclari.HsldenRenk(vh, Math.Min(vs, 0.9), 0.7));
        }
    }

    /// <summary>
    /// Her adlı renk için ana, zemin ve metin tonlarını temaya göre üretir.
    /// </summary>
    private static void AdliRenkleriUret(bool koyu)
    {
        // "ana" is not in this list; its tones come from MarkaTonlariniUret.
        foreach (string ad in RenkPaleti.Adlar)
        {
            var (bas, zemin, metin) = RenkPaleti.Hesapla(RenkPaleti.AnaTon(ad, koyu), koyu);
            FircaRengi(RenkPaleti.Anahtar(ad), bas);
            FircaRengi(RenkPaleti.Anahtar(ad, "Zemin"), zemin);
            FircaRengi(RenkPaleti.Anahtar(ad, "Metin"), metin);
        }
    }

    private static void SistemiIzle()
    {
        if (_sistemIzleniyor)
            return;
        _sistemIzleniyor = true;
        try
        {
            // The event can arrive off the UI thread, so the reapply is queued on the application
            // dispatcher.
            Microsoft.Win32.SystemEvents.UserPreferenceChanged += (_, e) =>
            {
                if (Mod != Sistem || e.Category != Microsoft.Win32.UserPreferenceCategory.General)
                    return;
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Rechecked when the queued action runs, since the mode may have changed
                    // meanwhile; reapplies only when the resolved darkness differs.
                    if (Mod == Sistem && SistemKoyuMu() != KoyuMu)
                        Uygula(Sistem);
                }));
            };
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Six defaults per theme; the first entry of the chosen set is often the one dropped for being
    /// close to a blue accent.
    /// </summary>
    private static readonly string[] VarsayilanGrafikAcik = { "#2563EB", "#10B981", "#F59E0B", "#8B5CF6", "#EF4444", "#06B6D4" };
    private static readonly string[] VarsayilanGrafikKoyu = { "#3B82F6", "#34D399", "#FBBF24", "#A78BFA", "#F87171", "#22D3EE" };
}
