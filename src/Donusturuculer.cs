using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace ALMERO.Arayuz;

/// <summary>Renk adını (ör. "yesil", "uyari") canlı tema fırçasına çevirir.</summary>
public sealed class AdliRenkDonusturucu : IValueConverter
{
    /// <summary>null: ana ton, "Zemin": açık zemin, "Metin": zemin üstü yazı tonu.</summary>
    public string? Tur { get; set; }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => TemaYoneticisi.AdliFirca(value?.ToString() ?? string.Empty, Tur);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Boş olmayan metin görünür, boş ya da null metin gizlenir (Collapsed).</summary>
public sealed class BosDegilGorunurlukDonusturucu : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => string.IsNullOrWhiteSpace(value?.ToString()) ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Boş ya da null değeri "—" olarak, diğerlerini metin olarak gösterir.</summary>
public sealed class BosTireDonusturucu : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var metin = value == null ? null : Ui.Metne(value);
        return string.IsNullOrWhiteSpace(metin) ? "—" : metin;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Mantıksal değeri (bool, 1/0, "1"/"true"/"evet") "Evet"/"Hayır" metnine çevirir.</summary>
public sealed class EvetHayirDonusturucu : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A missing value reads as no, as the check box field does.
        bool evet = value switch
        {
            bool b => b,
            long n => n != 0,
            int n => n != 0,
            double d => d != 0,
            decimal m => m != 0,
            string s => s.Trim().ToLowerInvariant() is "1" or "true" or "evet",
            _ => false,
        };
        return evet ? "Evet" : "Hayır";
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>true → Visible, diğer her değer → Collapsed.</summary>
public sealed class GorunurlukDonusturucu : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Para tutarını kuruşsuz gösterir ("1.235 ₺").</summary>
public sealed class ParaDonusturucu : IValueConverter
{
    public string Simge { get; set; } = "₺";

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Bicim.Para(Sayilar.Ondalik(value), kurus: false, Simge);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Para tutarını kuruşuyla gösterir ("1.234,56 ₺").</summary>
public sealed class ParaDetayDonusturucu : IValueConverter
{
    public string Simge { get; set; } = "₺";

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Bicim.Para(Sayilar.Ondalik(value), kurus: true, Simge);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Sayıyı binlik ayraçlı, <see cref="Basamak"/> ondalıkla gösterir; boş değer "—".</summary>
public sealed class SayiDonusturucu : IValueConverter
{
    public int Basamak { get; set; }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Bicim.Sayi(Sayilar.Ondalik(value), Basamak);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Tarihi "gg.aa.yyyy" gösterir; metin değerler önce ayrıştırılır.</summary>
public sealed class TarihDonusturucu : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Sayilar.Tarih(value, Bicim.Tarih);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Tarih ve saati "gg.aa.yyyy ss:dd" gösterir.</summary>
public sealed class TarihSaatDonusturucu : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Sayilar.Tarih(value, Bicim.TarihSaat);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>
/// Dosya yolunu küçültülmüş, dondurulmuş bir resme çevirir; yol boşsa ya da dosya yoksa null.
/// Göreli (kayıtlı) yollar <see cref="YolBulucu"/> ile tam yola çevrilir.
/// </summary>
public sealed class ResimYoluDonusturucu : IValueConverter
{
    /// <summary>Kayıtlı dosya değerini tam yola çeviren işlev; oturum açılınca atanır.</summary>
    public static Func<string, string?>? YolBulucu { get; set; }

    /// <summary>Çözme genişliği (piksel); 0 ise resim tam boyutta okunur.</summary>
    public int KucultmeGenisligi { get; set; }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var yol = value?.ToString();
        if (string.IsNullOrWhiteSpace(yol)) return null;
        if (!Path.IsPathRooted(yol)) yol = YolBulucu?.Invoke(yol);
        if (yol == null || !File.Exists(yol)) return null;
        try
        {
            var resim = new BitmapImage();
            resim.BeginInit();
            // OnLoad reads the file now and releases it, so the file is never kept locked.
            resim.CacheOption = BitmapCacheOption.OnLoad;
            resim.UriSource = new Uri(yol, UriKind.Absolute);
            if (KucultmeGenisligi > 0) resim.DecodePixelWidth = KucultmeGenisligi;
            resim.EndInit();
            resim.Freeze();
            return resim;
        }
        catch (Exception e) when (e is IOException or NotSupportedException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            // An unreadable or non-image file shows as no picture instead of breaking the row.
            return null;
        }
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Dönüştürücülerin ortak değer okuma yardımcıları.</summary>
internal static class Sayilar
{
    /// <summary>Sayısal nesneyi ya da sayı metnini decimal'e çevirir; okunamazsa null.</summary>
    public static decimal? Ondalik(object? deger) => deger switch
    {
        null => null,
        decimal m => m,
        double d when double.IsFinite(d) => (decimal)d,
        float f when float.IsFinite(f) => (decimal)f,
        long or int or short or byte or ulong or uint or ushort => System.Convert.ToDecimal(deger, CultureInfo.InvariantCulture),
        string s => Ayristir.Ondalik(s),
        _ => null,
    };

    /// <summary>DateTime ya da tarih metnini biçimler; okunamayan metin olduğu gibi, boş değer "—" döner.</summary>
    public static string Tarih(object? deger, Func<DateTime?, string> bicim) => deger switch
    {
        DateTime t => bicim(t),
        DateTimeOffset o => bicim(o.DateTime),
        string s when string.IsNullOrWhiteSpace(s) => "—",
        string s => Ayristir.Tarih(s) is { } t ? bicim(t) : s,
        null => "—",
        _ => deger.ToString() ?? "—",
    };
}
