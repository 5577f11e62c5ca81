/*
 * A WPF control that lists the records of one entity definition, with a toolbar, a filter bar, a
 * paged data grid and a record detail panel beside it. The toolbar buttons depend on permissions,
 * the filters come from the definition's filter fields, and the grid columns follow its list
 * fields. Filter edits, sort clicks, page buttons, detail-panel saves and the static
 * KayitIslemleri.Degisti event all end in a call to Yukle, and Istek builds the query from the
 * current state. That state is the page, the sort key, an optional pinned record id and extra
 * filters that have no control on the bar. _yukleniyor is raised while filters are cleared from
 * code, so the bar's change handler does not reload and the detail panel is not reset.
 */
namespace ALMERO.Arayuz;

using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ALMERO.Belge;
using ALMERO.Veri;

/// <summary>Bir varlık türünün liste ekranı: araç çubuğu, süzgeçler, sayfalanabilir tablo, sağda anlık kayıt ayrıntısı.</summary>
public sealed partial class ListeGorunumu : UserControl, IYenilenebilir, IAramaHedefi, IGezinmeHedefi
{
    private readonly Uygulama _app;
    private readonly VarlikTanim _t;
    private readonly AracCubugu _arac = new();
    private readonly FiltreCubugu _filtre;
    private readonly DataGrid _tablo = new();
    private readonly KayitDetayPaneli _detay;
    private readonly ToplamSatiri? _toplam;
    private readonly Border _sayfalama = new() { BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(12, 6, 10, 6) };
    private readonly Border _bilgiCubugu = new() { Margin = new Thickness(0, 0, 0, 10), Visibility = Visibility.Collapsed };
    /// <summary>
    /// Filters that have no control on the bar, or whose value the bar control did not accept. A
    /// null value is sent as "__bos" and shown as "(boş)".
    /// </summary>
    private readonly Dictionary<string, string> _ekFiltreler = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys of the filters actually placed on the bar, in definition order. Keys with no field
    /// definition are never added, so Istek and Yeni can index _t.Alanlar with them.
    /// </summary>
    private readonly List<string> _filtreAlanlari = [];
    private readonly bool _yazabilir;
    private readonly bool _silebilir;
    private Button? _duzenleDugmesi, _silDugmesi, _yazdirDugmesi;

    /// <summary>
    /// When set, Istek adds an id condition so the list holds only this record. It stays set until
    /// the info bar, a delete of that record, or a new filter or search clears it.
    /// </summary>
    private long? _sabitId;
    /// <summary>
    /// Field key of the server-side sort, with a leading "-" for descending. It stays unset until a
    /// column header is clicked.
    /// </summary>
    private string _siralama;
    private int _sayfa = 1;
    private ListeSonucu? _sonuc;
    private bool _yukleniyor;

    public ListeGorunumu(Uygulama app, string varlik)
    {
        _app = app;
        _t = app.Varlik(varlik);
        // Writing needs the permission, a definition that is not read-only, and no KalemUst, so
        // line-item entities cannot be added or edited from here.
        _yazabilir = app.Kimlik.Izin(varlik, "yaz") && !_t.SaltOkunur && _t.KalemUst == null;
        _silebilir = app.Kimlik.Izin(varlik, "sil") && !_t.Silinemez;

        _detay = new KayitDetayPaneli(app);
        // A save or delete made inside the detail panel refreshes the list.
        _detay.KayitDegisti += (_, _) => Yukle();

        // Araç çubuğu
        if (_yazabilir) _arac.Birincil(_t.YeniMetni, "ekle", Yeni);
        if (_yazabilir) _duzenleDugmesi = _arac.Ekle("Düzenle", "duzenle", Duzenle);
        if (_silebilir) _silDugmesi = _arac.Ekle("Sil", "sil", Sil, "tehlike");
        if (_t.Yazdir || app.Tanim.Belgeler.Values.Any(b => b.Varlik == varlik))
            _yazdirDugmesi = _arac.Ekle("Yazdır", "yazdir", YazdirMenusu);
        _arac.Ekle("Excel'e Aktar", "excel", ExceleAktar);
        if (_yazabilir) _arac.Ekle("Excel'den Aktar", "yukle", () => Gezgin.Sayfa("__aktar", new { v = varlik }));
        // Only the buttons that were created are passed, so each one is enabled only while a row
        // is selected.
        _arac.SecimGerektirir([.. new[] { _duzenleDugmesi, _silDugmesi, _yazdirDugmesi }.Where(b => b != null).Select(b => b!)]);
        Button yenile = Ui.Buton("Yenile", "hayalet", "yenile", () => Yukle());
        _arac.Sag(yenile);

        // Süzgeçler
        _filtre = new FiltreCubugu(_t.AraAlanlari.Count > 0 ? $"{_t.Baslik} içinde ara…" : "Kayıt no ile ara…");
        foreach (string anahtar in _t.Filtreler)
        {
            AlanTanim? alan = _t.Alan(anahtar);
            if (alan == null) continue;
            // The control is chosen by field type: a date range, a drop-down, or a free-text box
            // for the default case.
            switch (alan.Tip)
            {
                case "tarih": case "tarihsaat":
                    _filtre.TarihAraligiEkle(anahtar, $"{alan.Etiket} başı", "bitişi");
                    break;
                case "secim":
                    _filtre.SecimEkle(anahtar, $"{alan.Etiket}: tümü",
                        (alan.Secenekler ?? []).Select(kv => new SecimOgesi(kv.Key, kv.Value,
                            alan.Renkler != null && alan.Renkler.TryGetValue(kv.Key, out string? r) ? r : null)));
                    break;
                case "evethayir":
                    _filtre.SecimEkle(anahtar, $"{alan.Etiket}: tümü", [new("1", "Evet"), new("0", "Hayır")]);
                    break;
                case "kullanici":
                    _filtre.SecimEkle(anahtar, $"{alan.Etiket}: tümü", app.Kullanicilar().Select(kv => new SecimOgesi(kv.Key.ToString(System.Globalization.CultureInfo.InvariantCulture), kv.Value)));
                    break;
                case "iliski":
                    // If the engine returns an option list, the relation filter is a drop-down of
                    // id to name; otherwise it is a 120-wide text box for a record number.
                    List<IliskiSecenegi>? sec = app.Motor.IliskiFiltreSecenekleri(alan);
                    if (sec != null) _filtre.SecimEkle(anahtar, $"{alan.Etiket}: tümü", sec.Select(s => new SecimOgesi(s.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), s.Ad)));
                    else _filtre.MetinEkle(anahtar, $"{alan.Etiket} (no)", 120);
                    break;
                default:
                    _filtre.MetinEkle(anahtar, alan.Etiket);
                    break;
            }
            _filtreAlanlari.Add(anahtar);
        }
        // Any user change to the filters returns to page 1. Changes made while _yukleniyor is set
        // are ignored, because the calling code reloads once itself.
        _filtre.Degisti += (_, _) => { if (_yukleniyor) return; _sayfa = 1; Yukle(); };

        // Tablo
        SutunlariKur();
        _tablo.Sorting += Siralama;
        _tablo.SelectionChanged += (_, _) =>
        {
            _arac.SecimVar(_tablo.SelectedItem != null);
            // While a load is running, a cleared selection leaves the detail panel as it is
            // instead of switching it to the empty prompt.
            if (_tablo.SelectedItem is ListeSatiri s) _detay.Goster(_t.Anahtar, s.Id);
            else if (!_yukleniyor) _detay.BosGoster("Ayrıntıları görmek için listeden bir kayıt seçin.", "gelen");
        };
        // Each row's colour is looked up by record id in the last result. Before any result
        // exists, or for ids with no entry, rows get no colour.
        VeriTablosu.SatirRengiBagla(_tablo, o => o is ListeSatiri s && _sonuc != null && _sonuc.SatirRenkleri.TryGetValue(s.Id, out string? r) ? r : null);
        // Double-click and Enter open the editor only when the user can write; otherwise they do
        // nothing.
        VeriTablosu.CiftTiklama(_tablo, _ => { if (_yazabilir) Duzenle(); });
        VeriTablosu.EnterIleAc(_tablo, _ => { if (_yazabilir) Duzenle(); });
        // Space deletes the selected row when deleting is allowed. Marking the key handled keeps
        // the grid from also acting on it.
        _tablo.PreviewKeyDown += (_, e) => { if (e.Key == Key.Space && _silebilir && _tablo.SelectedItem != null) { e.Handled = true; Sil(); } };

        // Alt kısım: sayfalama + toplam satırı
        var alt = new DockPanel { };
        DockPanel.SetDock(_sayfalama, Dock.Bottom);
        _sayfalama.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        alt.Children.Add(_sayfalama);
        // The totals row is created only when some list field is marked Toplam, is numeric and is
        // not virtual.
        if (_t.ListeAlanlari.Any(la => _t.Alanlar[la] is { Toplam: true, Sanal: false, Sayisal: true }))
        {
            _toplam = new ToplamSatiri(_tablo) { CornerRadius = new CornerRadius(0) };
            alt.Children.Add(_toplam);
        }
        VeriTablosu.SetAlt(_tablo, alt);

        // İçerik düzeni
        var govde = new Grid { Margin = new Thickness(26, 18, 26, 22) };
        govde.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        govde.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        govde.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        govde.RowDefinitions.Add(new RowDefinition());
        govde.Children.Add(_arac);
        Grid.SetRow(_filtre, 1); govde.Children.Add(_filtre);
        Grid.SetRow(_bilgiCubugu, 2); govde.Children.Add(_bilgiCubugu);

        var tablo = new Grid();
        tablo.ColumnDefinitions.Add(new ColumnDefinition { MinWidth = 360 });
        tablo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        // The detail column starts at 440 for entities with line items and 400 otherwise, and the
        // splitter can resize it between 320 and 820.
        tablo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(_t.Kalemler != null ? 440 : 400), MinWidth = 320, MaxWidth = 820 });
        tablo.Children.Add(_tablo);
        var ayirici = new GridSplitter { Width = 14, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, ResizeBehavior = GridResizeBehavior.PreviousAndNext, Background = Brushes.Transparent, ToolTip = "Ayrıntı panelinin genişliğini değiştirmek için sürükleyin", Focusable = false };
        Grid.SetColumn(ayirici, 1); tablo.Children.Add(ayirici);
        Grid.SetColumn(_detay, 2); tablo.Children.Add(_detay);
        Grid.SetRow(tablo, 3);
        govde.Children.Add(tablo);

        Content = govde;
        // The constructor already loads once, so the first Loaded skips the reload. Later Loaded
        // events, such as when the view is shown again, reload because data may have changed
        // meanwhile.
        bool ilkYukleme = true;
        // Subscribing to the static event on Loaded and removing it on Unloaded keeps a detached
        // view from being reloaded or held alive by the event.
        Loaded += (_, _) => { KayitIslemleri.Degisti += VeriDegisti; if (!ilkYukleme) Yukle(); ilkYukleme = false; };
        Unloaded += (_, _) => KayitIslemleri.Degisti -= VeriDegisti;

        Yukle();
        // Selecting the first row makes the detail panel open with a record instead of empty.
        if (_tablo.Items.Count > 0) _tablo.SelectedIndex = 0;
    }

    public VarlikTanim Varlik => _t;
    public DataGrid Tablo => _tablo;
    public KayitDetayPaneli Detay => _detay;
    public ListeSonucu? Sonuc => _sonuc;

    /// <summary>
    /// The entity and id in the event are not checked, so any record change reloads the list, but
    /// only while the control is loaded.
    /// </summary>
    private void VeriDegisti(object? sender, (string Varlik, long Id) e)
    {
        if (!IsLoaded) return;
        Yukle();
    }

    // ── Tablo ────────────────────────────────────────────
    private void SutunlariKur()
    {
        // Column i binds to Metin[i] and Renk[i] of ListeSatiri, so Satir must fill its arrays in
        // this same ListeAlanlari order. For example, the third list field binds "Metin[2]".
        _tablo.Columns.Clear();
        for (int i = 0; i < _t.ListeAlanlari.Count; i++)
        {
            AlanTanim a = _t.Alanlar[_t.ListeAlanlari[i]];
            string bn = "Metin[" + i.ToString(System.Globalization.CultureInfo.InvariantCulture) + "]";
            DataGridColumn sutun;
            // Choice fields with a colour map get a badge column. Other fields get a text column
            // whose width is set by type, and the first column is the widest.
            if (a.Tip == "secim" && a.Renkler is { Count: > 0 })
                sutun = Sutun.Rozet(a.Etiket, bn, "Renk[" + i.ToString(System.Globalization.CultureInfo.InvariantCulture) + "]", "Auto", 110);
            else if (a.Sayisal)
                sutun = Sutun.Metin(a.Etiket, bn, a.Tip == "para" ? "1.1*" : "0.9*", 86, a.Tip == "para", false, null, null, true);
            else
                sutun = Sutun.Metin(a.Etiket, bn, i == 0 ? "1.5*" : a.Tip switch { "tarih" => "105", "tarihsaat" => "135", "evethayir" => "80", "telefon" => "125", "iliski" => "1.4*", _ => "1.2*" }, i == 0 ? 130 : a.Tip is "tarih" or "evethayir" ? 80 : 96, i == 0, false, null, null, false);
            // The sort path is the field key, which Siralama sends to the query. Virtual fields
            // cannot be sorted.
            sutun.SortMemberPath = a.Anahtar;
            sutun.CanUserSort = !a.Sanal;
            _tablo.Columns.Add(sutun);
        }
        // With no list fields, a single Id column keeps the grid usable.
        if (_tablo.Columns.Count == 0)
            _tablo.Columns.Add(new DataGridTextColumn { Header = _t.Tekil, Binding = new System.Windows.Data.Binding("Id"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
    }

    private void Siralama(object? sender, DataGridSortingEventArgs e)
    {
        // The grid's own in-memory sort is cancelled. Sorting is done by the query so that it
        // covers every page, not just the visible rows.
        e.Handled = true;
        string? alan = e.Column.SortMemberPath;
        // Clicks on columns that the engine does not report as stored are ignored.
        if (string.IsNullOrEmpty(alan) || !_app.Motor.KolonVar(_t, alan)) return;
        // Ascending becomes descending; no direction or descending becomes ascending. Clicking
        // "tarih" once gives "tarih", and a second click gives "-tarih".
        bool arti = e.Column.SortDirection != ListSortDirection.Ascending;
        _siralama = (arti ? "" : "-") + alan;
        // Only one column shows a sort arrow at a time.
        foreach (DataGridColumn c in _tablo.Columns) c.SortDirection = null;
        e.Column.SortDirection = arti ? ListSortDirection.Ascending : ListSortDirection.Descending;
        _sayfa = 1;
        Yukle();
    }

    /// <summary>
    /// With tumu set, Adet is 0, as the Excel export passes it. Otherwise the page size is clamped
    /// to 5–200, so a SayfaBasina of 500 gives 200 and 0 gives 5.
    /// </summary>
    private ListeIstegi Istek(bool tumu = false)
    {
        var istek = new ListeIstegi
        {
            Arama = _filtre.AramaMetni,
            Siralama = _siralama,
            Sayfa = _sayfa,
            Adet = tumu ? 0 : Math.Clamp(_t.SayfaBasina, 5, 200),
        };
        foreach (string anahtar in _filtreAlanlari)
        {
            string tip = _t.Alanlar[anahtar].Tip;
            if (tip is "tarih" or "tarihsaat")
            {
                (DateTime? bas, DateTime? bit) = _filtre.TarihAraligi(anahtar);
                // A date range becomes two keys, key__bas and key__bit, each formatted yyyy-MM-dd
                // in the invariant culture, so any time part is dropped.
                if (bas != null) istek.Filtreler[anahtar + "__bas"] = bas.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                if (bit != null) istek.Filtreler[anahtar + "__bit"] = bit.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                // A drop-down value takes precedence over text for the same key, and empty values
                // are not sent.
                string? deger = _filtre.Secim(anahtar) ?? _filtre.Metin(anahtar);
                if (!string.IsNullOrEmpty(deger)) istek.Filtreler[anahtar] = deger;
            }
        }
        // Extra filters never override a value already taken from the bar.
        foreach (var (anahtar, deger) in _ekFiltreler)
            if (!istek.Filtreler.ContainsKey(anahtar)) istek.Filtreler[anahtar] = deger ?? "__bos";
        if (_sabitId is { } id) istek.EkKosul = new Kosul { ["id"] = id };
        return istek;
    }

    /// <summary>
    /// Builds the display text per list field in column order. Binding to these strings keeps the
    /// grid independent of the record's raw values.
    /// </summary>
    private ListeSatiri Satir(Kayit k)
    {
        int n = _t.ListeAlanlari.Count;
        string[] metin = new string[n], renk = new string[n];
        for (int i = 0; i < n; i++)
        {
            AlanTanim a = _t.Alanlar[_t.ListeAlanlari[i]];
            object? deger = k[a.Anahtar];
            metin[i] = Alan.Goster(a, deger, _app, k);
            // An empty first column is replaced by "Tekil #Id", so each row still has a visible
            // label.
            if (i == 0 && metin[i].Length == 0) metin[i] = _t.Tekil + " #" + k.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // A colour is set only for coloured choice fields with visible text that the user may
            // see. A value missing from the map gets "gri".
            if (a.Tip == "secim" && a.Renkler != null && metin[i].Length > 0 && _app.Kimlik.AlaniGorur(a))
                renk[i] = a.Renkler.TryGetValue(Cevir.Metin(deger), out string? c) ? c : "gri";
        }
        return new ListeSatiri { Kayit = k, Metin = metin, Renk = renk };
    }

    /// <summary>
    /// Column 0 always shows the "Toplam" label. Other columns show a total only where the result
    /// has one for that field key.
    /// </summary>
    private void ToplamlariYaz(ListeSonucu sonuc, int gorunen)
    {
        if (_toplam == null) return;
        _toplam.Temizle();
        if (_tablo.Columns.Count == 0) return;
        _toplam.Ayarla(0, "Toplam");
        // Both counts bound the loop because the fallback Id column can exist when there are no
        // list fields.
        for (int i = 0; i < _t.ListeAlanlari.Count && i < _tablo.Columns.Count; i++)
        {
            string anahtar = _t.ListeAlanlari[i];
            if (i > 0 && sonuc.Toplamlar.ContainsKey(anahtar))
                _toplam.Ayarla(_tablo.Columns[i], sonuc.ToplamMetni(anahtar, _app));
        }
    }

    private void SayfalamayiYaz(ListeSonucu sonuc)
    {
        // The pager is hidden when the result has one page or none.
        if (sonuc.SayfaSayisi <= 1) { _sayfalama.Visibility = Visibility.Collapsed; return; }
        _sayfalama.Visibility = Visibility.Visible;
        var dizgi = new Grid();
        dizgi.ColumnDefinitions.Add(new ColumnDefinition());
        dizgi.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        dizgi.Children.Add(Ui.Ipucu(sonuc.Toplam.ToString("#,##0", Tr.Kultur) + " kayıt  ·  sayfa " + sonuc.Sayfa + " / " + sonuc.SayfaSayisi));
        ((TextBlock)dizgi.Children[0]).VerticalAlignment = VerticalAlignment.Center;
        var okla = new StackPanel { Orientation = Orientation.Horizontal };
        okla.Children.Add(SayfaDugmesi("Önceki", sonuc.Sayfa - 1, sonuc.Sayfa > 1, false, "geri"));
        // Up to five page numbers are shown around the current one. Page 1 of 10 shows 1–3, page 5
        // of 10 shows 3–7, and page 10 of 10 shows 8–10.
        for (int i = Math.Max(1, sonuc.Sayfa - 2); i <= Math.Min(sonuc.SayfaSayisi, sonuc.Sayfa + 2); i++)
            okla.Children.Add(SayfaDugmesi(i.ToString(System.Globalization.CultureInfo.InvariantCulture), i, true, i == sonuc.Sayfa));
        okla.Children.Add(SayfaDugmesi("Sonraki", sonuc.Sayfa + 1, sonuc.Sayfa < sonuc.SayfaSayisi, false, "ileri"));
        Grid.SetColumn(okla, 1); dizgi.Children.Add(okla);
        _sayfalama.Child = dizgi;
    }

    private void BilgiCubugunuYaz()
    {
        var parca = new List<string>();
        // The info bar reports the pin and the extra filters, because neither is visible on the
        // filter bar.
        if (_sabitId is { } id) parca.Add("Yalnızca “" + _app.GorunumAdi(_t.Anahtar, id) + "” kaydı gösteriliyor");
        foreach (var (anahtar, deger) in _ekFiltreler)
        {
            AlanTanim? a = _t.Alan(anahtar);
            // The label falls back to the raw key. A known field's value is parsed from its input
            // form and then formatted like a cell.
            parca.Add((a?.Etiket ?? anahtar) + ": " + (deger == null ? "(boş)" : a == null ? deger : Alan.Goster(a, Alan.GirdidenAl(a, deger), _app)));
        }
        if (parca.Count == 0) { _bilgiCubugu.Visibility = Visibility.Collapsed; return; }
        var dizgi = new Grid();
        dizgi.ColumnDefinitions.Add(new ColumnDefinition());
        dizgi.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        dizgi.Children.Add(Ui.Uyari(string.Join("  ·  ", parca), "bilgi", "Süzgeç"));
        Button kapat = Ui.Buton("Tümünü göster", "ikincil", "kapat", () =>
        {
            // Only the pin and the extra filters are cleared; values on the filter bar stay.
            _sabitId = null; _ekFiltreler.Clear(); _sayfa = 1; Yukle();
        });
        kapat.Margin = new Thickness(10, 0, 0, 0);
        kapat.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(kapat, 1); dizgi.Children.Add(kapat);
        _bilgiCubugu.Child = dizgi;
        _bilgiCubugu.Visibility = Visibility.Visible;
    }

    // ── Eylemler ─────────────────────────────────────────
    private long? SeciliId => (_tablo.SelectedItem as ListeSatiri)?.Id;

    /// <summary>
    /// Prefills the new record from the active filters: first non-null extra filters on known
    /// fields, then bar drop-down values, which win for the same key. Dates and free-text filters
    /// are not copied.
    /// </summary>
    private void Yeni()
    {
        var baslangic = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var (anahtar, deger) in _ekFiltreler)
            if (_t.Alan(anahtar) != null && deger != null) baslangic[anahtar] = deger;
        foreach (string anahtar in _filtreAlanlari)
        {
            string tip = _t.Alanlar[anahtar].Tip;
            if (tip is "tarih" or "tarihsaat") continue;
            string? deger = _filtre.Secim(anahtar);
            if (deger != null) baslangic[anahtar] = deger;
        }
        // A null id means no record was created, so nothing is reloaded.
        long? id = KayitIslemleri.Yeni(_app, _t.Anahtar, baslangic.Count > 0 ? baslangic : null);
        if (id == null) return;
        Yukle();
        KayitGoster(id.Value);
    }

    private void Duzenle()
    {
        if (SeciliId is not { } id) return;
        // The list reloads only when the editor reports a change.
        if (KayitIslemleri.Duzenle(_app, _t.Anahtar, id)) Yukle();
    }

    private void Sil()
    {
        if (SeciliId is not { } id) return;
        if (!KayitIslemleri.Sil(_app, _t.Anahtar, id)) return;
        // A pin on the deleted record is dropped, so the reload does not query a record that no
        // longer exists.
        if (_sabitId == id) _sabitId = null;
        _detay.BosGoster("Ayrıntıları görmek için listeden bir kayıt seçin.", "gelen");
        Yukle();
    }

    private void YazdirMenusu()
    {
        if (_tablo.SelectedItem is not ListeSatiri s) return;
        if (_yazdirDugmesi == null) return;
        // With no printable document a message is shown, with one it prints at once, and with
        // several a menu opens under the print button.
        List<(string Anahtar, string Ad)> secenekler = BelgeServisi.Secenekler(_app, _t.Anahtar, s.Kayit);
        if (secenekler.Count == 0) { Ileti.Bilgi("Bu kayıt için yazdırılabilecek belge yok."); return; }
        if (secenekler.Count == 1) { Gezgin.Yazdir(_t.Anahtar, s.Id, secenekler[0].Anahtar); return; }
        var menu = new ContextMenu { PlacementTarget = _yazdirDugmesi, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach ((string belgeAnahtari, string etiket) in secenekler)
        {
            var oge = new MenuItem { Header = etiket + " (PDF)" };
            SimgeEki.SetAd(oge, belgeAnahtari == null ? "belge" : "pdf");
            // Copies are taken so that each menu item's handler keeps its own document key and
            // record id.
            string? bs = belgeAnahtari; long kid = s.Id;
            oge.Click += (_, _) => Gezgin.Yazdir(_t.Anahtar, kid, bs);
            menu.Items.Add(oge);
        }
        menu.IsOpen = true;
    }

    private void ExceleAktar()
    {
        const string Filtre = "Excel dosyası|*.xlsx";
        var ad = Tr.KisaAdYap(_t.Baslik, "-");
        const string Ayrac = "-";
        // The suggested name is the short title, a hyphen, and today's date in yyyy-MM-dd form.
        string? yol = Ileti.DosyaKaydet(Filtre, ad + Ayrac + DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + ".xlsx");
        if (yol == null) return;
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            // The export reuses the current search, filters, sort and pin, but without paging. The
            // returned count is shown in the notice.
            int n = _app.Excel.ListeAktar(_t.Anahtar, yol, Istek(tumu: true));
            Mouse.OverrideCursor = null;
            Bildirim.Basari("Excel dosyası kaydedildi", n + " kayıt · " + System.IO.Path.GetFileName(yol));
            Ileti.KabuklaAc(yol);
        }
        catch (Exception e) when (e is Hata or System.IO.IOException or UnauthorizedAccessException)
        {
            Mouse.OverrideCursor = null;
            Ileti.Hata("Excel dosyası yazılamadı: " + e.Message);
        }
        // Any other error escapes to the caller without leaving the wait cursor on.
        finally { Mouse.OverrideCursor = null; }
    }

    // ── Gezinti ──────────────────────────────────────────
    public void Yenile() => Yukle();

    /// <summary>
    /// Clearing runs with _yukleniyor set, so emptying the bar does not reload before the new
    /// search text is set.
    /// </summary>
    public void AramaUygula(string metin)
    {
        _sabitId = null; _ekFiltreler.Clear();
        _yukleniyor = true; _filtre.Temizle(); _yukleniyor = false;
        _filtre.AramaMetni = metin;
    }

    public void Gezinildi(object? parametre)
    {
        // A plain id, as long or int, just selects that record. A ListeParametresi first applies
        // its filters and then selects its record, if it has one.
        if (parametre is long id) { KayitGoster(id); return; }
        if (parametre is int ti) { KayitGoster(ti); return; }
        if (parametre is not ListeParametresi lp) return;
        FiltreUygula(lp.Filtreler);
        if (lp.KayitId is { } kid) KayitGoster(kid);
    }

    /// <summary>Verilen filtreleri (ör. "kategori=3") süzgeç çubuğuna yansıtır ve listeyi yeniler.</summary>
    public void FiltreUygula(IReadOnlyDictionary<string, string?>? filtreler)
    {
        // _yukleniyor is reset in finally so that a failure while setting controls cannot leave
        // later filter changes ignored.
        _sabitId = null; _ekFiltreler.Clear();
        _yukleniyor = true;
        try
        {
            _filtre.Temizle();
            if (filtreler != null)
                foreach (var (anahtar, deger) in filtreler)
                {
                    // Keys that are neither a defined field nor a stored column are dropped.
                    if (_t.Alan(anahtar) == null && !_app.Motor.KolonVar(_t, anahtar)) continue;
                    // A value goes to the bar when that key has a control and the control accepts
                    // it. Otherwise, such as with no control, a null value or an unknown option,
                    // it becomes an extra filter.
                    if (!_filtreAlanlari.Contains(anahtar) || !FiltreSec(anahtar, deger))
                        _ekFiltreler[anahtar] = deger!;
                }
        }
        finally { _yukleniyor = false; }
        _sayfa = 1;
        Yukle();
    }

    private bool FiltreSec(string alan, string? deger)
    {
        // A null value cannot be selected in a control, so it is kept as an extra filter instead.
        if (deger == null) return false;
        return _filtre.SecimAyarla(alan, deger);
    }

    /// <summary>Belli bir kaydı bulup seçer ve sağ paneldeki ayrıntısını gösterir.</summary>
    public void KayitGoster(long id)
    {
        // The current page is searched first. If the record is not there, the list is pinned to
        // that id and reloaded from page 1.
        ListeSatiri? bulundu = _tablo.Items.OfType<ListeSatiri>().FirstOrDefault(s => s.Id == id);
        if (bulundu == null)
        {
            _sabitId = id; _sayfa = 1;
            Yukle();
            bulundu = _tablo.Items.OfType<ListeSatiri>().FirstOrDefault(s => s.Id == id);
        }
        // Even when the record is not in the list, for example because other filters exclude it,
        // the detail panel still shows it.
        if (bulundu == null) { _detay.Goster(_t.Anahtar, id); return; }
        _tablo.SelectedItem = bulundu;
        _tablo.ScrollIntoView(bulundu);
        _detay.Goster(_t.Anahtar, id);
    }

    private Button SayfaDugmesi(string metin, int sayfa, bool etkin, bool secili = false, string? simge = null)
    {
        // The current page uses the "ana" style. A click loads that page and scrolls back to its
        // first row.
        Button dugme = Ui.Buton(metin, secili ? "ana" : "hayalet", simge, () =>
        {
            _sayfa = sayfa; Yukle();
            _tablo.ScrollIntoView(_tablo.Items.Count > 0 ? _tablo.Items[0] : null);
        });
        dugme.Padding = new Thickness(9, 3, 9, 3);
        dugme.MinWidth = 32;
        dugme.Margin = new Thickness(2, 0, 2, 0);
        // Disabled buttons, such as Önceki on page 1 or Sonraki on the last page, stay visible.
        dugme.IsEnabled = etkin;
        return dugme;
    }
}
