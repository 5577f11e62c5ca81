using System.Globalization;

namespace ALMERO.Veri;

/// <summary>Alan formüllerinin küçük aritmetik değerlendiricisi: sayılar, alan anahtarları, + - * /,
/// tekli eksi ve parantez. Kod çalıştırmaz; bilinmeyen bir şeyle karşılaşınca <see cref="Hata"/> atar.</summary>
public static class Formul
{
    /// <summary>Formülü değerlendirir. <paramref name="deger"/> bir alan anahtarını sayıya çevirir (boş
    /// değer için <c>null</c>, 0 sayılır; bilinmeyen anahtarda kendisi hata atar). Sıfıra bölmede sonuç
    /// <c>null</c>'dur.</summary>
    public static decimal? Hesapla(string formul, Func<string, decimal?> deger)
    {
        var c = new Cozumleyici(formul, deger);
        var sonuc = c.Toplam();
        c.BoslukAtla();
        if (c.Konum < formul.Length) throw c.Hatali();
        return sonuc;
    }

    private sealed class Cozumleyici(string metin, Func<string, decimal?> deger)
    {
        public int Konum;

        public Hata Hatali() => new($"Formül okunamadı: \"{metin}\" ({Konum + 1}. karakter).");

        public void BoslukAtla()
        {
            while (Konum < metin.Length && char.IsWhiteSpace(metin[Konum])) Konum++;
        }

        private bool Al(char c)
        {
            BoslukAtla();
            if (Konum < metin.Length && metin[Konum] == c) { Konum++; return true; }
            return false;
        }

        // A null operand (division by zero earlier) makes the whole result null.
        public decimal? Toplam()
        {
            var s = Carpim();
            while (true)
            {
                if (Al('+')) { var b = Carpim(); s = s + b; }
                else if (Al('-')) { var b = Carpim(); s = s - b; }
                else return s;
            }
        }

        private decimal? Carpim()
        {
            var s = Tekli();
            while (true)
            {
                if (Al('*')) { var b = Tekli(); s = s * b; }
                else if (Al('/')) { var b = Tekli(); s = b is 0m ? null : s / b; }
                else return s;
            }
        }

        private decimal? Tekli()
        {
            if (Al('-')) return -Tekli();
            if (Al('+')) return Tekli();
            if (Al('('))
            {
                var d = Toplam();
                if (!Al(')')) throw Hatali();
                return d;
            }
            BoslukAtla();
            int bas = Konum;
            if (Konum < metin.Length && (char.IsAsciiDigit(metin[Konum]) || metin[Konum] == '.'))
            {
                while (Konum < metin.Length && (char.IsAsciiDigit(metin[Konum]) || metin[Konum] == '.')) Konum++;
                return decimal.TryParse(metin.AsSpan(bas, Konum - bas), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var sayi)
                    ? sayi : throw Hatali();
            }
            while (Konum < metin.Length && (char.IsAsciiLetterOrDigit(metin[Konum]) || metin[Konum] == '_')) Konum++;
            if (Konum == bas) throw Hatali();
            var ad = metin[bas..Konum];
            return deger(ad) ?? 0m;
        }
    }
}
