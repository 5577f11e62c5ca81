/*
 * Imports records from an Excel or CSV file into a chosen record type, in four steps shown side by
 * side. The user picks a type, then loads a file. `DosyaYukle` stores the file's headers and rows
 * in shared fields, and `EslesmeyiKur` builds one field picker per header. `Onizle` then validates
 * the first 20 rows with the current mapping, and `Aktar` imports every row and resets the shared
 * state. `EslesmeyiKur` must run before `Onizle`, because `Eslesme` reads the mapping from the
 * pickers it creates.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ALMERO.Veri;

namespace ALMERO.Arayuz;

/// <summary>
/// Excel/CSV dosyasından kayıt içeri aktarma: dosya seçimi, sütun eşleştirme, önizleme ve toplu aktarım.
/// </summary>
public sealed class IceAktarGorunumu : UserControl, IGezinmeHedefi
{
    private readonly Uygulama _app;
    private readonly SecimAlani _varlik;
    private readonly ContentControl _eslesme = new() { Focusable = false };
    private readonly ContentControl _onizleme = new() { Focusable = false };
    private readonly TextBlock _dosyaAdi = new()
        { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, FontWeight = FontWeights.SemiBold };
    private readonly Button _baslat;

    /// <summary>
    /// A null value means no file is loaded, and `Onizle` and `Aktar` then do nothing.
    /// </summary>
    private string? _dosya;
    /// <summary>
    /// Headers and rows are replaced together, and emptied after an import.
    /// </summary>
    private List<string> _basliklar = new();
    private List<string[]> _satirlar = new();
    /// <summary>
    /// Keyed by column index in `_basliklar`; blank headers get no entry, so the keys can have
    /// gaps.
    /// </summary>
    private readonly Dictionary<int, SecimAlani> _eslesmeKutulari = new();

    public IceAktarGorunumu(Uygulama app)
    {
        _app = app;
        // Only top-level types that are not read-only and that the user may write ("yaz") are
        // offered.
        var varliklar = app.Tanim.Varliklar.Values
            .Where(v => v.KalemUst == null && !v.SaltOkunur && app.Kimlik.Izin(v.Anahtar, "yaz")).ToList();
        _varlik = Ui.Secim(null, varliklar.Select(v => new SecimOgesi(v.Anahtar, v.Baslik)),
            varliklar.FirstOrDefault()?.Anahtar, null);
        // A different type has different fields, so the pickers are rebuilt before the preview
        // runs again.
        _varlik.Kutu.SelectionChanged += (_, _) => { EslesmeyiKur(); Onizle(); };

        var indir = Ui.Buton("Örnek Excel şablonunu indir", "ikincil", "indir", SablonIndir);
        indir.HorizontalAlignment = HorizontalAlignment.Left;
        var adim1 = Adim(1, "Ne aktarılacak?", Ui.Dikey(10, _varlik,
            Ui.Ipucu("Elinizdeki listeyi programın şablonuna göre hazırlamak en kolay yoldur. Kendi Excel dosyanızı da kullanabilirsiniz; sütunları bir sonraki adımda eşleştirirsiniz."),
            indir));

        var dropKart = new Border
        {
            CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1.5), Padding = new Thickness(16, 22, 16, 22),
            Cursor = Cursors.Hand, AllowDrop = true
        };
        dropKart.SetResourceReference(Border.BorderBrushProperty, "LineStrongBrush");
        dropKart.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
        var simge = new Simge { Ad = "yukle", Boyut = 26, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 8) };
        simge.SetResourceReference(Simge.RenkProperty, "AccentBrush");
        _dosyaAdi.Text = "Excel (.xlsx) veya CSV dosyasını buraya sürükleyin ya da tıklayın";
        dropKart.Child = Ui.Dikey(0, simge, _dosyaAdi);
        // The file dialog yields null on cancel, and nothing is loaded then.
        dropKart.MouseLeftButtonUp += (_, _) => { var d = Ileti.DosyaSec("Excel ve CSV|*.xlsx;*.csv;*.txt"); if (d != null) DosyaYukle(d); };
        dropKart.Drop += (_, e) =>
        {
            // Only the first of several dropped files is loaded.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] d && d.Length > 0) DosyaYukle(d[0]);
        };
        var adim2 = Adim(2, "Dosyayı seçin", dropKart);

        var adim3 = Adim(3, "Sütunları eşleştirin", _eslesme);

        _baslat = Ui.Buton("Aktarımı Başlat", "ana", "yukle", Aktar);
        // Stays disabled until a preview reports at least one valid row.
        _baslat.IsEnabled = false;
        var adim4 = Ui.Kart(null, "Önizleme", _baslat, "Dosya seçildiğinde ilk 20 satır doğrulanarak burada görünür.");

        var sol = Ui.Dikey(16, adim1, adim2, adim3);
        var sag = Ui.Dikey(16, adim4, _onizleme);
        Content = Ui.Sayfa(Ui.Kolonlar(18, (sol, 0.78), (sag, 1.22)));

        // Headers are still empty here, so this shows the hint text.
        EslesmeyiKur();
        _onizleme.Content = Ui.Kart(Ui.Bos("Henüz dosya seçilmedi.", "excel"));
        // Replaces the empty-file placeholder when the user may import into no type.
        if (varliklar.Count == 0)
            _onizleme.Content = Ui.Kart(Ui.Bos("İçe aktarma yetkiniz olan kayıt türü yok.", "kilit"));
    }

    public void Gezinildi(object? parametre)
    {
        // Accepts either a plain type key or a dictionary holding it under "v"; a null key leaves
        // the selection unchanged.
        var v = parametre as string ?? (parametre as IReadOnlyDictionary<string, string>)?.GetValueOrDefault("v");
        if (v != null) _varlik.SeciliDeger = v;
    }

    private string? Varlik => _varlik.SeciliDeger;

    /// <summary>
    /// Builds a step card, with the step number in a round accent badge before the title.
    /// </summary>
    private static UIElement Adim(int no, string baslik, UIElement icerik)
    {
        var rozet = new Border
        {
            Width = 26, Height = 26, CornerRadius = new CornerRadius(13), Margin = new Thickness(0, 0, 10, 0)
        };
        rozet.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
        var noYazisi = new TextBlock { Text = no.ToString(System.Globalization.CultureInfo.InvariantCulture), FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        noYazisi.SetResourceReference(TextBlock.ForegroundProperty, "OnAccentBrush");
        rozet.Child = noYazisi;
        var baslikPaneli = Ui.Yatay(0, rozet, Ui.Baslik(baslik, 2));
        return Ui.Kart(Ui.Dikey(12, baslikPaneli, icerik));
    }

    private void SablonIndir()
    {
        // Nothing happens when no type is selected.
        if (Varlik is not { } v) return;
        var tanim = _app.Varlik(v);
        // The suggested file name is the short form of the type's title followed by
        // "-sablon.xlsx".
        var dosya = Ileti.DosyaKaydet("Excel dosyası|*.xlsx", Tr.KisaAdYap(tanim.Baslik, "-") + "-sablon.xlsx");
        if (dosya == null) return;
        // Only I/O, access and `Hata` errors are reported here; any other error propagates.
        try { _app.Excel.SablonOlustur(v, dosya); Ileti.KabuklaAc(dosya); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or Hata) { Ileti.Hata("Şablon kaydedilemedi: " + ex.Message); }
    }

    private void DosyaYukle(string dosya)
    {
        try
        {
            (_basliklar, _satirlar) = ExcelHizmeti.DosyaOku(dosya);
            _dosya = dosya;
            // Blank rows are left out of the count, so a file with 12 rows, 2 of them empty, shows
            // "12 satır"... rather, it shows "10 satır".
            _dosyaAdi.Text = System.IO.Path.GetFileName(dosya) + "  ·  " + _satirlar.Count(s => !ExcelHizmeti.BosSatir(s)) + " satır";
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.IO.InvalidDataException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        { Ileti.Hata("Dosya okunamadı: " + ex.Message + "\n\nExcel'de açıksa kapatıp yeniden deneyin."); return; }
        EslesmeyiKur();
        Onizle();
    }

    private void EslesmeyiKur()
    {
        // Old pickers belong to the previous headers or type, so they are dropped first.
        _eslesmeKutulari.Clear();
        if (Varlik is not { } v || _basliklar.Count == 0)
        {
            _eslesme.Content = Ui.Ipucu("Başlıklar dosya seçilince otomatik eşleştirilir. Yanlış olanları düzeltin; * işaretli alanlar zorunludur.");
            return;
        }
        var alanlar = _app.Excel.IceAktarilacakAlanlar(v);
        var oto = _app.Excel.Eslestir(v, _basliklar);
        // The empty key means "not imported"; `Eslesme` removes such columns.
        var secenekler = new List<SecimOgesi> { new("", "— aktarılmasın —") };
        secenekler.AddRange(alanlar.Select(a => new SecimOgesi(a.Anahtar, a.Etiket + (a.Zorunlu ? " *" : string.Empty))));

        var liste = Ui.Dikey(8);
        for (var i = 0; i < _basliklar.Count; i++)
        {
            // Columns with a blank header get no picker and can never be mapped.
            if (string.IsNullOrWhiteSpace(_basliklar[i])) continue;
            var satir = new Grid();
            satir.ColumnDefinitions.Add(new ColumnDefinition());
            satir.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            satir.ColumnDefinitions.Add(new ColumnDefinition());
            var sol = Ui.Yazi(_basliklar[i], kalin: true);
            sol.VerticalAlignment = VerticalAlignment.Center;
            satir.Children.Add(sol);
            var ok = new Simge { Ad = "ileri", Boyut = 14, Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            ok.SetResourceReference(Simge.RenkProperty, "MutedBrush");
            Grid.SetColumn(ok, 1);
            satir.Children.Add(ok);
            // Preselects the automatic match for this column index, or "not imported" when there
            // is none.
            var kutu = Ui.Secim(null, secenekler, oto.TryGetValue(i, out var bak) ? bak : string.Empty);
            kutu.Kutu.SelectionChanged += (_, _) => Onizle();
            Grid.SetColumn(kutu, 2);
            satir.Children.Add(kutu);
            _eslesmeKutulari[i] = kutu;
            liste.Children.Add(satir);
        }
        _eslesme.Content = liste;
    }

    /// <summary>
    /// Maps column index to field key for chosen pickers only; for example {0:"ad", 1:"", 3:"tel"}
    /// becomes {0:"ad", 3:"tel"}.
    /// </summary>
    private Dictionary<int, string> Eslesme() => _eslesmeKutulari
        .Where(kv => !string.IsNullOrEmpty(kv.Value.SeciliDeger))
        .ToDictionary(kv => kv.Key, kv => kv.Value.SeciliDeger!);

    private void Onizle()
    {
        // With no type or file there is nothing to validate, so importing is blocked.
        if (Varlik is not { } v || _dosya == null) { _baslat.IsEnabled = false; return; }
        IceAktarmaOnizlemesi onizleme;
        // 20 limits how many rows the preview returns, while totals come back in `ToplamSatir` and
        // the counts beside it.
        try { onizleme = _app.Excel.Onizle(v, _basliklar, _satirlar, 20, Eslesme()); }
        catch (Exception ex) when (ex is ALMERO.Veri.Hata or InvalidOperationException or ArgumentException)
        { _onizleme.Content = Ui.Kart(Ui.Uyari("Önizleme hazırlanamadı: " + ex.Message, "hata")); _baslat.IsEnabled = false; return; }

        var tanim = _app.Varlik(v);
        // Ordered by column index; `Distinct` shows a field only once when two columns map to it.
        var eslesen = onizleme.Eslesme.OrderBy(k => k.Key).Select(k => k.Value).Distinct().ToList();
        var blok = new List<UIElement>
        {
            Ui.Izgara(
                Ui.Istatistik("Toplam satır", onizleme.ToplamSatir.ToString(System.Globalization.CultureInfo.InvariantCulture), "liste", "mavi"),
                Ui.Istatistik("Aktarılabilir", onizleme.GecerliSatir.ToString(System.Globalization.CultureInfo.InvariantCulture), "onay", "yesil"),
                Ui.Istatistik("Hatalı", onizleme.HataliSatir.ToString(System.Globalization.CultureInfo.InvariantCulture), "uyari", onizleme.HataliSatir > 0 ? "kirmizi" : "gri")),
        };
        if (onizleme.EksikZorunluAlanlar.Count > 0)
            blok.Add(Ui.Uyari("Dosyada karşılığı olmayan zorunlu alanlar: " + string.Join(", ", onizleme.EksikZorunluAlanlar.Select(a => a.Etiket)) + ".", "uyari"));
        if (onizleme.EslesmeyenSutunlar.Count > 0)
            blok.Add(Ui.Uyari("Aktarılmayacak sütunlar: " + string.Join(", ", onizleme.EslesmeyenSutunlar) + ".", "bilgi"));

        var sutunlar = new List<TabloSutunu> { new("Satır", true, "Auto") };
        // At most five mapped fields become columns; the raw key is the heading when the type has
        // no such field.
        sutunlar.AddRange(eslesen.Take(5).Select(a => new TabloSutunu(tanim.Alan(a)?.Etiket ?? a, genislik: "*")));
        sutunlar.Add(new TabloSutunu("Durum", false, "1.6*", 0, true));
        var satirlar = onizleme.Satirlar.Select(s =>
        {
            var h = new List<object> { s.SatirNo };
            h.AddRange(eslesen.Take(5).Select(a =>
            { var alan = tanim.Alan(a); return alan == null ? (object)s.Veri[a] : Alan.Goster(alan, Alan.GirdidenAl(alan, s.Veri[a]), _app); }));
            h.Add(s.Hata != null ? Ui.Yazi(s.Hata, false, 12, false, true) : Ui.Rozet("Uygun", "yesil"));
            return (IEnumerable<object>)h;
        }).ToList();
        blok.Add(Ui.Kart(Ui.Tablo(sutunlar, satirlar, bosYazi: "Dosyada veri satırı yok."),
            "İlk " + onizleme.Satirlar.Count + " satır", null, onizleme.Eslesme.Count + " sütun eşleşti"));
        _onizleme.Content = Ui.Dikey(16, blok.ToArray());
        // A preview where every row fails keeps the start button off.
        _baslat.IsEnabled = onizleme.GecerliSatir > 0;
    }

    private void Aktar()
    {
        if (Varlik is not { } v || _dosya == null) return;
        var tanim = _app.Varlik(v);
        // The confirmation counts every non-blank row in the file, not just the 20 previewed.
        if (!Ileti.Sor(_satirlar.Count(s => !ExcelHizmeti.BosSatir(s)) + " satır “" + tanim.Baslik + "” olarak aktarılacak. Hatalı satırlar atlanır.\n\nDevam edilsin mi?",
            "Aktarımı başlat", "Aktar", "Vazgeç")) return;
        IceAktarmaSonucu sonuc;
        try
        {
            // The wait cursor is cleared in `finally`, so it is also reset when the import throws.
            Mouse.OverrideCursor = Cursors.Wait;
            sonuc = _app.Excel.IceAktar(v, _basliklar, _satirlar, Eslesme());
        }
        catch (Hata hata) { Ileti.Uyari(hata.Message); return; }
        finally { Mouse.OverrideCursor = null; }

        // Runs after every completed import, whether or not some rows failed.
        KayitIslemleri.Duyur(v, 0);
        if (sonuc.Hatalar.Count == 0) Ileti.Basari(sonuc.Ozet, "Aktarım tamamlandı");
        else if (Ileti.Sor(sonuc.Ozet + "\n\nİlk hata: " + sonuc.Hatalar[0] + "\n\nHata raporu Excel dosyası olarak kaydedilsin mi?",
                     "Aktarım tamamlandı", "Raporu kaydet", "Kapat"))
        {
            // Cancelling the save dialog skips the report silently.
            var rap = Ileti.DosyaKaydet("Excel dosyası|*.xlsx", "aktarim-hatalari.xlsx");
            if (rap != null)
            {
                try { _app.Excel.HataRaporuYaz(sonuc, rap); Ileti.KabuklaAc(rap); }
                catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException) { Ileti.Hata("Rapor kaydedilemedi: " + e.Message); }
            }
        }

        // With the file state cleared, `Onizle` and `Aktar` return early until a new file is
        // loaded, and `EslesmeyiKur` shows the hint again.
        _dosya = null;
        _basliklar = new List<string>();
        _satirlar = new List<string[]>();
        _dosyaAdi.Text = "Excel (.xlsx) veya CSV dosyasını buraya sürükleyin ya da tıklayın";
        EslesmeyiKur();
        // Replaces the preview with the import summary and a button that opens the list for this
        // type.
        _onizleme.Content = Ui.Kart(Ui.Bos("Aktarım tamamlandı: " + sonuc.Ozet, "onay",
            Ui.Buton(tanim.Baslik + " listesine git", "ikincil", tanim.Ikon, () => Gezgin.Liste(v))));
        _baslat.IsEnabled = false;
    }
}
