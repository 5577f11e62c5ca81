/*
 * Converts raw form input to each field type's stored value and validates it. Donustur trims
 * strings, joins multi-select arrays into comma-separated text, and handles empty input before it
 * branches on a.Tip. It returns the value, an error message and a Desen flag; Desen marks a failed
 * format check, where the converted text is returned instead of null. Types the switch does not
 * handle fall through to a length check. TcknGecerli, VknGecerli and IbanGecerli are the checksum
 * validators used by the switch.
 */
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ALMERO.Veri;

public sealed partial class Motor
{
    /// <summary>Formdan gelen değeri alanın türüne çevirir ve denetler. <c>Desen</c>: hata bir biçim
    /// denetiminden (sağlama, e-posta…); değer yine de çevrilmiş metindir.</summary>
    private (object? Deger, string? Hata, bool Desen) Donustur(AlanTanim a, object? ham)
    {
        if (ham is string s) ham = s.Trim();
        // Empty items are dropped when joining, so ["a", "", "b"] becomes "a,b".
        if (a.Tip == "coklusecim" && ham is IEnumerable liste and not string)
            ham = string.Join(",", liste.Cast<object?>().Select(Cevir.Metin).Where(x => x.Length > 0));
        // Empty input is never an error here: yes/no fields become false and all others become
        // null.
        if (BosDeger(ham)) return (a.Tip == "evethayir" ? false : null, null, false);
        // Desen's default value is this converted text, unless a cleaned form such as the IBAN is
        // passed.
        var metin = Cevir.Metin(ham);
        (object?, string?, bool) Desen(string mesaj, object? deger = null) => (deger ?? metin, mesaj, true);
        switch (a.Tip)
        {
            // Min and Max are checked on the parsed value before rounding, and bounds are shown
            // with up to two decimals.
            case "sayi": case "para": case "ondalik": case "yuzde":
                if (Cevir.OndalikVeyaNull(ham) is not { } m) return (null, "Geçerli bir sayı yazın.", false);
                if (a.Min is { } min && m < min) return (null, $"En az {min.ToString("0.##", Tr.Kultur)} olmalıdır.", false);
                if (a.Max is { } max && m > max) return (null, $"En fazla {max.ToString("0.##", Tr.Kultur)} olabilir.", false);
                return (TipeGoreYuvarla(a, m), null, false);
            case "tarih": case "tarihsaat":
                // "tarih" keeps only the date part, while "tarihsaat" keeps the time too.
                return Cevir.Tarih(ham) is { } t ? (a.Tip == "tarih" ? t.Date : t, null, false) : (null, "Geçerli bir tarih yazın.", false);
            case "saat":
                // The value must be under one day and is stored as hh:mm, so "9:05:30" becomes
                // "09:05".
                return TimeSpan.TryParseExact(metin, [@"h\:mm", @"hh\:mm", @"hh\:mm\:ss"], CultureInfo.InvariantCulture, out var sa) && sa < TimeSpan.FromDays(1)
                    ? (sa.ToString(@"hh\:mm", CultureInfo.InvariantCulture), null, false) : (null, "Geçerli bir saat yazın (SS:DD).", false);
            case "evethayir":
                return (Cevir.Bool(ham), null, false);
            case "kullanici": case "iliski":
                // Zero, negative or non-integer ids are rejected. Only "iliski" fields with a
                // target entity also check that the record exists.
                if (Cevir.TamVeyaNull(ham) is not { } kid || kid <= 0) return (null, "Geçerli bir seçim yapın.", false);
                if (a.Tip == "iliski" && a.Varlik != null && _app.Bul(a.Varlik, kid) is null) return (null, "Seçilen kayıt bulunamadı.", false);
                return (kid, null, false);
            case "secim":
                // Options are enforced only when the field defines any, and each comma-separated
                // item must be a key.
                return a.Secenekler is { Count: > 0 } sc && !sc.ContainsKey(metin) ? (null, "Geçerli bir seçim yapın.", false) : (metin, null, false);
            case "coklusecim":
                return a.Secenekler is { Count: > 0 } cs && metin.Split(',').Any(x => !cs.ContainsKey(x)) ? (null, "Geçerli bir seçim yapın.", false) : (metin, null, false);
            case "eposta":
                return EpostaDeseni().IsMatch(metin) ? (metin, null, false) : Desen("Geçerli bir e-posta adresi yazın.");
            case "telefon":
                // Only ASCII digits are counted, so spaces, dashes or a leading "+" do not affect
                // the 7–15 check.
                var rakam = metin.Count(char.IsAsciiDigit);
                return rakam is >= 7 and <= 15 ? (Alan.TelefonCoz(metin), null, false) : Desen("Geçerli bir telefon numarası yazın.");
            case "renk":
                return RenkDeseni().IsMatch(metin) ? (metin.ToLowerInvariant(), null, false) : Desen("Geçerli bir renk yazın (#rrggbb).");
            case "tckn":
                return TcknGecerli(metin) ? (metin, null, false) : Desen("Geçerli bir T.C. kimlik numarası yazın.");
            case "vkn":
                return VknGecerli(metin) ? (metin, null, false) : Desen("Geçerli bir vergi numarası yazın.");
            case "vkn_tckn":
                // A 10-character value is checked as VKN, and every other length as TCKN.
                return (metin.Length == 10 ? VknGecerli(metin) : TcknGecerli(metin)) ? (metin, null, false) : Desen("Geçerli bir vergi ya da T.C. kimlik numarası yazın.");
            case "iban":
                // Whitespace is removed and letters are uppercased before validation, and this
                // cleaned form is returned even when the check fails.
                var iban = new string(metin.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
                return IbanGecerli(iban) ? (iban, null, false) : Desen("Geçerli bir IBAN yazın.", iban);
            case "plaka":
                // Province codes 01–81 are accepted and the output is normalized with single
                // spaces, so "34abc123" becomes "34 ABC 123".
                var p = PlakaDeseni().Match(metin.ToUpper(Tr.Kultur));
                return p.Success ? ($"{p.Groups[1].Value} {p.Groups[2].Value} {p.Groups[3].Value}", null, false) : Desen("Geçerli bir plaka yazın (34 ABC 123).");
        }
        // Remaining types are plain text, and an Uzunluk of null or 0 means no length limit.
        int enFazla = a.Uzunluk ?? 0;
        if (enFazla > 0 && metin.Length > enFazla) return (null, $"En fazla {enFazla} karakter yazılabilir.", false);
        return (metin, null, false);
    }

    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]{2,}$")]
    private static partial Regex EpostaDeseni();

    [GeneratedRegex(@"^#[0-9a-fA-F]{6}$")]
    private static partial Regex RenkDeseni();

    [GeneratedRegex(@"^(0[1-9]|[1-7][0-9]|8[01])\s*([A-Z]{1,3})\s*([0-9]{2,5})$")]
    private static partial Regex PlakaDeseni();

    /// <summary>T.C. kimlik numarası: 11 hane, ilki 0 değil, 10. ve 11. hane sağlama.</summary>
    internal static bool TcknGecerli(string s)
    {
        if (s.Length != 11 || !s.All(char.IsAsciiDigit) || s[0] == '0') return false;
        var d = s.Select(c => c - '0').ToArray();
        int tek = d[0] + d[2] + d[4] + d[6] + d[8], cift = d[1] + d[3] + d[5] + d[7];
        // Digit 10 is (7 × sum of digits 1,3,5,7,9 − sum of digits 2,4,6,8) mod 10; adding 10
        // before the second mod keeps a negative difference in 0–9. Digit 11 is the sum of the
        // first ten digits mod 10.
        return d[9] == ((tek * 7 - cift) % 10 + 10) % 10 && d[10] == d.Take(10).Sum() % 10;
    }

    /// <summary>Vergi kimlik numarası: 10 hane, son hane sağlama.</summary>
    internal static bool VknGecerli(string s)
    {
        if (s.Length != 10 || !s.All(char.IsAsciiDigit)) return false;
        int toplam = 0;
        for (int i = 0; i < 9; i++)
        {
            // Each of the first nine digits is shifted by its position, weighted by a power of two
            // reduced mod 9, and a 9 stays 9. The last digit must bring the total up to a multiple
            // of 10.
            int t = (s[i] - '0' + 9 - i) % 10;
            toplam += t == 9 ? 9 : t * (1 << (9 - i)) % 9;
        }
        return s[9] - '0' == (10 - toplam % 10) % 10;
    }

    /// <summary>IBAN: ülke kodu, mod-97 sağlaması; TR için 26 karakter.</summary>
    internal static bool IbanGecerli(string s)
    {
        // Accepts 15–34 ASCII letters or digits, with two uppercase letters followed by two digits
        // at the start.
        if (s.Length is < 15 or > 34 || !char.IsAsciiLetterUpper(s[0]) || !char.IsAsciiLetterUpper(s[1])
            || !char.IsAsciiDigit(s[2]) || !char.IsAsciiDigit(s[3]) || !s.All(char.IsAsciiLetterOrDigit)) return false;
        if (s.StartsWith("TR", StringComparison.Ordinal) && s.Length != 26) return false;
        int kalan = 0;
        // The first four characters are moved to the end and letters become two-digit numbers
        // (A=10 … Z=35). The remainder is built digit by digit mod 97 so no large integer is
        // needed, and the IBAN is valid only when it ends at 1.
        foreach (var c in s[4..] + s[..4])
            foreach (var r in char.IsAsciiDigit(c) ? (c - '0').ToString(CultureInfo.InvariantCulture) : (c - 'A' + 10).ToString(CultureInfo.InvariantCulture))
                kalan = (kalan * 10 + (r - '0')) % 97;
        return kalan == 1;
    }
}
