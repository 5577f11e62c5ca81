/*
 * Builds an editable line-item grid inside a bordered panel: a header row of field labels, one
 * grid row per item with an input control per column and a delete button, and a bottom bar with an
 * add button and a row count. Each row's elements are tracked in a Satir so they can be removed
 * and re-placed by Yerlestir, with Numarala renumbering after every add or removal. Cell edits
 * raise Degisti unless _hesaplaniyor is set, which Doldur and Hesapla set while they write values
 * themselves. Hesapla runs the formula engine per row and returns the non-empty rows,
 * KayitSatirlari returns the editable values for saving, and HataGoster maps error indices onto
 * the same non-empty rows Hesapla returns.
 */
using System.Windows;
using System.Windows.Controls;
using ALMERO.Veri;

namespace ALMERO.Arayuz;

/// <summary>
/// Satır ızgarası: detay formundaki çok satırlı kalem alanı.
/// Bir başlık satırı ve veri satırlarından oluşur; her satır bir kalem kaydıdır.
/// </summary>
public sealed class KalemDuzenleyici : Border
{
    /// <summary>
    /// One item row. The order of Ogeler matters: index 0 is the background border and index 1 is
    /// the row-number TextBlock, which Numarala reads by position.
    /// </summary>
    private sealed class Satir
    {
        public long? Id { get; init; }   // null = yeni satır
        public Border Zemin { get; set; } = null!;
        public Dictionary<string, AlanKontrolu> Hucreler { get; } = new(StringComparer.Ordinal);
        public List<UIElement> Ogeler { get; } = new();
    }

    private readonly Uygulama _app;
    private readonly KalemTanim _tanim;
    private readonly VarlikTanim _kalemVarligi;
    private readonly List<AlanTanim> _sutunlar;
    /// <summary>
    /// Set while code writes into cells so those writes do not raise Degisti as if the user had
    /// edited.
    /// </summary>
    private bool _hesaplaniyor;

    private readonly Grid _izgara = new();
    private readonly List<Satir> _satirlar = new();
    private readonly TextBlock _ozet = new() { VerticalAlignment = VerticalAlignment.Center };
    public event Action? Degisti;

    public int SatirSayisi => _satirlar.Count;

    public KalemDuzenleyici(Uygulama app, KalemTanim tanim, IReadOnlyList<AlanTanim> sutunlar,
                            IEnumerable<Kayit> mevcut)
    {
        _app = app;
        _tanim = tanim;
        _kalemVarligi = app.Varlik(tanim.Varlik);
        _sutunlar = sutunlar.ToList();

        SetResourceReference(BorderBrushProperty, "LineBrush");
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(10);
        Margin = new Thickness(0, 2, 0, 0);

        // Sütun geometrisi: [sıra numarası] [veri sütunları] [sil düğmesi için dar uç]
        _izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
        // Data fields occupy grid columns 1 to n, after the 30-wide number column, and the delete
        // button sits in column n+1, so full-width elements span n+2 columns.
        foreach (var s in _sutunlar)
            _izgara.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = SutunGenisligi(s), MinWidth = EnAzGenislik(s)
            });
        _izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        // Row 0 is always the header; item rows occupy rows 1 to the row count.
        _izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // başlık
        // Başlık satırı (tüm genişliğe yayılan zemin + sütun etiketleri).
        var baslik = new Border { BorderThickness = new Thickness(0, 0, 0, 1), CornerRadius = new CornerRadius(9, 9, 0, 0) };
        baslik.SetResourceReference(Border.BackgroundProperty, "HeaderBrush");
        baslik.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        Grid.SetColumnSpan(baslik, _sutunlar.Count + 2);
        _izgara.Children.Add(baslik);
        for (var i = 0; i < _sutunlar.Count; i++)
        {
            var s = _sutunlar[i];
            // " *" marks only required fields that are editable in the form, and the unit is shown
            // only for numeric fields; e.g. a required numeric field "Tutar" with unit "TL" reads
            // "Tutar * (TL)".
            var etiket = new TextBlock
            {
                Text = s.Etiket + (s.Zorunlu && !s.FormdaSaltOkunur ? " *" : "")
                                + (s.Birim != null && s.Sayisal ? " (" + s.Birim + ")" : ""),
                FontSize = 11.5, FontWeight = FontWeights.SemiBold, Margin = new Thickness(6, 9, 6, 9),
                TextTrimming = TextTrimming.CharacterEllipsis,
                HorizontalAlignment = s.Sayisal ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                ToolTip = s.Yardim ?? s.Etiket
            };
            etiket.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            Grid.SetColumn(etiket, i + 1);
            _izgara.Children.Add(etiket);
        }

        // Rows added by this button get default values and keyboard focus; rows created while
        // loading get neither.
        var ekle = Ui.Buton("Satır ekle", "ikincil", "ekle", () => SatirEkle(null, varsayilanlar: true, odaklan: true));
        // Alt çubuk: sol düğme + satır özeti sağda.
        var cubuk = new Grid { Margin = new Thickness(10, 8, 12, 10) };
        cubuk.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        cubuk.ColumnDefinitions.Add(new ColumnDefinition());
        cubuk.Children.Add(ekle);
        _ozet.HorizontalAlignment = HorizontalAlignment.Right;
        _ozet.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        Grid.SetColumn(_ozet, 1);
        cubuk.Children.Add(_ozet);
        var altlik = new Border { BorderThickness = new Thickness(0, 1, 0, 0), Child = cubuk };
        altlik.SetResourceReference(BorderBrushProperty, "LineBrush");

        var kok = new DockPanel();
        DockPanel.SetDock(altlik, Dock.Bottom);
        kok.Children.Add(altlik);
        kok.Children.Add(new GenisTabloKabi(_izgara, _izgara));
        Child = kok;

        // Materialised once because the count is checked after iterating.
        var kayitlar = mevcut.ToList();
        foreach (var k in kayitlar)
            SatirEkle(k, varsayilanlar: false, odaklan: false);
        // With no existing records one blank row is added, so the editor always shows at least one
        // row.
        if (kayitlar.Count == 0)
            SatirEkle(null, varsayilanlar: false, odaklan: false);
    }

    /// <summary>
    /// Star weights share the free width; a relation column next to a default column splits it 2.2
    /// to 1, while EnAzGenislik keeps each column from shrinking below its minimum.
    /// </summary>
    private static GridLength SutunGenisligi(AlanTanim a) => a.Tip switch
    {
        "iliski" => new GridLength(2.2, GridUnitType.Star),
        "metin" or "uzunmetin" or "otomatik_no" => new GridLength(1.7, GridUnitType.Star),
        "secim" or "tarih" or "kullanici" or "tarihsaat" => new GridLength(1.3, GridUnitType.Star),
        "evethayir" => new GridLength(0.6, GridUnitType.Star),
        _ => new GridLength(1, GridUnitType.Star)
    };

    private static double EnAzGenislik(AlanTanim a) => a.Tip switch
    {
        "iliski" => 140,
        "uzunmetin" => 120,
        "metin" or "otomatik_no" => 100,
        "kullanici" or "secim" => 110,
        "tarih" => 118,
        "tarihsaat" => 150,
        "para" => 96,
        "sayi" or "ondalik" => 72,
        "evethayir" => 44,
        _ => 64
    };

    /// <summary>
    /// A field counts as having a default if Varsayilan holds a value other than null or an
    /// FnIsareti, or if the owner entity's behaviour supplies a default function for its key.
    /// </summary>
    private bool VarsayilanVar(AlanTanim a)
    {
        if (a.Varsayilan is not (null or FnIsareti)) return true;
        return a.SahipVarlik != null && _app.Davranis.VarsayilanFn(a.SahipVarlik, a.Anahtar) != null;
    }

    private void SatirEkle(Kayit? kayit, bool varsayilanlar, bool odaklan)
    {
        // The row keeps the loaded record's "id" so saved and calculated records can be matched to
        // existing items.
        var s = new Satir { Id = kayit?.TamVeyaNull("id") };
        // The new grid row index equals the current row-definition count; with the header and two
        // rows it is 3. This holds only because Yerlestir trims row definitions back to row count
        // plus one after removals.
        var y = _izgara.RowDefinitions.Count;
        _izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Satır zemini ve sol sıra numarası.
        var zemin = new Border { BorderThickness = new Thickness(0, 0, 0, 1) };
        zemin.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        Grid.SetRow(zemin, y);
        Grid.SetColumnSpan(zemin, _sutunlar.Count + 2);
        _izgara.Children.Add(zemin);
        s.Zemin = zemin;
        s.Ogeler.Add(zemin);

        var sira = new TextBlock
            { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, FontSize = 11.5 };
        sira.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        Grid.SetRow(sira, y);
        _izgara.Children.Add(sira);
        s.Ogeler.Add(sira);

        for (var i = 0; i < _sutunlar.Count; i++)
        {
            var alan = _sutunlar[i];
            var deger = kayit?[alan.Anahtar];
            // Defaults are resolved only for brand-new rows when requested; loaded records keep
            // their stored values, including nulls.
            if (kayit == null && varsayilanlar && VarsayilanVar(alan))
                deger = _app.Motor.VarsayilanCoz(alan);
            var hucre = AlanGirdisi.Olustur(_app, alan, deger, kalemHucresi: true);
            hucre.Girdi.Margin = new Thickness(4, 5, 4, 5);
            hucre.Girdi.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetRow(hucre.Girdi, y);
            Grid.SetColumn(hucre.Girdi, i + 1);
            _izgara.Children.Add(hucre.Girdi);
            s.Ogeler.Add(hucre.Girdi);
            s.Hucreler[alan.Anahtar] = hucre;
            // Every cell edit bubbles up as a single editor-level change, except while
            // _hesaplaniyor is set.
            hucre.Degisti += (_, _) => DegisiklikOldu();
            // İlişki seçilince eşlenen alanları bu satıra doldur.
            hucre.IliskiSecildi += (_, iliskili) => Doldur(s, hucre.Alan, iliskili);
        }

        // The handler captures the Satir object rather than an index, so it still removes the
        // right row after earlier rows are deleted and shifted.
        var sil = Ui.SimgeButon("sil", "Satırı sil", () => SatirSil(s));
        sil.Margin = new Thickness(0, 4, 4, 4);
        sil.VerticalAlignment = VerticalAlignment.Center;
        sil.SetResourceReference(Control.ForegroundProperty, "DangerBrush");
        Grid.SetRow(sil, y);
        Grid.SetColumn(sil, _sutunlar.Count + 1);
        _izgara.Children.Add(sil);
        s.Ogeler.Add(sil);

        _satirlar.Add(s);
        Numarala();
        if (odaklan)
        {
            var ilk = s.Hucreler.Values.FirstOrDefault(h => !h.Alan.FormdaSaltOkunur);
            // Focus is deferred to Background priority so it runs after the new controls are added
            // and laid out; only user-added rows reach here, so loading rows raises no Degisti.
            Dispatcher.BeginInvoke(new Action(() => ilk?.Girdi.Odaklan()),
                System.Windows.Threading.DispatcherPriority.Background);
            DegisiklikOldu();
        }
    }

    private void SatirSil(Satir satir)
    {
        // After its elements leave the grid, Yerlestir drops the surplus row definition and moves
        // later rows up one.
        foreach (var o in satir.Ogeler) _izgara.Children.Remove(o);
        _satirlar.Remove(satir);
        Yerlestir();
        if (_satirlar.Count == 0)
            SatirEkle(null, varsayilanlar: false, odaklan: false);   // her zaman en az bir boş satır
        DegisiklikOldu();
    }

    /// <summary>Satırları ızgara satırlarına yerleştirir (0 = başlık, sonra satırlar).</summary>
    private void Yerlestir()
    {
        // Trims trailing row definitions until exactly one per row plus the header remains.
        while (_izgara.RowDefinitions.Count > _satirlar.Count + 1)
            _izgara.RowDefinitions.RemoveAt(_izgara.RowDefinitions.Count - 1);
        for (var i = 0; i < _satirlar.Count; i++)
            foreach (var o in _satirlar[i].Ogeler)
                Grid.SetRow(o, i + 1);
        Numarala();
    }

    private void Numarala()
    {
        for (var i = 0; i < _satirlar.Count; i++)
        {
            // Relies on the row number being the second element added in SatirEkle.
            if (_satirlar[i].Ogeler[1] is TextBlock sira)
                sira.Text = (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The last row has no bottom line, so it does not double the border of the bottom bar.
            _satirlar[i].Zemin.BorderThickness =
                new Thickness(0, 0, 0, i == _satirlar.Count - 1 ? 0 : 1);
        }
        _ozet.Text = _satirlar.Count + " satır";
    }

    private void DegisiklikOldu()
    {
        if (_hesaplaniyor) return;
        Degisti?.Invoke();
    }

    // ---- ilişki doldurma --------------------------------------

    private void Doldur(Satir satir, AlanTanim a, Kayit iliskili)
    {
        // Each Doldur pair maps this row's cell key (kaynak) to a field of the chosen related
        // record (hedef); missing cells, read-only cells and absent related fields are skipped.
        // Writes run with the flag set, then one Degisti is raised.
        if (a.Doldur == null) return;
        _hesaplaniyor = true;
        try
        {
            foreach (var (kaynak, hedef) in a.Doldur)
                if (satir.Hucreler.TryGetValue(kaynak, out var h) && !h.Alan.FormdaSaltOkunur
                    && iliskili.ContainsKey(hedef))
                    h.Yaz(iliskili[hedef]);
        }
        finally { _hesaplaniyor = false; }
        DegisiklikOldu();
    }

    // ---- satır kayıtları --------------------------------------------------------

    /// <summary>Tam satır kaydı (hesap motoru için). Kimliği korunur.</summary>
    private Kayit SatirKaydi(Satir s)
    {
        // Built from every cell's calculation value, not only editable fields, so formulas can
        // read any column.
        var k = new Kayit { ["id"] = s.Id };
        foreach (var (anahtar, h) in s.Hucreler)
            k[anahtar] = h.HesapDegeri();
        return k;
    }

    /// <summary>
    /// Her satırın formüllerini hesaplar, formül alanlarını ekranda da gösterir ve
    /// tam satır listesini döndürür. Tamamen boş satırlar atlanır.
    /// </summary>
    public List<Kayit> Hesapla()
    {
        var sonuc = new List<Kayit>();
        _hesaplaniyor = true;
        try
        {
            foreach (var s in _satirlar)
            {
                var satir = SatirKaydi(s);
                // If formula evaluation throws, the row keeps the values it had and is still
                // written back and returned.
                try { _app.Motor.FormulHesapla(_kalemVarligi, satir); } catch { }
                foreach (var (anahtar, h) in s.Hucreler)
                    if (!string.IsNullOrEmpty(h.Alan.Formul))
                        h.Yaz(satir[anahtar]);
                // Emptiness is checked after formulas but ignores formula fields, so a row holding
                // only computed values is dropped.
                if (!BosMu(s)) sonuc.Add(satir);
            }
        }
        finally { _hesaplaniyor = false; }
        return sonuc;
    }

    /// <summary>Satır tamamen boş: formülsüz alanların hiçbiri dolu değil.</summary>
    private bool BosMu(Satir s)
    {
        foreach (var (_, h) in s.Hucreler)
        {
            if (!string.IsNullOrEmpty(h.Alan.Formul)) continue;
            var d = h.HesapDegeri();
            // A yes/no field counts as filled only when its value converts to non-zero, so an
            // unticked box alone leaves the row empty.
            if (h.Alan.Tip == "evethayir" ? Cevir.Tam(d) != 0 : !Cevir.NullVeyaBos(d))
                return false;
        }
        return true;
    }

    /// <summary>Kaydedilecek satırlar: kimlik ve formda düzenlenen alanlar.</summary>
    public List<Kayit> KayitSatirlari()
    {
        var sonuc = new List<Kayit>();
        foreach (var s in _satirlar)
        {
            // Unlike Hesapla, this returns every row including blank ones, and only fields
            // editable in the form.
            var satir = new Kayit { ["id"] = s.Id };
            foreach (var (anahtar, h) in s.Hucreler)
                if (h.Alan.FormdaDuzenlenir)
                    satir[anahtar] = h.KayitDegeri(_kalemVarligi.Anahtar);
            sonuc.Add(satir);
        }
        return sonuc;
    }

    public void HataGoster(int sira, string alan, string mesaj)
    {
        // sira indexes non-empty rows in the order Hesapla returns them; if the second row is
        // blank, index 1 points at the third row. Out-of-range indices and unknown field keys are
        // ignored.
        var dolu = _satirlar.Where(s => !BosMu(s)).ToList();
        if (sira < 0 || sira >= dolu.Count) return;
        if (dolu[sira].Hucreler.TryGetValue(alan, out var h)) h.Girdi.HataGoster(mesaj);
    }

    /// <summary>
    /// Passing null clears the error shown on each cell.
    /// </summary>
    public void HatalariTemizle() { foreach (var s in _satirlar) foreach (var h in s.Hucreler.Values) h.Girdi.HataGoster(null); }

    /// <summary>Tüm satırları siler, bir boş satırla yeniden başlatır.</summary>
    public void Temizle()
    {
        // Iterates over a copy, removes every row's elements, lets Yerlestir drop all row
        // definitions except the header, then adds one blank row without raising Degisti.
        foreach (var s in _satirlar.ToList())
            foreach (var o in s.Ogeler) _izgara.Children.Remove(o);
        _satirlar.Clear();
        Yerlestir();
        SatirEkle(null, varsayilanlar: false, odaklan: false);
    }
}
