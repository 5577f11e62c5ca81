/*
 * Exports entity lists, reports, plain tables and import templates to .xlsx, and imports rows from
 * .xlsx or CSV back into an entity. Export methods build a ClosedXML workbook, write a header row
 * through BaslikYaz and cells through type-aware helpers, then hand off to Kaydet, which freezes
 * the header, sizes columns and saves. Import runs in order: DosyaOku turns the file into headers
 * and equal-width string rows, Eslestir maps headers to importable fields, Onizle validates every
 * row without writing, and IceAktar writes the valid rows through the form's own preparation and
 * save. Onizle and IceAktar both reset the shared _aramalar lookup cache, so lookups are reused
 * only within one run. IceAktar keeps the failed rows' original cells so HataRaporuYaz can write
 * them out for correction.
 */
using System.Globalization;
using System.Text;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;

namespace ALMERO.Veri;

/// <summary>İçe aktarmanın bir satırı: kaynaktaki satır numarası, alan başına aktarılacak değer ve varsa hata.</summary>
public sealed class IceAktarmaSatiri
{
    /// <summary>Excel'deki satır numarası (ilk veri satırı 2).</summary>
    public int SatirNo { get; init; }
    /// <summary>Eşleşen her alan için aktarılacak değer, <c>Alan.GirdidenAl</c>'ın okuduğu metin olarak;
    /// çevrilemeyen hücrede dosyadaki metin.</summary>
    public IReadOnlyDictionary<string, string?> Veri { get; init; } = new Dictionary<string, string?>();
    /// <summary>Satır aktarılamazsa nedeni; geçerliyse <c>null</c>.</summary>
    public string? Hata { get; init; }
}

/// <summary>Yazmadan yapılan doğrulamanın sonucu; sayılar dosyanın tamamı içindir.</summary>
public sealed class IceAktarmaOnizlemesi
{
    /// <summary>Geçerli eşleşme: sütun sırası → alan anahtarı.</summary>
    public IReadOnlyDictionary<int, string> Eslesme { get; init; } = new Dictionary<int, string>();
    /// <summary>
    /// Non-blank data rows only; GecerliSatir is computed as ToplamSatir minus HataliSatir, so the
    /// two always add up to this.
    /// </summary>
    public int ToplamSatir { get; init; }
    public int GecerliSatir { get; init; }
    public int HataliSatir { get; init; }
    /// <summary>Dosyada sütunu olmayan zorunlu alanlar.</summary>
    public IReadOnlyList<AlanTanim> EksikZorunluAlanlar { get; init; } = [];
    /// <summary>Aktarılmayacak (eşleşmeyen) sütun başlıkları.</summary>
    public IReadOnlyList<string> EslesmeyenSutunlar { get; init; } = [];
    /// <summary>İlk satırlar, doğrulanmış olarak.</summary>
    public IReadOnlyList<IceAktarmaSatiri> Satirlar { get; init; } = [];
}

/// <summary>İçe aktarmanın sonucu.</summary>
public sealed class IceAktarmaSonucu
{
    /// <summary>Tek satırlık özet.</summary>
    public string Ozet { get; init; } = "";
    /// <summary>Atlanan her satır için "Satır n: neden".</summary>
    public IReadOnlyList<string> Hatalar { get; init; } = [];
    /// <summary>Yazılan kayıt sayısı.</summary>
    public int Aktarilan { get; init; }

    /// <summary>
    /// Header texts and failed rows with their original cells, kept for HataRaporuYaz; being
    /// internal, only this assembly can fill or read them.
    /// </summary>
    internal IReadOnlyList<string> Basliklar { get; init; } = [];
    internal IReadOnlyList<(int SatirNo, string Hata, string[] Degerler)> HataliSatirlar { get; init; } = [];
}

/// <summary>Excel (.xlsx) ve CSV dışa/içe aktarma. İçe aktarılan satırlar form ile aynı yoldan
/// (<c>Motor.FormKaydet</c>) yazılır, böylece aynı doğrulamadan geçer.</summary>
public sealed class ExcelHizmeti
{
    private readonly Uygulama _app;
    /// <summary>
    /// Cache for user and relation lookups, keyed by field key plus normalized text; each value is
    /// either the found id or a Bulunamadi. Onizle and IceAktar replace it with a fresh dictionary,
    /// so results never carry over between runs.
    /// </summary>
    private Dictionary<string, object> _aramalar = new(StringComparer.Ordinal);

    public ExcelHizmeti(Uygulama app) => _app = app;

    // ── Dışa aktarma ──────────────────────────────────────

    /// <summary>Başlık satırı ve türüne göre yazılmış hücrelerle tek sayfalık bir .xlsx yazar.</summary>
    public void TabloAktar(string dosya, string sayfaAdi, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<object?>> satirlar)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add(SayfaAdi(sayfaAdi));
        BaslikYaz(ws, 1, basliklar);
        // Data starts on row 2 under the header; each row writes only as many cells as it has, so
        // a short row leaves its trailing cells empty.
        var r = 2;
        foreach (var satir in satirlar)
        {
            for (var c = 0; c < satir.Count; c++) HucreYaz(ws.Cell(r, c + 1), satir[c]);
            r++;
        }
        Kaydet(wb, ws, basliklar.Count, dosya);
    }

    /// <summary>Listeyi ekrandaki süzgeç ve sırayla, sayfalamasız (.xlsx) yazar; alt satırda toplamlar.
    /// Yazılan kayıt sayısını döndürür.</summary>
    public int ListeAktar(string varlik, string dosya, ListeIstegi istek)
    {
        // Read permission is checked before any listing or file work, so an unauthorized call
        // creates no file.
        if (!_app.Kimlik.Izin(varlik, "oku")) throw new Hata(Kimlik.YetkiYok);
        var t = _app.Varlik(varlik);
        var sonuc = _app.Listele(varlik, istek);
        // Every field of the entity is exported in definition order; column 1 holds the record id,
        // so field i lands in column i + 2.
        var alanlar = t.Alanlar.Values.ToList();

        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add(SayfaAdi(t.Baslik));
        BaslikYaz(ws, 1, ["No", .. alanlar.Select(a => a.Etiket)]);
        var r = 2;
        foreach (var k in sonuc.Satirlar)
        {
            ws.Cell(r, 1).Value = k.Id;
            for (var i = 0; i < alanlar.Count; i++) AlanYaz(ws.Cell(r, i + 2), alanlar[i], k);
            r++;
        }
        // The totals row comes directly after the last record and only when the listing returned
        // totals; each total goes under its own field's column with that field's number format.
        if (sonuc.Toplamlar.Count > 0)
        {
            ws.Cell(r, 1).Value = "Toplam";
            for (var i = 0; i < alanlar.Count; i++)
                if (sonuc.Toplamlar.TryGetValue(alanlar[i].Anahtar, out var toplam))
                {
                    var h = ws.Cell(r, i + 2);
                    h.Value = (double)toplam;
                    h.Style.NumberFormat.Format = SayiBicimi(alanlar[i]);
                }
            ws.Row(r).Style.Font.Bold = true;
        }
        // Column count for sizing is the fields plus the id column.
        Kaydet(wb, ws, alanlar.Count + 1, dosya);
        IslemYaz("disa", varlik, Path.GetFileName(dosya) + " · " + sonuc.Satirlar.Count + " kayıt");
        return sonuc.Satirlar.Count;
    }

    /// <summary>Rapor sonucunu (.xlsx) yazar: başlık, dönem, tablo ve toplam satırı.</summary>
    public void RaporAktar(RaporSonucu r, string dosya)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add(SayfaAdi(r.Rapor.Baslik));
        ws.Cell(1, 1).Value = r.Rapor.Baslik;
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(1, 1).Style.Font.FontSize = 14;
        // Row 2 holds the period or "Tüm kayıtlar"; row 3 stays empty and the table header goes on
        // row 4.
        ws.Cell(2, 1).Value = r.TarihFiltreli ? Tr.TarihBicim(r.Bas) + " – " + Tr.TarihBicim(r.Bit) : "Tüm kayıtlar";
        var basliklar = r.Basliklar.ToList();
        BaslikYaz(ws, 4, basliklar);
        var satir = 5;
        foreach (var s in r.Satirlar)
        {
            ws.Cell(satir, 1).Value = s.GrupEtiketi;
            var c = 2;
            // Column 1 takes the group label; each formatted text goes from column 2 on and is
            // turned back into a number where it parses.
            foreach (var m in s.Metinler) MetinSayiYaz(ws.Cell(satir, c++), m);
            satir++;
        }
        if (r.Satirlar.Count > 0)
        {
            ws.Cell(satir, 1).Value = "Toplam";
            for (var i = 0; i < r.ToplamMetinleri.Count; i++)
            {
                var h = ws.Cell(satir, i + 2);
                // A numeric total is written as a real number: a whole value such as 1500 gets
                // "#,##0", and 12.5 gets "#,##0.00". Where no numeric total exists at that index,
                // the formatted total text is used instead.
                if (i < r.Toplamlar.Count && r.Toplamlar[i] is { } toplam)
                {
                    h.Value = (double)toplam;
                    h.Style.NumberFormat.Format = toplam == decimal.Truncate(toplam) ? "#,##0" : "#,##0.00";
                }
                else MetinSayiYaz(h, r.ToplamMetinleri[i]);
            }
            ws.Row(satir).Style.Font.Bold = true;
        }
        // Freezing and width measuring start at the header on row 4, not row 1.
        Kaydet(wb, ws, basliklar.Count, dosya, baslikSatiri: 4);
        IslemYaz("disa", null, Path.GetFileName(dosya) + " · " + r.Rapor.Baslik + " raporu");
    }

    /// <summary>Boş içe aktarma şablonu: her aktarılabilir alan için bir başlık; zorunlular "*" ile.</summary>
    public void SablonOlustur(string varlik, string dosya)
    {
        var t = _app.Varlik(varlik);
        var alanlar = IceAktarilacakAlanlar(varlik);
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add(SayfaAdi(t.Baslik));
        // The " *" marker on required fields is dropped by Normal, so a filled template's headers
        // still match their fields in Eslestir.
        BaslikYaz(ws, 1, alanlar.Select(a => a.Etiket + (a.Zorunlu ? " *" : "")).ToList());
        for (var i = 0; i < alanlar.Count; i++)
            if (Ipucu(alanlar[i]) is { } ipucu) ws.Cell(1, i + 1).CreateComment().AddText(ipucu);
        Kaydet(wb, ws, alanlar.Count, dosya);
    }

    // ── Dosya okuma ───────────────────────────────────────

    /// <summary>.xlsx (ilk sayfa), .csv ya da .txt okur: ilk satır başlık, gerisi veri. Aradaki boş satırlar
    /// listede kalır (aktarma onları atlar), böylece satır numaraları sayfadakilerle aynıdır.
    /// CSV'de ayraç (<c>;</c>, <c>,</c>, sekme) ve kodlama (UTF-8 / Windows-1254) kendiliğinden bulunur.
    /// Hatalar <see cref="IOException"/>, <see cref="InvalidDataException"/>,
    /// <see cref="UnauthorizedAccessException"/> ya da <see cref="ArgumentException"/> olarak gelir.</summary>
    public static (List<string> Basliklar, List<string[]> Satirlar) DosyaOku(string dosya)
    {
        var uzanti = Path.GetExtension(dosya).ToLowerInvariant();
        var tablo = uzanti switch
        {
            ".xlsx" or ".xlsm" => XlsxOku(dosya),
            ".csv" or ".txt" => CsvOku(dosya),
            _ => throw new ArgumentException("Bu dosya türü okunamaz (" + uzanti + "); .xlsx, .csv ya da .txt seçin."),
        };
        // Leading and trailing blank rows are dropped while inner ones are kept; the double
        // Reverse trims the tail with SkipWhile.
        tablo = tablo.SkipWhile(BosSatir).Reverse().SkipWhile(BosSatir).Reverse().ToList();
        // An empty or all-blank file yields no headers and no rows, not an exception.
        if (tablo.Count == 0) return ([], []);
        // Width is the longest row, so a data row wider than the header gets empty header names
        // for its extra columns.
        var genislik = tablo.Max(s => s.Length);
        var basliklar = Enumerable.Range(0, genislik).Select(i => i < tablo[0].Length ? tablo[0][i].Trim() : "").ToList();
        // Shorter rows are padded with empty strings; with width 4, a 2-cell row gets two ""
        // cells. After this, every row has exactly genislik cells.
        var satirlar = tablo.Skip(1).Select(s => s.Length == genislik ? s : [.. s, .. Enumerable.Repeat("", genislik - s.Length)]).ToList();
        return (basliklar, satirlar);
    }

    /// <summary>
    /// A zero-length array also counts as blank, since All is true on an empty sequence.
    /// </summary>
    public static bool BosSatir(string[] satir) => satir.All(string.IsNullOrWhiteSpace);

    private static List<string[]> XlsxOku(string dosya)
    {
        try
        {
            // Shared read, so a file still open in Excel can be read.
            using var akis = new FileStream(dosya, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var wb = new XLWorkbook(akis);
            var ws = wb.Worksheets.FirstOrDefault();
            // RangeUsed is null for a sheet with no used cells, which returns an empty table.
            var alan = ws?.RangeUsed();
            if (ws == null || alan == null) return [];
            // Only the used rectangle is read, so empty rows or columns before it are not
            // represented; an empty row inside it becomes an all-empty array.
            int ilkSatir = alan.FirstRow().RowNumber(), sonSatir = alan.LastRow().RowNumber();
            int ilkSutun = alan.FirstColumn().ColumnNumber(), sonSutun = alan.LastColumn().ColumnNumber();
            var liste = new List<string[]>();
            for (var r = ilkSatir; r <= sonSatir; r++)
            {
                var satir = new string[sonSutun - ilkSutun + 1];
                for (var c = ilkSutun; c <= sonSutun; c++) satir[c - ilkSutun] = HucreMetni(ws.Cell(r, c));
                liste.Add(satir);
            }
            return liste;
        }
        catch (Exception ex) when (ex is not (IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or InvalidOperationException))
        {
            throw new InvalidDataException("Dosya Excel (.xlsx) biçiminde okunamadı: " + ex.Message, ex);
        }
    }

    private static string HucreMetni(IXLCell h)
    {
        // Formulas are read from the value Excel saved, not recalculated.
        var d = h.HasFormula ? h.CachedValue : h.Value;
        // Numbers are written invariant, without grouping and with up to 15 decimals: 1234.5 gives
        // "1234.5" and 3.0 gives "3". Dates without a time part give yyyy-MM-dd. Booleans give
        // Evet or Hayır, which the evethayir conversion accepts back. Blank and error cells give
        // an empty string.
        return d.Type switch
        {
            XLDataType.Text => d.GetText(),
            XLDataType.Number => d.GetNumber().ToString("0.###############", CultureInfo.InvariantCulture),
            XLDataType.Boolean => d.GetBoolean() ? "Evet" : "Hayır",
            XLDataType.DateTime => d.GetDateTime() is var t && t.TimeOfDay == TimeSpan.Zero
                ? t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : t.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            XLDataType.TimeSpan => d.GetTimeSpan().ToString(@"hh\:mm", CultureInfo.InvariantCulture),
            _ => "",
        };
    }

    private static List<string[]> CsvOku(string dosya)
    {
        byte[] bayt;
        // The whole file is read into memory under shared read, so encoding detection in Coz sees
        // every byte.
        using (var akis = new FileStream(dosya, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var bellek = new MemoryStream())
        {
            akis.CopyTo(bellek);
            bayt = bellek.ToArray();
        }
        var metin = Coz(bayt);
        var ayrac = ';';
        // Excel's "sep=;" first line names the separator.
        if (metin.StartsWith("sep=", StringComparison.OrdinalIgnoreCase) && metin.Length > 4)
        {
            ayrac = metin[4];
            var son = metin.IndexOf('\n');
            metin = son < 0 ? "" : metin[(son + 1)..];
        }
        else ayrac = AyracBul(metin);

        var tablo = new List<string[]>();
        var satir = new List<string>();
        var hucre = new StringBuilder();
        // tirnakta is true while inside a quoted cell. tirnakliydi marks that the current cell was
        // quoted, so its surrounding spaces are kept.
        bool tirnakta = false, tirnakliydi = false;
        // Closes the current cell: unquoted text is trimmed, and a leading apostrophe before =, +,
        // - or @ is removed, so "'=A1" becomes "=A1".
        void HucreBitir()
        {
            var s = hucre.ToString();
            if (!tirnakliydi) s = s.Trim();
            // Undo the formula guard that the program's own CSV export adds.
            if (s.Length > 1 && s[0] == '\'' && s[1] is '=' or '+' or '-' or '@') s = s[1..];
            satir.Add(s);
            hucre.Clear();
            tirnakliydi = false;
        }
        for (var i = 0; i < metin.Length; i++)
        {
            var c = metin[i];
            // Inside quotes, a doubled quote adds one literal quote and a lone quote ends the
            // quoted part, so "a""b" reads as a"b. Separators and newlines here stay in the cell.
            if (tirnakta)
            {
                if (c != '"') hucre.Append(c);
                else if (i + 1 < metin.Length && metin[i + 1] == '"') { hucre.Append('"'); i++; }
                else tirnakta = false;
            }
            else if (c == '"' && hucre.ToString().Trim().Length == 0) { hucre.Clear(); tirnakta = tirnakliydi = true; }
            else if (c == ayrac) HucreBitir();
            else if (c is '\r' or '\n')
            {
                // CRLF counts as one line end; a lone CR or LF also ends the row.
                if (c == '\r' && i + 1 < metin.Length && metin[i + 1] == '\n') i++;
                HucreBitir();
                tablo.Add([.. satir]);
                satir.Clear();
            }
            else hucre.Append(c);
        }
        if (tirnakta) throw new InvalidDataException("CSV dosyasında kapanmamış bir tırnak var.");
        // A last line without a trailing newline is still added, while a file ending in a newline
        // adds no extra empty row.
        if (hucre.Length > 0 || satir.Count > 0)
        {
            HucreBitir();
            tablo.Add([.. satir]);
        }
        return tablo;
    }

    private static string Coz(byte[] b)
    {
        // Byte-order marks are checked first: UTF-8, then UTF-16 little-endian, then big-endian,
        // each skipped before decoding.
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return Encoding.UTF8.GetString(b, 3, b.Length - 3);
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode.GetString(b, 2, b.Length - 2);
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
        // The UTF-8 decoder is built to throw on invalid bytes, which is what triggers the
        // fallback below.
        try { return new UTF8Encoding(false, true).GetString(b); }
        catch (DecoderFallbackException)
        {
            // Not UTF-8: Turkish Excel saves CSV in the Windows Turkish code page.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1254).GetString(b);
        }
    }

    /// <summary>
    /// Only the first line outside quotes is counted, and quotes toggle counting off, so separators
    /// inside a quoted header are ignored. For example, "a;b;c,d" counts ';' twice and ',' once,
    /// giving ';'. A line with none of the three gives all zeros and falls to the tie rule.
    /// </summary>
    private static char AyracBul(string metin)
    {
        var sayac = new Dictionary<char, int> { [';'] = 0, ['\t'] = 0, [','] = 0 };
        var tirnakta = false;
        foreach (var c in metin)
        {
            if (c == '"') tirnakta = !tirnakta;
            else if (!tirnakta && c is '\r' or '\n') break;
            else if (!tirnakta && sayac.ContainsKey(c)) sayac[c]++;
        }
        // Ties go to ';' (the program's own format), then tab, then ','.
        return sayac.OrderByDescending(k => k.Value).First().Key;
    }

    // ── İçe aktarma ───────────────────────────────────────

    /// <summary>İçe aktarılabilen alanlar: formda düzenlenen, dosya/resim/otomatik numara olmayanlar.</summary>
    public IReadOnlyList<AlanTanim> IceAktarilacakAlanlar(string varlik) => _app.Varlik(varlik).Alanlar.Values
        .Where(a => a.FormdaDuzenlenir && a.Tip is not ("dosya" or "resim" or "otomatik_no")
                    && (!a.RolKisitli || _app.Kimlik.AlaniDuzenler(a, true)))
        .ToList();

    /// <summary>Başlıkları alan etiketi ya da anahtarıyla eşleştirir (büyük/küçük harf ve Türkçe harf
    /// farkı gözetilmez); her alan bir kez kullanılır.</summary>
    public Dictionary<int, string> Eslestir(string varlik, IReadOnlyList<string> basliklar)
    {
        var alanlar = IceAktarilacakAlanlar(varlik);
        var sonuc = new Dictionary<int, string>();
        for (var i = 0; i < basliklar.Count; i++)
        {
            // Matching compares normalized forms, so "Müşteri Adı *" and "musteri adi" are equal.
            var b = Normal(basliklar[i]);
            if (b.Length == 0) continue;
            // Takes the first field in definition order whose label or key matches and that no
            // earlier column has claimed. With two "Ad" columns, column 0 is mapped and column 1
            // stays unmatched.
            var a = alanlar.FirstOrDefault(a => !sonuc.ContainsValue(a.Anahtar) && (Normal(a.Etiket) == b || Normal(a.Anahtar) == b));
            if (a != null) sonuc[i] = a.Anahtar;
        }
        return sonuc;
    }

    /// <summary>Yazmadan doğrular: sayılar tüm satırlar için, ayrıntı ilk <paramref name="enFazla"/> satır için.</summary>
    public IceAktarmaOnizlemesi Onizle(string varlik, IReadOnlyList<string> basliklar, IReadOnlyList<string[]> satirlar,
        int enFazla, IReadOnlyDictionary<int, string> eslesme)
    {
        // A fresh cache per preview, so lookups reflect the current users and records.
        _aramalar = new(StringComparer.Ordinal);
        var t = _app.Varlik(varlik);
        var alanlar = IceAktarilacakAlanlar(varlik);
        // The caller's mapping is filtered to in-range columns and importable fields, so entries
        // for columns or fields that no longer fit are dropped silently.
        var gecerli = GecerliEslesme(alanlar, basliklar, eslesme);
        var eksik = EksikZorunlu(alanlar, gecerli);
        var ilk = new List<IceAktarmaSatiri>();
        int toplam = 0, hatali = 0;
        for (var i = 0; i < satirlar.Count; i++)
        {
            // Blank rows are neither counted nor shown, but i still advances, so later row numbers
            // keep matching the sheet.
            if (BosSatir(satirlar[i])) continue;
            toplam++;
            var (veri, degerler, hata) = SatirHazirla(alanlar, gecerli, eksik, satirlar[i]);
            // The import's own validation, without writing, so each row gets the verdict the import gives.
            hata ??= SatirKaydet(t, degerler, false);
            if (hata != null) hatali++;
            // Only the first enFazla rows are kept for display, while counting continues through
            // the whole file. Index 0 is the row under the header on row 1, hence the + 2.
            if (ilk.Count < enFazla) ilk.Add(new IceAktarmaSatiri { SatirNo = i + 2, Veri = veri, Hata = hata });
        }
        return new IceAktarmaOnizlemesi
        {
            Eslesme = gecerli,
            ToplamSatir = toplam,
            GecerliSatir = toplam - hatali,
            HataliSatir = hatali,
            EksikZorunluAlanlar = eksik,
            EslesmeyenSutunlar = basliklar.Where((b, i) => !string.IsNullOrWhiteSpace(b) && !gecerli.ContainsKey(i)).ToList(),
            Satirlar = ilk,
        };
    }

    /// <summary>Geçerli satırları yeni kayıt olarak yazar, hatalıları atlar; <c>ice</c> olarak kaydedilir.</summary>
    public IceAktarmaSonucu IceAktar(string varlik, IReadOnlyList<string> basliklar, IReadOnlyList<string[]> satirlar,
        IReadOnlyDictionary<int, string> eslesme)
    {
        var t = _app.Varlik(varlik);
        // Both write permission and a writable entity are required; either failing throws before
        // any row is touched.
        if (!_app.Kimlik.Izin(varlik, "yaz") || t.SaltOkunur) throw new Hata(Kimlik.YetkiYok);
        _aramalar = new(StringComparer.Ordinal);
        var alanlar = IceAktarilacakAlanlar(varlik);
        var gecerli = GecerliEslesme(alanlar, basliklar, eslesme);
        // An empty mapping stops the import. Missing required fields don't stop it but make every
        // row fail in SatirHazirla.
        if (gecerli.Count == 0) throw new Hata("Hiçbir sütun bir alanla eşleştirilmedi.");
        var eksik = EksikZorunlu(alanlar, gecerli);

        var hatalar = new List<(int, string, string[])>();
        var aktarilan = 0;
        for (var i = 0; i < satirlar.Count; i++)
        {
            if (BosSatir(satirlar[i])) continue;
            var (_, degerler, hata) = SatirHazirla(alanlar, gecerli, eksik, satirlar[i]);
            // Rows with preparation errors never reach the save. A save error on one row comes
            // back as text, so the loop moves on to the next row.
            hata ??= SatirKaydet(t, degerler, true);
            if (hata == null) aktarilan++;
            else hatalar.Add((i + 2, hata, satirlar[i]));
        }

        // For example, 8 written and 2 failed gives "8 kayıt aktarıldı, 2 hatalı satır atlandı."
        var ozet = aktarilan + " kayıt aktarıldı" + (hatalar.Count > 0 ? ", " + hatalar.Count + " hatalı satır atlandı." : ".");
        IslemYaz("ice", varlik, ozet);
        return new IceAktarmaSonucu
        {
            Ozet = ozet,
            Aktarilan = aktarilan,
            Hatalar = hatalar.Select(h => "Satır " + h.Item1 + ": " + h.Item2).ToList(),
            Basliklar = basliklar.ToList(),
            HataliSatirlar = hatalar,
        };
    }

    /// <summary>Bir satırı formun yolundan yeni kayıt olarak yazar (<paramref name="yaz"/> false ise yalnız
    /// doğrular); aktarılamazsa nedeni, yoksa null.</summary>
    private string? SatirKaydet(VarlikTanim t, Dictionary<string, object?> degerler, bool yaz)
    {
        try
        {
            // Defaults come from the same form preparation a new record gets on screen; an empty
            // cell keeps the default.
            var form = _app.Motor.FormHazirla(t.Anahtar, null, degerler.Where(kv => kv.Value != null).ToDictionary());
            var kayit = new Kayit();
            // Copies only fields that are form-editable and editable by this user. Unlike
            // IceAktarilacakAlanlar, file, image and auto-number fields are not excluded, so they
            // get the values the form preparation gave them.
            foreach (var a in t.Alanlar.Values.Where(a => a.FormdaDuzenlenir && (!a.RolKisitli || _app.Kimlik.AlaniDuzenler(a, true))))
                kayit[a.Anahtar] = form.Kayit[a.Anahtar];
            _app.Motor.FormKaydet(t.Anahtar, null, kayit, null, yaz);
            return null;
        }
        catch (DogrulamaHatasi ex) { return DogrulamaMetni(t, ex); }
        catch (Hata ex) { return ex.Message; }
        catch (SqliteException ex) { return ex.Message; }
    }

    /// <summary>Atlanan satırları nedenleri ve özgün değerleriyle bir .xlsx'e yazar; düzeltilip yeniden
    /// aktarılabilir.</summary>
    public void HataRaporuYaz(IceAktarmaSonucu sonuc, string dosya)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Hatalar");
        // Columns "Satır" and "Hata" come first, then the file's headers, so the original cells
        // start in column 3 in their original order.
        var basliklar = new List<string> { "Satır", "Hata" };
        basliklar.AddRange(sonuc.Basliklar);
        BaslikYaz(ws, 1, basliklar);
        var r = 2;
        foreach (var (no, hata, degerler) in sonuc.HataliSatirlar)
        {
            ws.Cell(r, 1).Value = no;
            ws.Cell(r, 2).Value = hata;
            // Original cells are written as text, exactly as they were read.
            for (var c = 0; c < degerler.Length; c++) ws.Cell(r, c + 3).Value = degerler[c];
            r++;
        }
        // Without the source rows (a result built elsewhere) the plain messages are written.
        if (sonuc.HataliSatirlar.Count == 0)
            foreach (var h in sonuc.Hatalar) ws.Cell(r++, 2).Value = h;
        Kaydet(wb, ws, basliklar.Count, dosya);
    }

    /// <summary>
    /// Keeps entries whose column index lies inside the header list and whose field is importable.
    /// With 5 headers, {0: ad, 7: tel} keeps only column 0. Several columns may still point to one
    /// field; SatirHazirla settles that.
    /// </summary>
    private static Dictionary<int, string> GecerliEslesme(IReadOnlyList<AlanTanim> alanlar, IReadOnlyList<string> basliklar,
        IReadOnlyDictionary<int, string> eslesme) => eslesme
        .Where(kv => kv.Key >= 0 && kv.Key < basliklar.Count && alanlar.Any(a => a.Anahtar == kv.Value))
        .ToDictionary(kv => kv.Key, kv => kv.Value);

    /// <summary>
    /// Only required fields without a default count as missing when no column maps to them; a
    /// required field with a default is not reported.
    /// </summary>
    private static List<AlanTanim> EksikZorunlu(IReadOnlyList<AlanTanim> alanlar, Dictionary<int, string> eslesme) =>
        alanlar.Where(a => a is { Zorunlu: true, Varsayilan: null } && !eslesme.ContainsValue(a.Anahtar)).ToList();

    /// <summary>Bir satırın aktarılacak metinleri, çevrilmiş değerleri ve (varsa) ilk hatası.</summary>
    private (Dictionary<string, string?> Veri, Dictionary<string, object?> Degerler, string? Hata) SatirHazirla(
        IReadOnlyList<AlanTanim> alanlar, Dictionary<int, string> eslesme, List<AlanTanim> eksik, string[] satir)
    {
        var veri = new Dictionary<string, string?>(StringComparer.Ordinal);
        var degerler = new Dictionary<string, object?>(StringComparer.Ordinal);
        var hatalar = new List<string>();
        // Columns are walked by index, so "first" in the rule below means leftmost.
        foreach (var (sutun, anahtar) in eslesme.OrderBy(k => k.Key))
        {
            // A column past the row's end reads as empty, like a blank cell.
            var ham = sutun < satir.Length ? satir[sutun]?.Trim() : null;
            // Of two columns mapped to one field, the first non-empty one wins.
            if (veri.TryGetValue(anahtar, out var onceki) && !string.IsNullOrEmpty(onceki)) continue;
            veri[anahtar] = string.IsNullOrEmpty(ham) ? null : ham;
        }
        // Iterates over a copy, because the loop rewrites veri's values.
        foreach (var (anahtar, ham) in veri.ToList())
        {
            var a = alanlar.First(x => x.Anahtar == anahtar);
            if (ham == null)
            {
                // An empty required field without a default is an error; an empty optional field
                // passes as null, so the form default applies.
                if (a is { Zorunlu: true, Varsayilan: null }) hatalar.Add(a.Etiket + " boş olamaz.");
                degerler[anahtar] = null;
                continue;
            }
            // The converted value is shown as the form would read it; a cell that does not convert keeps its text.
            try { veri[anahtar] = Cevir.MetinVeyaNull(degerler[anahtar] = Donustur(a, ham)); }
            catch (FormatException ex) { hatalar.Add(a.Etiket + ": " + ex.Message); }
        }
        // The missing-column message goes first. Every row fails while required columns are
        // missing, even if its cells are fine.
        if (eksik.Count > 0) hatalar.Insert(0, "Zorunlu alan dosyada yok: " + string.Join(", ", eksik.Select(a => a.Etiket)) + ".");
        return (veri, degerler, hatalar.Count > 0 ? string.Join(" ", hatalar) : null);
    }

    /// <summary>Dosyadaki metni alanın türündeki değere çevirir; çevrilemezse <see cref="FormatException"/>.</summary>
    private object? Donustur(AlanTanim a, string metin)
    {
        switch (a.Tip)
        {
            case "sayi" or "para" or "ondalik" or "yuzde":
            {
                // Currency signs, "%" and "TL" are stripped before parsing, so "%15" is read as
                // 15.
                var s = metin.Replace("₺", "").Replace("%", "").Replace("TL", "", StringComparison.OrdinalIgnoreCase).Trim();
                var d = Cevir.OndalikVeyaNull(s) ?? throw new FormatException("“" + metin + "” bir sayı değil.");
                // Range checks use the parsed value before truncation, so 10.5 against a maximum
                // of 10 fails even for a whole-number field.
                if (a.Min is { } min && d < min) throw new FormatException("En az " + min.ToString(Tr.Kultur) + " olmalı.");
                if (a.Max is { } max && d > max) throw new FormatException("En fazla " + max.ToString(Tr.Kultur) + " olmalı.");
                // Whole-number fields drop the fraction toward zero: 7.9 becomes 7 and -7.9
                // becomes -7.
                return a.Tip == "sayi" ? decimal.Truncate(d) : d;
            }
            case "tarih" or "tarihsaat":
            {
                var t = Cevir.Tarih(metin);
                // Cevir.Tarih is tried first; only if it fails is the text parsed with Tr.Kultur.
                if (t == null && DateTime.TryParse(metin, Tr.Kultur, DateTimeStyles.AllowWhiteSpaces, out var tr)) t = tr;
                if (t == null) throw new FormatException("“" + metin + "” bir tarih değil (gg.aa.yyyy yazın).");
                return a.Tip == "tarih" ? t.Value.Date : t.Value;
            }
            case "saat":
                // The time must fall within one day and is stored as hh:mm text. "9:30" becomes
                // "09:30" and "14:05:40" becomes "14:05" (seconds dropped), while "1.02:00" is 26
                // hours and is rejected.
                return TimeSpan.TryParse(metin, CultureInfo.InvariantCulture, out var saat) && saat >= TimeSpan.Zero && saat < TimeSpan.FromDays(1)
                    ? saat.ToString(@"hh\:mm", CultureInfo.InvariantCulture)
                    : throw new FormatException("“" + metin + "” bir saat değil (ss:dd yazın).");
            case "evethayir":
                // Text is folded like Normal, so "HAYIR", "Hayır" and "hayir" are all accepted,
                // and so are the Evet and Hayır texts HucreMetni produces for Boolean cells.
                return Tr.KisaAdYap(metin, "") switch
                {
                    "evet" or "e" or "1" or "true" or "x" or "var" or "dogru" => true,
                    "hayir" or "h" or "0" or "false" or "yok" or "yanlis" => false,
                    _ => throw new FormatException("“" + metin + "” için Evet ya da Hayır yazın."),
                };
            case "secim":
                // The stored value is the option key, not the label the user typed.
                return SecenekBul(a, metin) ?? throw new FormatException("“" + metin + "” seçeneklerden biri değil.");
            case "coklusecim":
                // Parts split on comma or semicolon are each turned into an option key and joined
                // with commas. One unknown part fails the whole cell, and a cell of only
                // separators gives "".
                return string.Join(",", metin.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(p => SecenekBul(a, p) ?? throw new FormatException("“" + p + "” seçeneklerden biri değil.")));
            case "kullanici" or "iliski":
            {
                // One lookup per distinct text: a file repeats the same customer or user many times.
                var anahtar = a.Anahtar + "\n" + Normal(metin);
                if (!_aramalar.TryGetValue(anahtar, out var sonuc)) _aramalar[anahtar] = sonuc = KayitBul(a, metin);
                // Not-found results are cached too, so a repeated unknown name fails each of its
                // rows with the same message without searching again.
                return sonuc is Bulunamadi b ? throw new FormatException(b.Mesaj) : sonuc;
            }
            default:
                if (a.Uzunluk is > 0 and var u && metin.Length > u) throw new FormatException("En çok " + u + " karakter olmalı.");
                return metin;
        }
    }

    /// <summary>
    /// Marks a failed lookup, so it can be cached alongside found ids and turned into a
    /// FormatException later.
    /// </summary>
    private sealed record Bulunamadi(string Mesaj);

    /// <summary>Kullanıcı ya da ilişkili kayıt: numarası ya da adıyla; bulunamazsa nedeni.</summary>
    private object KayitBul(AlanTanim a, string metin)
    {
        if (a.Tip == "kullanici")
        {
            var kullanicilar = _app.Kullanicilar(true).ToList();
            // Numeric text that matches an existing user id wins; otherwise the first user whose
            // normalized name matches is used.
            if (long.TryParse(metin, out var no) && kullanicilar.Any(k => k.Key == no)) return no;
            foreach (var k in kullanicilar) if (Normal(k.Value) == Normal(metin)) return k.Key;
            return new Bulunamadi("“" + metin + "” adlı kullanıcı yok.");
        }
        // A relation field with no target entity accepts the text unchanged.
        if (a.Varlik is not { } hedef) return metin;
        if (long.TryParse(metin, out var id) && _app.Bul(hedef, id) != null) return id;
        // Search results are kept only when the whole normalized name equals the text, so "Merkez"
        // doesn't match "Merkez Depo". Exactly one hit gives its id, while zero or several give a
        // message.
        var bulunan = _app.Motor.IliskiAra(hedef, metin, 0, a.IliskiKosul).Where(s => Normal(s.Ad) == Normal(metin)).ToList();
        if (bulunan.Count == 1) return bulunan[0].Id;
        return new Bulunamadi(bulunan.Count == 0
            ? "“" + metin + "” bulunamadı."
            : "“" + metin + "” birden çok kayıtla eşleşiyor; kayıt numarasını yazın.");
    }

    private static string? SecenekBul(AlanTanim a, string metin)
    {
        // A field without options accepts any text as is.
        if (a.Secenekler == null) return metin;
        var n = Normal(metin);
        foreach (var (anahtar, etiket) in a.Secenekler)
            if (anahtar == metin || Normal(etiket) == n || Normal(anahtar) == n) return anahtar;
        return null;
    }

    /// <summary>
    /// Each message is prefixed with the field label unless it already mentions it, so a "boş
    /// olamaz" message on Ad becomes "Ad: boş olamaz".
    /// </summary>
    private static string DogrulamaMetni(VarlikTanim t, DogrulamaHatasi ex) => string.Join(" ", ex.Hatalar.Select(kv =>
        t.Alan(kv.Key) is { } a && !kv.Value.Contains(a.Etiket, StringComparison.CurrentCultureIgnoreCase) ? a.Etiket + ": " + kv.Value : kv.Value));

    /// <summary>Karşılaştırma biçimi: Türkçe küçük harf, ASCII, tek boşluk; "*" gibi işaretler düşer.</summary>
    private static string Normal(string? s) => Tr.KisaAdYap(s ?? "", " ");

    // ── Yazma yardımcıları ────────────────────────────────

    private void AlanYaz(IXLCell h, AlanTanim a, Kayit k)
    {
        var deger = k[a.Anahtar];
        // A field the user may not see is written as masked text, and this check runs before the
        // empty check, so even empty values go through the mask.
        if (a.RolKisitli && !_app.Kimlik.AlaniGorur(a))
        {
            h.Value = Cevir.Metin(Alan.Maskele(a, deger));
            return;
        }
        if (Cevir.NullVeyaBos(deger)) return;
        // Only non-virtual numeric fields become real numbers; virtual ones fall through to the
        // display text.
        if (a.Sayisal && !a.Sanal && Cevir.OndalikVeyaNull(deger) is { } d)
        {
            h.Value = (double)d;
            h.Style.NumberFormat.Format = SayiBicimi(a);
        }
        else if (a.Tip is "tarih" or "tarihsaat" && Cevir.Tarih(deger) is { } t)
        {
            h.Value = t;
            h.Style.DateFormat.Format = a.Tip == "tarih" ? "dd.mm.yyyy" : "dd.mm.yyyy hh:mm";
        }
        else h.Value = Alan.Goster(a, deger, _app, k);
    }

    /// <summary>
    /// Other numeric types use their effective decimals, capped at 10: 3 gives "#,##0.000", and 0
    /// or less gives no decimals.
    /// </summary>
    private static string SayiBicimi(AlanTanim a) => a.Tip switch
    {
        "sayi" => "#,##0",
        "para" => "#,##0.00",
        _ => a.EtkinBasamak > 0 ? "#,##0." + new string('0', Math.Min(a.EtkinBasamak, 10)) : "#,##0",
    };

    /// <summary>
    /// Choice hints list the option labels, which SecenekBul accepts on import.
    /// </summary>
    private static string? Ipucu(AlanTanim a) => a.Tip switch
    {
        "tarih" => "Tarih: gg.aa.yyyy",
        "tarihsaat" => "Tarih ve saat: gg.aa.yyyy ss:dd",
        "evethayir" => "Evet ya da Hayır",
        "secim" or "coklusecim" when a.Secenekler != null => "Seçenekler: " + string.Join(", ", a.Secenekler.Values),
        "iliski" => "Kayıt adı ya da numarası",
        _ => null,
    };

    /// <summary>
    /// Booleans become Evet or Hayır text. Integer types get no decimals, and fractional types show
    /// up to two decimals while keeping the full value. A DateTime with a time part also shows the
    /// time.
    /// </summary>
    private static void HucreYaz(IXLCell h, object? d)
    {
        switch (d)
        {
            case null or DBNull: return;
            case string s: h.Value = s; return;
            case bool b: h.Value = b ? "Evet" : "Hayır"; return;
            case DateTime t:
                h.Value = t;
                h.Style.DateFormat.Format = t.TimeOfDay == TimeSpan.Zero ? "dd.mm.yyyy" : "dd.mm.yyyy hh:mm";
                return;
            case DateOnly g:
                h.Value = g.ToDateTime(TimeOnly.MinValue);
                h.Style.DateFormat.Format = "dd.mm.yyyy";
                return;
            case decimal or double or float or int or long or short or byte:
                h.Value = Convert.ToDouble(d, CultureInfo.InvariantCulture);
                h.Style.NumberFormat.Format = d is decimal or double or float ? "#,##0.##" : "#,##0";
                return;
            default: h.Value = Cevir.Metin(d); return;
        }
    }

    /// <summary>Biçimli rapor metnini ("1.234,50 ₺", "%12", "7") sayı olarak yazar; sayı değilse metin.</summary>
    private static void MetinSayiYaz(IXLCell h, string? metin)
    {
        // Only digits, dot, comma, minus and spaces may remain after the strip, so text such as
        // "12 adet" stays text. "%12" becomes the number 12, and the percent sign is not kept.
        var s = (metin ?? "").Replace("₺", "").Replace("%", "").Replace("\u00A0", " ").Trim();
        if (s.Length > 0 && s.All(c => char.IsDigit(c) || c is '.' or ',' or '-' or ' ')
            && decimal.TryParse(s.Replace(" ", ""), NumberStyles.Number, Tr.Kultur, out var d))
        {
            h.Value = (double)d;
            // A comma in the text picks the two-decimal format, so "1.234,50" keeps its decimals
            // while "7" gets none.
            h.Style.NumberFormat.Format = s.Contains(',') ? "#,##0.00" : "#,##0";
        }
        else if (!string.IsNullOrEmpty(metin)) h.Value = metin;
    }

    private static void BaslikYaz(IXLWorksheet ws, int satir, IReadOnlyList<string> basliklar)
    {
        for (var c = 0; c < basliklar.Count; c++) ws.Cell(satir, c + 1).Value = basliklar[c];
        // The texts are written first; styling is skipped when there are no headers, since an
        // empty range could not be built.
        if (basliklar.Count == 0) return;
        var aralik = ws.Range(satir, 1, satir, basliklar.Count);
        aralik.Style.Font.Bold = true;
        aralik.Style.Fill.BackgroundColor = XLColor.FromHtml("#E5E7EB");
    }

    private static void Kaydet(XLWorkbook wb, IXLWorksheet ws, int sutunSayisi, string dosya, int baslikSatiri = 1)
    {
        ws.SheetView.FreezeRows(baslikSatiri);
        // Widths from the text length: measuring fonts is slow and depends on installed fonts.
        var son = Math.Min(ws.LastRowUsed()?.RowNumber() ?? 1, baslikSatiri + 500);
        for (var c = 1; c <= sutunSayisi; c++)
        {
            // Width starts at 8, adds 2 characters of padding to the longest text and is capped at
            // 60.
            var en = 8;
            for (var r = baslikSatiri; r <= son; r++) en = Math.Max(en, ws.Cell(r, c).GetFormattedString(Tr.Kultur).Length + 2);
            ws.Column(c).Width = Math.Min(en, 60);
        }
        wb.SaveAs(dosya);
    }

    /// <summary>Geçerli sayfa adı: en çok 31 karakter, <c>[]:*?/\</c> olmadan.</summary>
    private static string SayfaAdi(string? ad)
    {
        // Forbidden and control characters are removed and surrounding apostrophes trimmed, so
        // "Satış/İade" becomes "Satışİade".
        var s = new string((ad ?? "").Where(c => c is not ('[' or ']' or ':' or '*' or '?' or '/' or '\\') && !char.IsControl(c)).ToArray())
            .Trim().Trim('\'');
        // Cut to 31 characters; an empty result falls back to "Sayfa1".
        if (s.Length > 31) s = s[..31].TrimEnd();
        return s.Length == 0 ? "Sayfa1" : s;
    }

    private void IslemYaz(string islem, string? varlik, string ozet)
    {
        // A failure to write the activity record is only logged, so the export or import it
        // describes still succeeds.
        try { _app.KayitEkle(islem, varlik, null, ozet); }
        catch (SqliteException ex) { _app.GunlukYaz("İşlem kaydı yazılamadı (" + islem + "): " + ex.Message); }
    }
}
