using System.Collections;
using System.Globalization;

namespace ALMERO.Veri;

/// <summary>Alan değerlerinin gösterimi ve girdiden okunması, türe göre.</summary>
public static class Alan
{
    /// <summary>Değerin ekranda gösterilen metni; boş değer için "".</summary>
    public static string Goster(AlanTanim a, object? deger, Uygulama app, Kayit? kayit = null)
    {
        if (Cevir.NullVeyaBos(deger)) return "";
        switch (a.Tip)
        {
            case "para":
                return Cevir.OndalikVeyaNull(deger) is { } p
                    ? Tr.ParaBicim(p, kayit is null ? a.Simge ?? "₺" : ParaSimgesi(a, kayit)) : Cevir.Metin(deger);
            case "sayi":
            case "ondalik":
                if (Cevir.OndalikVeyaNull(deger) is not { } s) return Cevir.Metin(deger);
                var sayi = a.BinlikAyrac ? Tr.SayiBicim(s, a.EtkinBasamak)
                    : s.ToString("F" + a.EtkinBasamak, Tr.Kultur);
                return string.IsNullOrEmpty(a.Birim) ? sayi : sayi + " " + a.Birim;
            case "yuzde":
                return Cevir.OndalikVeyaNull(deger) is { } y ? "%" + Tr.SayiBicim(y, a.EtkinBasamak) : Cevir.Metin(deger);
            case "tarih": return Tr.TarihBicim(deger) is { Length: > 0 } t ? t : Cevir.Metin(deger);
            case "tarihsaat": return Tr.TarihSaatBicim(deger) is { Length: > 0 } ts ? ts : Cevir.Metin(deger);
            case "saat": return deger is DateTime st ? st.ToString("HH:mm", Tr.Kultur) : Cevir.Metin(deger);
            case "evethayir": return Cevir.Bool(deger) ? "Evet" : "Hayır";
            case "secim":
                var k = Cevir.Metin(deger);
                return a.Secenekler is not null && a.Secenekler.TryGetValue(k, out var etiket) ? etiket : k;
            case "coklusecim":
                return string.Join(", ", Parcalar(deger).Select(x =>
                    a.Secenekler is not null && a.Secenekler.TryGetValue(x, out var e) ? e : x));
            case "kullanici":
                return Cevir.TamVeyaNull(deger) is { } u ? app.KullaniciAdi(u) : Cevir.Metin(deger);
            case "iliski":
                return Cevir.TamVeyaNull(deger) is { } id && a.Varlik is not null ? app.GorunumAdi(a.Varlik, id) : Cevir.Metin(deger);
            case "dosya":
            case "resim": return DosyaAdi(Cevir.Metin(deger));
            case "telefon": return Tr.TelefonBicim(Cevir.Metin(deger));
            case "iban": return IbanBicim(Cevir.Metin(deger));
            default: return Cevir.Metin(deger);
        }
    }

    /// <summary>Girilen metni ya da ham değeri alanın türündeki değere çevirir; boş girdi null olur.</summary>
    public static object? GirdidenAl(AlanTanim a, object? deger)
    {
        if (deger is IEnumerable<string> liste && a.Tip == "coklusecim")
            return liste.Any() ? string.Join(",", liste) : null;
        if (Cevir.NullVeyaBos(deger)) return null;
        var metin = deger as string;
        switch (a.Tip)
        {
            case "sayi": return Cevir.OndalikVeyaNull(deger) is { } s ? (object)(long)decimal.Round(s, MidpointRounding.AwayFromZero) : null;
            case "para":
            case "ondalik":
            case "yuzde":
                return metin is null ? Cevir.OndalikVeyaNull(deger)
                    : Cevir.OndalikVeyaNull(metin.Replace("₺", "").Replace("%", "").Replace(a.Simge ?? "₺", "").Trim());
            case "tarih": return Cevir.Tarih(deger)?.Date;
            case "tarihsaat": return Cevir.Tarih(deger);
            case "saat":
                if (deger is DateTime zt) return zt.ToString("HH:mm", CultureInfo.InvariantCulture);
                return TimeSpan.TryParse(Cevir.Metin(deger).Trim(), CultureInfo.InvariantCulture, out var ts)
                    ? new DateTime(1, 1, 1).Add(ts).ToString("HH:mm", CultureInfo.InvariantCulture) : Cevir.Metin(deger).Trim();
            case "evethayir": return Cevir.Bool(deger);
            case "kullanici":
            case "iliski": return Cevir.TamVeyaNull(deger) is > 0 and var id ? id : null;
            case "coklusecim": return string.Join(",", Parcalar(deger));
            case "telefon": return TelefonCoz(Cevir.Metin(deger));
            case "iban": return new string(Cevir.Metin(deger).Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
            case "tckn":
            case "vkn":
            case "vkn_tckn": return new string(Cevir.Metin(deger).Where(char.IsDigit).ToArray());
            case "plaka": return string.Join(" ", Cevir.Metin(deger).Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToUpper(Tr.Kultur);
            case "eposta": return Cevir.Metin(deger).Trim().ToLowerInvariant();
            case "renk": return Cevir.Metin(deger).Trim().ToLowerInvariant();
            default: return metin is null ? deger : metin.Trim();
        }
    }

    /// <summary>Dörderli gruplanmış IBAN, "TR12 3456 …".</summary>
    public static string IbanBicim(string iban)
    {
        var duz = new string((iban ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        return string.Join(" ", Enumerable.Range(0, (duz.Length + 3) / 4).Select(i => duz.Substring(i * 4, Math.Min(4, duz.Length - i * 4))));
    }

    /// <summary>Saklanan yoldan gösterilen dosya adı.</summary>
    public static string DosyaAdi(string yol)
    {
        if (string.IsNullOrEmpty(yol)) return "";
        var i = yol.LastIndexOfAny(['/', '\\']);
        return i < 0 ? yol : yol[(i + 1)..];
    }

    /// <summary>Para alanının simgesi: kayıttaki döviz alanından, yoksa alanın simgesi ya da "₺".</summary>
    public static string ParaSimgesi(AlanTanim a, Kayit kayit)
    {
        var doviz = a.DovizAlani is null ? null : Cevir.MetinVeyaNull(kayit[a.DovizAlani])?.Trim();
        return doviz?.ToUpperInvariant() switch
        {
            null or "" => a.Simge ?? "₺",
            "TRY" or "TL" => "₺",
            "USD" => "$",
            "EUR" => "€",
            "GBP" => "£",
            _ => doviz,
        };
    }

    /// <summary>KVKK maskesi: ilk ve son karakter kalır, arası yıldız; boş değer null kalır.</summary>
    public static object? Maskele(AlanTanim a, object? deger)
    {
        if (Cevir.NullVeyaBos(deger)) return null;
        var m = Cevir.Metin(deger).Trim();
        if (m.Length <= 2) return new string('*', m.Length);
        return m[0] + new string('*', Math.Min(m.Length - 2, 8)) + m[^1];
    }

    /// <summary>Saklamak için telefon: yalnız rakamlar, Türkiye numaraları başında 0 ile 11 hane.</summary>
    public static string TelefonCoz(string tel)
    {
        var r = new string((tel ?? "").Where(char.IsDigit).ToArray());
        if (r.Length == 12 && r.StartsWith("90", StringComparison.Ordinal)) r = r[2..];
        if (r.Length == 10 && r[0] != '0') r = "0" + r;
        return r.Length == 0 ? (tel ?? "").Trim() : r;
    }

    private static IEnumerable<string> Parcalar(object? deger) => deger switch
    {
        null => [],
        string s => s.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
        IEnumerable e => e.Cast<object?>().Select(Cevir.Metin).Where(x => x.Length > 0),
        _ => [Cevir.Metin(deger)],
    };
}
