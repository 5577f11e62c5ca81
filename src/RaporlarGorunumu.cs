/*
 * Lists the reports the user can open on the left and renders the selected one on the right,
 * either as a control supplied by a custom report definition or as a run result with summary
 * cards, a bar chart, a table, a period bar and Excel/PDF export. When a single report key is
 * given, no list is built and only the content host is shown. The state is the selection in
 * _secili and the range in _bas/_bit. Every entry point (list click through Sec, navigation
 * through Gezinildi, period buttons) updates those fields and then calls Yenile, which redraws the
 * list and re-renders the report inside an error-catching block. A custom report keeps one
 * SayfaBaglami until the selected key changes, and parameters from navigation wait in
 * _bekleyenParametreler until the next new context is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ALMERO.Belge;
using ALMERO.Veri;

namespace ALMERO.Arayuz;

/// <summary>
/// Raporlar gezgini: soldaki listeden rapor seçilince sağda çalıştırılır, tablo + grafik + özet + Excel'e
/// aktar / PDF. Tarih aralığı seçilebilir. Bir rapor
/// <paramref name="tekRapor"/> ile verilirse yalnız o rapor gösterilir.
/// </summary>
public sealed class RaporlarGorunumu : UserControl, IYenilenebilir, IGezinmeHedefi
{
    private readonly Uygulama _app;
    private readonly string? _tekRapor;
    /// <summary>
    /// Host for whatever RaporCiz or the error cards produce; in single-report mode it is the whole
    /// content of the control.
    /// </summary>
    private readonly ContentControl _icerik = new() { Focusable = false };
    /// <summary>
    /// Filled with one card per accessible report by ListeyiCiz. It is never used in single-report
    /// mode.
    /// </summary>
    private readonly StackPanel _liste = new();
    /// <summary>
    /// Key of the shown report. It stays null only when there is no single report and no accessible
    /// report, and then Yenile draws nothing.
    /// </summary>
    private string? _secili;
    /// <summary>
    /// Null means "let the report choose its range". After a run, RaporCiz fills both from the
    /// result, so the period bar shows the range actually used. Selecting another report clears
    /// them again.
    /// </summary>
    private DateTime? _bas, _bit;
    /// <summary>
    /// The custom report context and the key it was built for. It is reused while the key matches,
    /// so state held by the custom control survives refreshes.
    /// </summary>
    private SayfaBaglami? _ozelBaglam;
    private string? _ozelAnahtar;
    /// <summary>
    /// Entries from a navigation dictionary, minus "k", that are copied once into the next newly
    /// created custom context.
    /// </summary>
    private Dictionary<string, string>? _bekleyenParametreler;

    public RaporlarGorunumu(Uygulama app, string? tekRapor = null)
    {
        _app = app;
        _tekRapor = tekRapor;
        // With no single key, the first accessible report becomes the default selection.
        var raporlar = app.Raporlar.Erisilebilir();
        _secili = tekRapor ?? raporlar.FirstOrDefault()?.Anahtar;

        if (tekRapor is not null)
        {
            Content = _icerik;
        }
        else
        {
            // With nothing to show, an empty-state page replaces the content and the constructor
            // returns before Yenile is ever called.
            if (raporlar.Count == 0)
            {
                Content = Ui.Sayfa(Ui.Kart(Ui.Bos("Bu programda tanımlı rapor yok.", "grafik")));
                return;
            }

            var kaydirici = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = _liste,
                Focusable = false,
                Margin = new Thickness(0)
            };
            var izgara = new Grid { Margin = new Thickness(26, 20, 26, 22) };
            // A fixed 292-wide list column, an 18-wide gap, and the report in the remaining star
            // column.
            izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(292) });
            izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            izgara.Children.Add(kaydirici);
            Grid.SetColumn(_icerik, 2);
            izgara.Children.Add(_icerik);
            Content = izgara;
        }

        Yenile();
    }

    public string? Secili => _secili;

    /// <summary>
    /// Uygulama içi gezgin üzerinden çağrılır: parametre rapor anahtarıysa o rapor seçilir; metin sözlüğü
    /// olarak verilen tarih aralığı ise o dönemle çalıştırılır.
    /// </summary>
    public void Gezinildi(object? parametre)
    {
        if (parametre is string anahtar)
        {
            // Selecting the report already shown does nothing, so its date range is kept; an
            // unknown key is ignored, and so is any key in a single-report view.
            if (_tekRapor is null && _app.Tanim.Raporlar.ContainsKey(anahtar) && anahtar != _secili)
            {
                _secili = anahtar;
                _bas = _bit = null;
                Yenile();
            }

            return;
        }

        if (parametre is null)
        {
            return;
        }

        // Any other parameter is turned into a string dictionary. A null or empty result is
        // ignored.
        var sozluk = Gezgin.MetinSozlugu(parametre);
        if (sozluk is null || sozluk.Count == 0)
        {
            return;
        }

        // "k" wins only if it names a defined report; otherwise the current selection is kept and
        // only the dates apply. For example, {"bas": ..., "bit": ...} without "k" re-runs the open
        // report with that range.
        var hedef = sozluk.TryGetValue("k", out var k) && k is not null && _app.Tanim.Raporlar.ContainsKey(k) ? k : _secili;
        // A single-report view accepts only its own key.
        if (hedef is null || (_tekRapor is not null && hedef != _tekRapor))
        {
            return;
        }

        _secili = hedef;
        _bas = Cevir.Tarih(sozluk.GetValueOrDefault("bas"));
        _bit = Cevir.Tarih(sozluk.GetValueOrDefault("bit"));
        // Reversed bounds are swapped. If either bound is null, the lifted comparison is false and
        // nothing is swapped.
        if (_bas > _bit)
        {
            (_bas, _bit) = (_bit, _bas);
        }

        // "k" is dropped so only the remaining entries reach the custom context. Nulling
        // _ozelBaglam forces RaporCiz to build a new context that picks them up.
        sozluk.Remove("k");
        _ozelBaglam = null;
        _ozelAnahtar = null;
        _bekleyenParametreler = sozluk;
        Yenile();
    }

    public void Sec(string anahtar)
    {
        // Called from a list card. The range is reset so the newly selected report starts from its
        // own default.
        _secili = anahtar;
        _bas = _bit = null;
        Yenile();
    }

    /// <summary>
    /// Son <see cref="Yenile"/> denemesinde yakalanan beklenmeyen hata (varsa).
    /// </summary>
    public Exception? SonHata { get; private set; }

    public void Yenile()
    {
        if (_tekRapor is null)
        {
            ListeyiCiz();
        }

        if (_secili is null)
        {
            return;
        }

        // Cleared before each attempt, so SonHata only reflects the latest render.
        SonHata = null;

        try
        {
            _icerik.Content = RaporCiz(_secili);
        }
        catch (Hata hata)
        {
            // Hata carries a message meant for the user; it is shown as a warning without logging
            // or setting SonHata.
            _icerik.Content = Ui.Kart(Ui.Uyari(hata.Message, "uyari"));
        }
        catch (Exception ex)
        {
            // Any other exception is kept in SonHata, written to the log with the report key, and
            // shown with a hint pointing to the log.
            SonHata = ex;
            _app.GunlukYaz("Rapor çizilemedi (" + _secili + "): " + ex);
            _icerik.Content = Ui.Kart(Ui.Dikey(10,
                Ui.Uyari("Rapor hazırlanamadı: " + ex.Message, "hata"),
                Ui.Ipucu("Ayrıntılar günlük dosyasına yazıldı.")));
        }
    }

    private void ListeyiCiz()
    {
        // The list is rebuilt on every refresh so the highlight follows _secili.
        _liste.Children.Clear();
        foreach (var r in _app.Raporlar.Erisilebilir())
        {
            var secili = r.Anahtar == _secili;
            var kart = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(11),
                Padding = new Thickness(13, 11, 13, 12),
                Margin = new Thickness(0, 0, 0, 8)
            };
            // Resource references, not fixed brushes, so the cards follow theme changes.
            kart.SetResourceReference(Border.BackgroundProperty, secili ? "AccentLightBrush" : "CardBrush");
            kart.SetResourceReference(Border.BorderBrushProperty, secili ? "AccentBrush" : "LineBrush");

            var satir = new Grid();
            satir.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var rozet = Ui.SimgeKarosu(r.Ikon, "ana", 34);
            rozet.VerticalAlignment = VerticalAlignment.Top;
            satir.Children.Add(rozet);

            var govde = new StackPanel { Margin = new Thickness(11, 0, 0, 0) };
            var baslik = new TextBlock { Text = r.Baslik, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            if (secili)
            {
                baslik.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            }

            govde.Children.Add(baslik);
            if (r.Aciklama.Length > 0)
            {
                var ac = Ui.Ipucu(r.Aciklama);
                ac.TextWrapping = TextWrapping.Wrap;
                ac.Margin = new Thickness(0, 2, 0, 0);
                govde.Children.Add(ac);
            }

            Grid.SetColumn(govde, 1);
            satir.Children.Add(govde);
            kart.Child = satir;

            // Copied into a local so each click handler captures its own card's key.
            var anahtar = r.Anahtar;
            // Only unselected cards react to clicks; the selected one is only highlighted.
            if (!secili)
            {
                Ui.Tiklanabilir(kart, () => Sec(anahtar), "AccentBrush");
            }

            _liste.Children.Add(kart);
        }
    }

    private UIElement RaporCiz(string anahtar)
    {
        var rapor = _app.Raporlar.RaporTanimi(anahtar);

        if (rapor.Ozel)
        {
            // Tanımlayanın verdiği denetimi kendi bağlamıyla gösterir. Bağlam raporun boyu sürer ve
            // raporun kendi yenilemesini çağırır; bu yüzden her Yenile()'de yeniden kurulmaz.
            if (_ozelBaglam is null || _ozelAnahtar != anahtar)
            {
                // The context starts with "k" set to the report key. Its callbacks route refresh,
                // open, new-record and notify requests back through this view and the navigator.
                _ozelBaglam = new SayfaBaglami(new Dictionary<string, string?> { ["k"] = anahtar })
                {
                    YenileIslemi = Yenile,
                    AcIslemi = (v, id) => Gezgin.Ac(v, id),
                    YeniKayitIslemi = (v, on) =>
                    {
                        // The report is refreshed only when KayitIslemleri.Yeni returns a non-null
                        // result.
                        if (KayitIslemleri.Yeni(_app, v, on is null ? null : new Dictionary<string, object?>(on)) is not null)
                        {
                            Yenile();
                        }
                    },
                    BildirIslemi = (tur, mesaj) => Gezgin.Bildir(tur, mesaj),
                    Ek = this
                };
                // Pending navigation entries are written over the context parameters and then
                // dropped, so they apply to one context only.
                if (_bekleyenParametreler is { } bekleyen)
                {
                    foreach (var p in bekleyen)
                    {
                        _ozelBaglam.Parametreler[p.Key] = p.Value;
                    }

                    _bekleyenParametreler = null;
                }

                _ozelAnahtar = anahtar;
            }

            // The definition may return a SayfaIcerigi, which supplies both body and actions, or a
            // bare UIElement. Anything else falls back to an empty-state message.
            var cocuk = _app.Raporlar.Ozel(anahtar, _ozelBaglam);
            var sayfa = cocuk as SayfaIcerigi;
            UIElement govde = sayfa is not null ? sayfa.Icerik : cocuk as UIElement ?? Ui.Bos("Rapor boş döndü.", "grafik");
            var ozelAksiyonlar = sayfa?.Aksiyonlar.ToArray() ?? [];

            // Gezgine gömülüyken kabuk zaten başlık çiziyor; aksiyonları o şeridin sağına alırız.
            var ust = _tekRapor is null
                ? Ui.SayfaBasligi(rapor.Baslik, rapor.Aciklama.Length > 0 ? rapor.Aciklama : null, ozelAksiyonlar)
                : AksiyonSatiri(null, ozelAksiyonlar);
            return Kaydir(Ui.Dikey(16, ust, govde));
        }

        // Dates go out as invariant yyyy-MM-dd strings. Null bounds let Calistir pick the range.
        var sonuc = _app.Raporlar.Calistir(anahtar,
            _bas?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            _bit?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        // Only null bounds are filled from the result, and ParseExact needs Bas/Bit in exactly
        // yyyy-MM-dd form.
        _bas ??= DateTime.ParseExact(sonuc.Bas, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        _bit ??= DateTime.ParseExact(sonuc.Bit, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

        var disa = Ui.Buton("Excel'e Aktar", "ikincil", "excel", () => ExceleAktar(sonuc));
        var pdf = Ui.Buton("PDF", "ikincil", "pdf", () => PdfAc(sonuc));
        disa.Margin = new Thickness(0, 0, 8, 0);
        // Shown next to the title: the formatted range, or "Tüm kayıtlar" when the report is not
        // date-filtered.
        var ozet = sonuc.TarihFiltreli ? Tr.TarihBicim(sonuc.Bas) + " – " + Tr.TarihBicim(sonuc.Bit) : "Tüm kayıtlar";
        // Gezgine gömülüyken kabuk başlığı çizdiğinden yalnız özet ve aksiyonlar gösterilir.
        var baslikSatiri = _tekRapor is null
            ? Ui.SayfaBasligi(rapor.Baslik, (rapor.Aciklama.Length > 0 ? rapor.Aciklama + "  ·  " : string.Empty) + ozet, disa, pdf)
            : AksiyonSatiri(ozet, new UIElement[] { disa, pdf });

        var parcalar = new List<UIElement> { baslikSatiri };
        if (sonuc.TarihFiltreli)
        {
            // The period bar appears only for date-filtered reports.
            parcalar.Add(DonemCubugu());
        }

        var ist = new List<UIElement>();
        // One stat card for each measure whose total is non-null. The label is "Toplam kayıt" for
        // "say" measures. The icon is "liste" for counts, "para" when the measure's field is of
        // type para, and "grafik" otherwise.
        for (var i = 0; i < sonuc.Olcumler.Count; i++)
        {
            if (sonuc.Toplamlar[i] is { } toplam)
            {
                var olcum = sonuc.Olcumler[i];
                // The colour rotates on the number of cards already added, not on the measure
                // index. With totals only for measures 0, 2 and 3, the tones are mavi, yesil, mor.
                var ton = new[] { "mavi", "yesil", "mor", "turuncu" }[ist.Count % 4];
                ist.Add(Ui.Istatistik(
                    olcum.Islem == "say" ? "Toplam kayıt" : Tr.TrBasBuyuk(olcum.Etiket),
                    sonuc.ToplamMetinleri[i],
                    olcum.Islem == "say" ? "liste" : sonuc.Varlik.Alan(olcum.Alan)?.Tip == "para" ? "para" : "grafik",
                    ton,
                    sonuc.Satirlar.Count + " grup"));
            }
        }

        if (ist.Count > 0)
        {
            // At most four columns. For example, 6 cards give a 4-column grid and 2 cards give 2
            // columns.
            parcalar.Add(Ui.Izgara(ist, System.Math.Min(4, ist.Count), 16, 200));
        }

        // The chart needs both the definition flag and data. Group labels are cut to 14
        // characters, and the card is titled after the first measure.
        if (rapor.Grafik && sonuc.Grafik.Count > 0)
        {
            var grafik = Ui.CubukGrafik(
                sonuc.Grafik.Select(g => (Tr.Kisalt(g.Item1, 14), (double)g.Item2)),
                sonuc.GrafikBicimi);
            parcalar.Add(Ui.Kart(grafik, sonuc.Olcumler.FirstOrDefault()?.Etiket is { } ilkEtiket ? Tr.TrBasBuyuk(ilkEtiket) : "Grafik",
                ustMetin: "Gruplara göre (en çok 24)"));
        }

        // The group column is twice as wide as each measure column. Each row is the group label
        // followed by the measure texts.
        var sutunlar = new List<TabloSutunu> { new(sonuc.GrupBasligi, false, "2*", 0, false) };
        sutunlar.AddRange(sonuc.Olcumler.Select(o => new TabloSutunu(Tr.TrBasBuyuk(o.Etiket), true, "*", 0, false)));
        var satirlar = sonuc.Satirlar.Select(s => new object?[] { s.GrupEtiketi }.Concat(s.Metinler).ToList()).ToList();
        // The total row exists only when there are rows. Empty total texts become null cells.
        var toplamsatiri = sonuc.Satirlar.Count > 0
            ? new object?[] { "Toplam" }.Concat(sonuc.ToplamMetinleri.Select(t => t.Length > 0 ? (object?)t : null)).ToArray()
            : null;
        parcalar.Add(Ui.Kart(
            Ui.Tablo(sutunlar, satirlar, toplamsatiri, bosYazi: "Seçilen aralıkta veri yok."),
            "Rapor tablosu",
            ustMetin: sonuc.Satirlar.Count + " satır"));

        return Kaydir(Ui.Dikey(16, parcalar.ToArray()));
    }

    /// <summary>
    /// Gezgine gömülü rapor için üst satır: sağda aksiyonlar, solda özet. Aksiyon ve özet yoksa null döner.
    /// </summary>
    private static Grid? AksiyonSatiri(string? ozet, IReadOnlyList<UIElement> aksiyonlar)
    {
        // Returns null when there is neither a summary nor an action, so callers may place a null
        // header.
        if (string.IsNullOrWhiteSpace(ozet) && aksiyonlar.Count == 0)
        {
            return null;
        }

        var izgara = new Grid();
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (!string.IsNullOrWhiteSpace(ozet))
        {
            var metin = new TextBlock
            {
                Text = ozet,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            metin.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            izgara.Children.Add(metin);
        }

        if (aksiyonlar.Count > 0)
        {
            var aksiyonPaneli = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            foreach (var el in aksiyonlar)
            {
                aksiyonPaneli.Children.Add(el);
            }

            // The last action's margin is zeroed so the row ends flush with the right edge.
            // Buttons such as the Excel one carry a right margin of 8.
            if (aksiyonPaneli.Children[^1] is FrameworkElement son)
            {
                son.Margin = new Thickness(0);
            }

            Grid.SetColumn(aksiyonPaneli, 1);
            izgara.Children.Add(aksiyonPaneli);
        }

        return izgara;
    }

    private UIElement Kaydir(UIElement icerik)
    {
        // In single-report mode there is no outer grid margin, so the margin is set on the content
        // here.
        if (_tekRapor is not null && icerik is FrameworkElement cerceve)
        {
            cerceve.Margin = new Thickness(26, 20, 26, 26);
        }

        // Horizontal scrolling is disabled so the content is laid out to the available width.
        return new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = icerik,
            Focusable = false
        };
    }

    private UIElement DonemCubugu()
    {
        // The pickers start from the current range, which RaporCiz has already filled from the
        // last result.
        var bas = new DatePicker { SelectedDate = _bas, Width = 140 };
        var bit = new DatePicker { SelectedDate = _bit, Width = 140 };
        var uygula = Ui.Buton("Uygula", "ikincil", "filtre", () =>
        {
            // The picked dates are read only when Uygula is pressed. A cleared picker yields null,
            // which lets the report choose that bound again.
            _bas = bas.SelectedDate;
            _bit = bit.SelectedDate;
            if (_bas > _bit)
            {
                (_bas, _bit) = (_bit, _bas);
            }

            Yenile();
        });

        // Hazır dönemler
        var bugun = DateTime.Today;
        // First day of the current month, the anchor for every preset.
        var ay1 = new DateTime(bugun.Year, bugun.Month, 1);
        UIElement Hazir(string etiket, DateTime b1, DateTime b2)
        {
            var dugme = Ui.Buton(etiket, "hayalet", null, () =>
            {
                _bas = b1;
                _bit = b2;
                Yenile();
            });
            dugme.Margin = new Thickness(4, 0, 0, 0);
            return dugme;
        }

        var panel = new WrapPanel();
        var donem = Ui.Ipucu("Dönem:");
        donem.VerticalAlignment = VerticalAlignment.Center;
        donem.Margin = new Thickness(0, 0, 8, 0);
        panel.Children.Add(donem);
        panel.Children.Add(bas);
        var tire = Ui.Ipucu("–");
        tire.Margin = new Thickness(6, 0, 6, 0);
        tire.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(tire);
        panel.Children.Add(bit);
        uygula.Margin = new Thickness(8, 0, 8, 0);
        panel.Children.Add(uygula);
        panel.Children.Add(Hazir("Bu ay", ay1, bugun));
        // "Geçen ay" runs from the first of last month to the day before the first of this month,
        // so month length is handled. "Son 12 ay" starts on the first of the month eleven months
        // back and covers twelve calendar months including this one.
        panel.Children.Add(Hazir("Geçen ay", ay1.AddMonths(-1), ay1.AddDays(-1)));
        panel.Children.Add(Hazir("Bu yıl", new DateTime(bugun.Year, 1, 1), bugun));
        panel.Children.Add(Hazir("Son 12 ay", ay1.AddMonths(-11), bugun));

        var kart = new Border
        {
            Child = panel,
            Padding = new Thickness(12, 10, 12, 10)
        };
        kart.SetResourceReference(FrameworkElement.StyleProperty, "Card");
        return kart;
    }

    private void ExceleAktar(RaporSonucu r)
    {
        const string filtre = "Excel dosyası|*.xlsx";
        // The suggested name is the report title shortened with "-" separators plus today's
        // invariant date. A null path from the dialog means the user cancelled.
        var ad = Tr.KisaAdYap(r.Rapor.Baslik, "-") + "-" + DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var yol = Ileti.DosyaKaydet(filtre, ad + ".xlsx");
        if (yol is null)
        {
            return;
        }

        try
        {
            // After a successful write, a success notice is shown and the file is opened. Only IO,
            // access and Hata errors turn into an error message; other exceptions propagate.
            _app.Excel.RaporAktar(r, yol);
            Bildirim.Basari("Rapor Excel'e aktarıldı", System.IO.Path.GetFileName(yol));
            Ileti.KabuklaAc(yol);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or Hata)
        {
            Ileti.Hata("Excel dosyası yazılamadı: " + ex.Message);
        }
    }

    /// <summary>Rapor sonucunun PDF belgesi (başlık, açıklama ve toplam satırlı tablo).</summary>
    public static BelgeYazici RaporBelgesi(Uygulama app, RaporSonucu r)
    {
        // Subtitle is the range or "Tüm kayıtlar". The final argument is true when there are more
        // than four measures.
        var belge = BelgeServisi.Yazici(app, r.Rapor.Baslik,
            r.TarihFiltreli ? Tr.TarihBicim(r.Bas) + " – " + Tr.TarihBicim(r.Bit) : "Tüm kayıtlar", null, DateTime.Today,
            r.Olcumler.Count > 4);
        if (r.Rapor.Aciklama.Length > 0)
        {
            belge.Paragraf(r.Rapor.Aciklama);
        }

        var basliklar = r.Basliklar.ToList();
        // Rows and the total row mirror the on-screen table: group label first, then the measure
        // texts.
        var satirlar = r.Satirlar.Select(s => (IReadOnlyList<string>)new[] { s.GrupEtiketi }.Concat(s.Metinler).ToList()).ToList();
        var toplam = r.Satirlar.Count > 0 ? (IReadOnlyList<string>)new[] { "Toplam" }.Concat(r.ToplamMetinleri).ToList() : null;
        // Column indexes 1 through the measure count mark the measure columns, since column 0
        // holds the group label.
        BelgeServisi.TabloYaz(belge, basliklar, satirlar, Enumerable.Range(1, r.Olcumler.Count), toplam);
        return belge;
    }

    private void PdfAc(RaporSonucu r)
    {
        try
        {
            // Saved under the documents folder as title plus today's date. The created file name
            // is then recorded as a "disa" entry.
            var yol = Yazdirici.KaydetVeAc(RaporBelgesi(_app, r), _app.Yollar.BelgelerKlasoru,
                r.Rapor.Baslik + " " + DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            _app.KayitEkle("disa", null, null, System.IO.Path.GetFileName(yol) + " raporu oluşturuldu");
        }
        catch (Exception ex)
        {
            // Any failure while building, saving or recording the PDF is reported with a fixed
            // message.
            Ileti.Hata(ex, "Rapor PDF'i oluşturulamadı.");
        }
    }
}
