using System.Globalization;
using System.Windows.Media;

namespace ALMERO.Arayuz;

/// <summary>
/// Hex renk metinlerini (#2563EB, #FFF, ...) çizim renklerine (<see cref="Color"/>) çevirir,
/// renkleri karıştırır, HSL ile dönüştürür ve kilitli (donmuş) fırçalar üretir.
/// </summary>
public static class RenkAraclari
{
    /// <summary>
    /// Hex metinden <see cref="Color"/> üretir. <paramref name="yedek"/> metin boş ya da
    /// çözümlenemediğinde kullanılır; #RGB kısa biçimi de kabul edilir.
    /// </summary>
    public static Color Coz(string? hex, Color yedek)
    {
        // Null, empty and whitespace-only text never reach parsing and return the fallback.
        if (string.IsNullOrWhiteSpace(hex))
        {
            return yedek;
        }
        // Only leading '#' characters are dropped, so "#2563EB" and "2563EB" parse the same way.
        var m = hex.Trim().TrimStart('#');
        try
        {
            // Short form doubles each digit, so "FFF" becomes "FFFFFF" and "1A3" becomes "11AA33".
            if (m.Length == 3)
            {
                m = string.Concat(m[0], m[0], m[1], m[1], m[2], m[2]);
            }
            // Lengths other than 3, 6 or 8 fall through to the fallback rather than throwing.
            if (m.Length == 6)
            {
                return Color.FromRgb(
                    byte.Parse(m[..2], NumberStyles.HexNumber),
                    byte.Parse(m.Substring(2, 2), NumberStyles.HexNumber),
                    byte.Parse(m.Substring(4, 2), NumberStyles.HexNumber));
            }
            // Eight digits are read as AARRGGBB, with alpha first, unlike CSS's RRGGBBAA order.
            if (m.Length == 8)
            {
                return Color.FromArgb(
                    byte.Parse(m[..2], NumberStyles.HexNumber),
                    byte.Parse(m.Substring(2, 2), NumberStyles.HexNumber),
                    byte.Parse(m.Substring(4, 2), NumberStyles.HexNumber),
                    byte.Parse(m.Substring(6, 2), NumberStyles.HexNumber));
            }
        }
        catch (FormatException)
        {
            // Çözümlenemeyen metin yedek rengi verir.
        }
        // Any non-hex character makes byte.Parse throw FormatException, which also ends here.
        return yedek;
    }

    /// <summary>Hex renk metninden <see cref="Color"/> üretir; belirsizlikte varsayılan mavi döner.</summary>
    public static Color Coz(string? hex) => Coz(hex, Color.FromRgb(0x25, 0x63, 0xEB));

    /// <summary>Rengi #RRGGBB biçiminde metne çevirir (alfa bilgisi atılır).</summary>
    public static string Hex(Color renk) => $"#{renk.R:X2}{renk.G:X2}{renk.B:X2}";

    /// <summary>
    /// İki rengi karıştırır. <paramref name="oranA"/> = 1 yalnız <paramref name="a"/>,
    /// 0 yalnız <paramref name="b"/> döndürür.
    /// </summary>
    public static Color Karistir(Color a, Color b, double oranA)
    {
        // The ratio is clamped, so values outside 0-1 act as the nearer pure colour instead of
        // overflowing the byte casts.
        oranA = Math.Clamp(oranA, 0, 1);
        var oranB = 1 - oranA;
        // Each channel is a weighted average, e.g. R 200 and 100 with oranA 0.25 gives 0.25*200 +
        // 0.75*100 = 125.
        return Color.FromArgb(
            (byte)Math.Round(a.A * oranA + b.A * oranB),
            (byte)Math.Round(a.R * oranA + b.R * oranB),
            (byte)Math.Round(a.G * oranA + b.G * oranB),
            (byte)Math.Round(a.B * oranA + b.B * oranB));
    }

    /// <summary>Rengi verilen opaklıkla (0-1) saydam döndürür.</summary>
    public static Color Saydam(Color renk, double opaklik) =>
        Color.FromArgb((byte)Math.Round(Math.Clamp(opaklik, 0, 1) * 255), renk.R, renk.G, renk.B);

    /// <summary>Rengin HSL bileşenleri: ton 0-360, doygunluk 0-1, açıklık 0-1.</summary>
    public static (double Ton, double Doygunluk, double Aciklik) Hsl(Color renk)
    {
        var r = renk.R / 255.0;
        var g = renk.G / 255.0;
        var b = renk.B / 255.0;
        var enb = Math.Max(r, Math.Max(g, b));
        var enk = Math.Min(r, Math.Min(g, b));
        var aciklik = (enb + enk) / 2;
        // Grey has no hue or saturation, and returning here also avoids dividing by a zero
        // difference below.
        if (Math.Abs(enb - enk) < 1e-9)
        {
            return (0, 0, aciklik);
        }

        var fark = enb - enk;
        // Lightness above 0.5 uses the other denominator so saturation stays within 0-1.
        var doygunluk = aciklik > 0.5 ? fark / (2 - enb - enk) : fark / (enb + enk);

        double ton;
        // When channels tie for maximum, red wins over green and green over blue, which keeps the
        // hue deterministic.
        if (Math.Abs(enb - r) < 1e-9)
        {
            // Adding 6 wraps negative red-sector hues into 300-360 degrees, e.g. magenta-leaning
            // red near 350.
            ton = (g - b) / fark + (g < b ? 6 : 0);
        }
        else if (Math.Abs(enb - g) < 1e-9)
        {
            ton = (b - r) / fark + 2;
        }
        else
        {
            ton = (r - g) / fark + 4;
        }

        // Pure red (255,0,0) gives (0, 1, 0.5).
        return (ton * 60, doygunluk, aciklik);
    }

    /// <summary>HSL bileşenlerinden renk üretir.</summary>
    public static Color HsldenRenk(double h, double s, double l, byte alfa = 255)
    {
        // Hue is wrapped into 0-1 for any input, e.g. -30 becomes 330 degrees and then 0.9167.
        h = (h % 360 + 360) % 360 / 360.0;
        s = Math.Clamp(s, 0, 1);
        l = Math.Clamp(l, 0, 1);
        // Zero saturation makes every channel equal to the lightness, so the hue is ignored.
        if (s < 1e-9)
        {
            var gri = (byte)Math.Round(l * 255);
            return Color.FromArgb(alfa, gri, gri, gri);
        }

        var q = l < 0.5 ? l * (1 + s) : l + s - l * s;
        var p = 2 * l - q;
        return Color.FromArgb(alfa,
            (byte)Math.Round(Ton(p, q, h + 1.0 / 3) * 255),
            (byte)Math.Round(Ton(p, q, h) * 255),
            (byte)Math.Round(Ton(p, q, h - 1.0 / 3) * 255));

        // Each channel samples the same piecewise curve at a hue offset of +1/3 for red, 0 for
        // green and -1/3 for blue.
        static double Ton(double p, double q, double t)
        {
            // Offsets can land just outside 0-1, so they are wrapped back by one turn.
            if (t < 0)
            {
                t += 1;
            }
            if (t > 1)
            {
                t -= 1;
            }
            if (t < 1.0 / 6)
            {
                return p + (q - p) * 6 * t;
            }
            if (t < 1.0 / 2)
            {
                return q;
            }
            if (t < 2.0 / 3)
            {
                return p + (q - p) * (2.0 / 3 - t) * 6;
            }
            return p;
        }
    }

    /// <summary>
    /// Rengin açıklığını kaydırır; <paramref name="miktar"/> pozitifse açar, negatifse koyulaştırır.
    /// </summary>
    public static Color AcikligiDegistir(Color renk, double miktar)
    {
        var (ton, doygunluk, aciklik) = Hsl(renk);
        // Alpha is carried over, and the shifted lightness is clamped inside HsldenRenk, so large
        // amounts saturate at black or white.
        return HsldenRenk(ton, doygunluk, aciklik + miktar, renk.A);
    }

    /// <summary>
    /// WCAG göreceli parlaklığını (0 koyu, 1 açık) hesaplar.
    /// </summary>
    public static double Parlaklik(Color renk)
    {
        double Kanal(byte c)
        {
            var s = c / 255.0;
            // Channels are linearised from sRGB before weighting, since the weights apply to
            // linear light.
            return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Kanal(renk.R) + 0.7152 * Kanal(renk.G) + 0.0722 * Kanal(renk.B);
    }

    /// <summary>İki rengin WCAG kontrast oranı: 1 (aynı) ile 21 (siyah/beyaz) arasında; 4,5+ yeterlidir.</summary>
    public static double Kontrast(Color a, Color b)
    {
        var la = Parlaklik(a);
        var lb = Parlaklik(b);
        var enb = Math.Max(la, lb);
        var enk = Math.Min(la, lb);
        // The 0.05 offset keeps black from dividing by zero; white against black gives 1.05 / 0.05
        // = 21.
        return (enb + 0.05) / (enk + 0.05);
    }

    /// <summary>
    /// İki rengin renk tekerleğindeki ton farkı (0-180 derece): 0 aynı, 180 tam zıt.
    /// </summary>
    public static double TonFarki(Color a, Color b)
    {
        // Hues are compared around the circle, e.g. 350 and 10 differ by 340, which is folded to
        // 20.
        var f = Math.Abs(Hsl(a).Ton - Hsl(b).Ton) % 360;
        return f > 180 ? 360 - f : f;
    }

    /// <summary>Renk için kilitli (donmuş) bir fırça döndürür.</summary>
    public static SolidColorBrush Firca(Color renk)
    {
        var fircasi = new SolidColorBrush(renk);
        // A frozen brush cannot be changed afterwards and can be shared across threads and
        // elements.
        fircasi.Freeze();
        return fircasi;
    }
}
