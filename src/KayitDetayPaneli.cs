/*
 * Renders one record's detail view into the inherited detail-panel layout. Goster asks the engine
 * for a KayitDetayi, stores the (entity, id) pair in Gosterilen, clears the panel and hands the
 * data to Ciz. Ciz appends the pieces in a fixed order: header and badges, a large amount, action
 * buttons, field sections, line items, custom extras, child lists, notes, attachments, history,
 * the creation/update footer and the delete button. Button callbacks capture the entity key and id
 * and, after a successful change, call Yenile to redraw from the stored pair or Degisti to also
 * raise KayitDegisti for the host. Hata exceptions from loading, notes and attachments are shown
 * to the user as warnings rather than rethrown.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ALMERO.Veri;

namespace ALMERO.Arayuz;

/// <summary>
/// Bir kaydın sağda duran detay bölmesi: başlık + durum rozetleri + işlem düğmeleri · alan bölümleri ·
/// kalemler · alt kayıt listeleri · not defteri · bağlı dosyalar · işlem geçmişi · kaydı silme.
/// Gösterilen kayıt <see cref="Yenile"/> ile yeniden çizilir.
/// </summary>
public sealed class KayitDetayPaneli : DetayPaneli
{
    /// <summary>
    /// Application object used for the engine, permission checks, notes, attachments, file paths
    /// and logging; assigned once in the constructor.
    /// </summary>
    private readonly Uygulama _app;

    public KayitDetayPaneli(Uygulama app) => _app = app;

    /// <summary>Şu an gösterilen kaydın (varlık, id) çifti (varsa).</summary>
    public (string V, long Id)? Gosterilen { get; private set; }

    /// <summary>Kayıt bu panelden değiştirildiğinde veya silindiğinde tetiklenir.</summary>
    public event EventHandler? KayitDegisti;

    /// <summary>Belirtilen kaydı çiz (varlık anahtarı + id).</summary>
    public void Goster(string v, long id)
    {
        KayitDetayi detay;
        try
        {
            // Only Hata is caught here, so any other exception from the engine propagates to the
            // caller of Goster or Yenile.
            detay = _app.Motor.Detay(v, id);
        }
        catch (Hata e)
        {
            // Clearing the pair makes a later Yenile a no-op, so a failed record is not retried on
            // every refresh.
            Gosterilen = null;
            BosGoster(e.Message, "uyari");
            return;
        }

        // The pair is stored before drawing because Yenile and the button callbacks built in Ciz
        // rely on it, and Temizle removes the previous record's content before Ciz appends new
        // content.
        Gosterilen = (v, id);
        Temizle();
        Ciz(detay);
    }

    /// <summary>Aynı varlık/id'yi yeniden çiz (ör. kayıt başka yerden düzenlendiğinde).</summary>
    public void Yenile()
    {
        // Does nothing when no record is shown, for example after a failed load or a deletion.
        if (Gosterilen is { } g)
        {
            Goster(g.V, g.Id);
        }
    }

    /// <summary>Detay içinden yapılan değişiklikten sonra kabuğun da yenilenmesini istiyoruz.</summary>
    private void Degisti()
    {
        // The panel is redrawn first, so listeners of KayitDegisti run after this panel already
        // reflects the change.
        Yenile();
        KayitDegisti?.Invoke(this, EventArgs.Empty);
    }

    private void Ciz(KayitDetayi d)
    {
        VarlikTanim t = d.Varlik;
        string v = t.Anahtar;
        long id = d.Kayit.Id;

        // Başlık şeridi: görünen ad + varlık adı; yanında renkli seçim alanlarından en çok üç rozet.
        List<UIElement> rozetler = [];
        // Walks fields in definition order and keeps only colour-mapped choice fields with a
        // non-empty value that the engine marks visible and the user may see; a value missing from
        // the colour map still gets a grey badge.
        foreach (var (anahtar, alan) in t.Alanlar)
        {
            // Checked at the top of each pass, so once three badges exist the loop stops without
            // evaluating further fields.
            if (rozetler.Count >= 3)
            {
                break;
            }

            if (alan.Tip != "secim" || alan.Renkler is null || Cevir.NullVeyaBos(d.Kayit[anahtar]) || !_app.Motor.GorunurMu(alan, d.Kayit) || !_app.Kimlik.AlaniGorur(alan))
            {
                continue;
            }

            string metin = Cevir.Metin(d.Kayit[anahtar]);
            rozetler.Add(Ui.Rozet(Alan.Goster(alan, d.Kayit[anahtar], _app, d.Kayit), alan.Renkler.TryGetValue(metin, out string? ton) ? ton : "gri"));
        }

        Baslik(d.Ad, t.Tekil + "  ·  #" + id.ToString(CultureInfo.InvariantCulture), rozetler.ToArray());

        // Büyük sayı: para alanlarından biri (ör. bakiye).
        AlanTanim? paraAlani = t.ListeAlanlari.Select(la => t.Alanlar[la]).FirstOrDefault(a => a.Tip == "para" && !Cevir.NullVeyaBos(d.Kayit[a.Anahtar]));
        if (paraAlani is not null)
        {
            decimal para = Cevir.Ondalik(d.Kayit[paraAlani.Anahtar]);
            BuyukDeger(Alan.Goster(paraAlani, para, _app, d.Kayit), para < 0 ? "kirmizi" : "ana", paraAlani.Etiket);
        }

        // Olağan eylemler: Düzenle, belge basımı ve özel işlemler.
        List<Button> eylemler = [];
        // The edit button appears only for writable records, and a successful edit triggers
        // Degisti so both this panel and the host refresh.
        if (d.Yazabilir)
        {
            eylemler.Add(Ui.Buton("Düzenle", "ana", "duzenle", () =>
            {
                if (KayitIslemleri.Duzenle(_app, v, id))
                {
                    Degisti();
                }
            }));
        }

        // Belge basımı: "Yazdır" menüsü.
        List<(string Anahtar, string Etiket)> belgeler = BelgeServisi.Secenekler(_app, v, d.Kayit);
        // The print menu is added only when at least one document option exists for this record.
        if (belgeler.Count > 0)
        {
            eylemler.Add(YazdirDugmesi(v, id, belgeler));
        }

        // Bu kayda özel işlemler.
        foreach (IslemTanim isl in d.Islemler)
        {
            eylemler.Add(IslemDugmesi(v, id, isl));
        }

        // When no buttons qualify, the action row is not created at all.
        if (eylemler.Count > 0)
        {
            Eylemler(eylemler.ToArray());
        }

        // Bölümler: kısa alanlar tanım listesi olarak, uzun metinler altında tam genişlikte.
        // Başlıksız bölüm "<tekil ad> bilgileri" olarak gösterilir.
        foreach (var (baslik, alanlari) in d.Bolumler)
        {
            List<KeyValuePair<string, object?>> kisaAlanlar = [];
            List<(string Etiket, string Metin)> metinler = []; // Uzun (çok satırlı) metin alanları — tam genişlikte değer.

            // Long text fields go below the list at full width and are dropped when their text is
            // empty; every other field goes into the definition list, where an empty value becomes
            // null.
            foreach (AlanSatiri s in alanlari)
            {
                if (s.Alan.Tip == "uzunmetin")
                {
                    if (s.Metin.Length > 0)
                    {
                        metinler.Add((s.Etiket, s.Metin));
                    }

                    continue;
                }

                kisaAlanlar.Add(new(s.Etiket, DegerOgesi(s)));
            }

            // The section heading is drawn only when short fields exist; a section with only long
            // texts shows just those texts.
            if (kisaAlanlar.Count > 0)
            {
                Bolum(baslik.Length > 0 ? baslik : (t.Tekil + " bilgileri"), Ui.TanimListesi(kisaAlanlar, 2));
            }

            foreach ((string etiket, string metin) in metinler)
            {
                Metin(etiket, metin);
            }
        }

        // Alt liste: kalemler.
        KalemTablosu? kt = d.Kalemler;
        if (kt is not null)
        {
            // The heading carries the line count, for example a title followed by (5) for five
            // lines.
            Bolum(kt.Tanim.Baslik + " (" + kt.Kayitlar.Count + ")", KalemTablosu(kt));
        }

        // Uygulama kodunun eklediği özel parçalar.
        if (d.DetayEkVar)
        {
            try
            {
                // Nothing is added when no extra function is registered or when it returns
                // something other than a UIElement.
                if (_app.Davranis.DetayEkFn(v) is { } fn && fn(d.Kayit, _app) is UIElement ek)
                {
                    Ekle(ek);
                }
            }
            catch (Hata h)
            {
                Ekle(Ui.Uyari(h.Message));
            }
            catch (Exception e)
            {
                // Unexpected errors are logged with the entity key and id and shown inline, so one
                // failing extra does not stop the rest of the panel from being drawn.
                _app.GunlukYaz($"Detay eki çizilemedi ({v} #{id}): {e}");
                Ekle(Ui.Uyari("Ek bilgi hazırlanamadı: " + e.Message, "hata"));
            }
        }

        // Alt kayıt listeleri.
        foreach (AltListe al in d.AltListeler)
        {
            Ekle(AltListe(v, id, al));
        }

        Ekle(NotlarBolumu(v, id, d.Notlar));
        Ekle(EklerBolumu(v, id, d.Ekler, d.Yazabilir));

        // Geçmiş ve künye.
        if (d.Gecmis.Count > 0)
        {
            // Each entry becomes action name, a summary limited to 160 characters only for update
            // entries, and date plus user name on two lines; the whole section is skipped when
            // there is no history.
            Zaman("İşlem geçmişi", d.Gecmis.Select(g =>
                (_app.IslemAdi(g.Metin("islem"), null), g.Metin("islem") == "guncelle" ? Tr.Kisalt(g.Metin("ozet"), 160) : null, Tr.TarihSaatBicim(g["tarih"]) + "\n" + g.Metin("kullanici_ad"))), "Kayıt yok.");
        }

        // Missing creation or update times show a dash, and the creator is appended only when
        // known.
        TextBlock kunye = Ui.Ipucu("Oluşturma: " + (d.Olusturma.Length > 0 ? d.Olusturma : "—") + (d.Olusturan.Length > 0 ? " · " + d.Olusturan : string.Empty) + "\nSon güncelleme: " + (d.Guncelleme.Length > 0 ? d.Guncelleme : "—"));
        kunye.TextWrapping = TextWrapping.Wrap;
        Ekle(kunye);

        if (d.Silebilir)
        {
            Button sil = Ui.Buton("Bu kaydı sil", "tehlike", "sil", () =>
            {
                // After a successful delete the record no longer exists, so instead of Yenile the
                // stored pair is cleared, the empty prompt is shown and then listeners are told.
                if (KayitIslemleri.Sil(_app, v, id))
                {
                    Gosterilen = null;
                    BosGoster("Ayrıntıları görmek için listeden bir kayıt seçin.", "gelen");
                    KayitDegisti?.Invoke(this, EventArgs.Empty);
                }
            });
            sil.HorizontalAlignment = HorizontalAlignment.Left;
            Ekle(sil);
        }
    }

    /// <summary>
    /// Tanım listesi içindeki bir alanın değeri: ilişki alanları (okuma izni varsa), dosya/resim alanları
    /// (dosya bulunursa), URL ve e-posta alanları tıklanabilir bağlantıdır; renkli seçimler rozettir.
    /// Diğerleri düz metin döner.
    /// </summary>
    private object? DegerOgesi(AlanSatiri s)
    {
        // Empty display text returns null before any type-specific handling, so no empty link or
        // badge is ever produced.
        if (s.Metin.Length == 0)
        {
            return null;
        }

        AlanTanim a = s.Alan;

        // A relation becomes a link only when its value converts to an integer id and the user may
        // read the target entity; otherwise it falls through to plain text.
        if (a.Tip == "iliski" && a.Varlik is not null && Cevir.TamVeyaNull(s.Deger) is { } hid && _app.Kimlik.Izin(a.Varlik, "oku"))
        {
            string hedef = a.Varlik;
            return Baglanti(s.Metin, () => Gezgin.Ac(hedef, hid));
        }

        // File and image values become links only when DosyaYolu resolves them to a path;
        // unresolved ones stay plain text.
        if (a.Tip is "dosya" or "resim" && _app.DosyaYolu(Cevir.Metin(s.Deger)) is { } yol)
        {
            return Baglanti(s.Metin, () => Ileti.KabuklaAc(yol));
        }

        if (a.Tip == "url")
        {
            // URL fields open their display text directly, while e-mail fields are prefixed with
            // mailto: before opening.
            return Baglanti(s.Metin, () => Ileti.Baglanti(s.Metin));
        }

        if (a.Tip == "eposta")
        {
            return Baglanti(s.Metin, () => Ileti.Baglanti("mailto:" + s.Metin));
        }

        // Unlike the header badges, there is no grey fallback here: a value without a colour entry
        // is returned as plain text.
        if (a.Tip == "secim" && a.Renkler is not null && a.Renkler.TryGetValue(Cevir.Metin(s.Deger), out string? ton))
        {
            return Ui.Rozet(s.Metin, ton);
        }

        return s.Metin;
    }

    /// <summary>
    /// Padding and margin are zeroed so link values line up with plain-text values in the same
    /// definition list.
    /// </summary>
    private static Button Baglanti(string metin, Action tikla)
    {
        Button b = Ui.Baglanti(metin, tikla);
        b.HorizontalAlignment = HorizontalAlignment.Left;
        b.Padding = new Thickness(0);
        b.Margin = new Thickness(0);
        b.FontSize = 12.5;
        b.FontWeight = FontWeights.SemiBold;
        b.HorizontalContentAlignment = HorizontalAlignment.Left;
        return b;
    }

    /// <summary>"Yazdır" düğmesi: her belge için PDF açan bir menü, ayrıca yazıcıya gönderme alt menüsü.</summary>
    private Button YazdirDugmesi(string v, long id, List<(string Anahtar, string Etiket)> belgeler)
    {
        // No click action is passed; the click handler added below opens the context menu under
        // the button instead.
        Button d = Ui.Buton("Yazdır", "ikincil", "yazdir", null);
        var menu = new ContextMenu { Placement = PlacementMode.Bottom, PlacementTarget = d };

        foreach ((string anahtar, string etiket) in belgeler)
        {
            var oge = new MenuItem { Header = etiket + " (PDF)" };
            // The icon is "belge" when the document key is null and "pdf" otherwise; the key is
            // copied into a local so each menu item's lambda keeps its own value.
            SimgeEki.SetAd(oge, anahtar == null ? "belge" : "pdf");
            string? belge = anahtar;
            oge.Click += (_, _) => Gezgin.Yazdir(v, id, belge);
            menu.Items.Add(oge);
        }

        // The second group repeats the same documents under one submenu that sends them straight
        // to the printer instead of opening a PDF.
        menu.Items.Add(new Separator());
        var yazici = new MenuItem { Header = "Yazıcıya gönder" };
        SimgeEki.SetAd(yazici, "yazdir");
        foreach ((string anahtar, string etiket) in belgeler)
        {
            var oge = new MenuItem { Header = etiket };
            string? belge = anahtar;
            oge.Click += (_, _) => Gezgin.YaziciyaGonder(v, id, belge);
            yazici.Items.Add(oge);
        }

        menu.Items.Add(yazici);
        d.ContextMenu = menu;
        d.Click += (_, _) =>
        {
            // The placement target is set again before every opening so the menu always appears
            // under this button.
            menu.PlacementTarget = d;
            menu.IsOpen = true;
        };
        return d;
    }

    private Button IslemDugmesi(string v, long id, IslemTanim isl)
    {
        // Maps the operation kind to a button tone; "birincil" is treated like "ana", and any
        // unknown or missing kind falls back to "ikincil".
        string ton = isl.Tur switch { "ana" or "birincil" => "ana", "tehlike" => "tehlike", "basari" => "basari", "hayalet" => "hayalet", _ => "ikincil" };
        return Ui.Buton(isl.Etiket, ton, isl.Ikon, () =>
        {
            // A target page takes precedence over a URL, and when neither is set the click does
            // nothing.
            if (isl.Sayfa is not null)
            {
                Dictionary<string, string?> prm = new(StringComparer.Ordinal) { ["v"] = v, ["id"] = id.ToString(CultureInfo.InvariantCulture) };
                if (isl.Parametre is not null)
                {
                    // Extra parameters are written after v and id, so a parameter named v or id
                    // replaces the defaults; null values stay null instead of being converted.
                    foreach ((string anahtar, object? deger) in isl.Parametre)
                    {
                        prm[anahtar] = deger is null ? null : Cevir.Metin(deger);
                    }
                }

                Gezgin.Sayfa(isl.Sayfa, prm);
            }
            else if (!string.IsNullOrWhiteSpace(isl.Url))
            {
                Ileti.Baglanti(isl.Url!);
            }
        });
    }

    /// <summary>
    /// Example: columns Miktar (numeric), Ürün (text), Fiyat (numeric, not totalled), Tutar
    /// (numeric, totalled), Not (text) give Ürün first, then Tutar, then Miktar to reach three;
    /// after sorting, the table shows Miktar, Ürün, Tutar.
    /// </summary>
    private UIElement KalemTablosu(KalemTablosu kt)
    {
        // İlk metin sütunu, ardından toplanan sayısal sütunlar (en çok 4); en az 3 sütun.
        HashSet<string> toplanan = new(kt.Tanim.Toplamlar.Values, StringComparer.Ordinal);
        List<int> secilen = [];

        int ilkMetin = kt.Sutunlar.FindIndex(a => !a.Sayisal);
        if (ilkMetin >= 0)
        {
            secilen.Add(ilkMetin);
        }

        // The limit of four includes the first text column, so at most three totalled numeric
        // columns are added.
        for (int i = 0; i < kt.Sutunlar.Count && secilen.Count < 4; i++)
        {
            if (!secilen.Contains(i) && kt.Sutunlar[i].Sayisal && toplanan.Contains(kt.Sutunlar[i].Anahtar))
            {
                secilen.Add(i);
            }
        }

        // Any unused columns are taken from the left until three are selected, when the table has
        // that many.
        for (int i = 0; i < kt.Sutunlar.Count && secilen.Count < 3; i++)
        {
            if (!secilen.Contains(i))
            {
                secilen.Add(i);
            }
        }

        // Sorting restores the original left-to-right order, because selection order differs from
        // display order.
        secilen.Sort();
        List<TabloSutunu> sutunlar = secilen.Select(i => kt.Sutunlar[i].Sayisal ? new TabloSutunu(kt.Sutunlar[i].Etiket, true, "Auto") : new TabloSutunu(kt.Sutunlar[i].Etiket)).ToList();
        // Row cells are picked by the original column positions, so each cell stays aligned with
        // its selected header.
        List<List<object?>> satirlar = kt.Satirlar.Select(s => secilen.Select(i => (object?)s[i]).ToList()).ToList();

        List<object?>? ozet = null;
        List<string>? toplamlar = kt.ToplamSatiri;

        if (toplamlar is not null)
        {
            // The totals row uses the same positions; when its first selected cell is null it is
            // labelled "Toplam".
            ozet = secilen.Select(i => (object?)toplamlar[i]).ToList();
            if (ozet.Count > 0 && ozet[0] is null)
            {
                ozet[0] = "Toplam";
            }
        }

        return Ui.Tablo(sutunlar, satirlar, ozet, bosYazi: "Satır yok.");
    }

    private UIElement AltListe(string v, long id, AltListe al)
    {
        VarlikTanim vt = al.Varlik;

        // Sütunlar: alt listenin ilk üç sütunu; hiçbiri yoksa tekil ad tek sütun olarak gösterilir.
        List<AlanTanim> sutunlar = al.Sutunlar.Take(3).ToList();
        List<TabloSutunu> cols = sutunlar.Select(a => a.Sayisal ? new TabloSutunu(a.Etiket, true, "Auto") : new TabloSutunu(a.Etiket)).ToList();

        if (cols.Count == 0)
        {
            cols.Add(new TabloSutunu(vt.Tekil));
        }

        List<List<object?>> rows = al.Kayitlar.Select(k => sutunlar.Count == 0
            ? new List<object?> { _app.GorunumAdi(vt.Anahtar, k) }
            : sutunlar.Select<AlanTanim, object?>(a => AltHucre(vt, a, k)).ToList()).ToList();

        // Row clicks and row colours use the index into al.Kayitlar, so table rows must stay in
        // the same order as that list.
        TabloGorunumu tablo = Ui.Tablo(cols, rows, null, onSatir: i => Gezgin.Ac(vt.Anahtar, al.Kayitlar[i].Id), bosYazi: "Kayıt yok.",
            satirRengi: i => _app.Motor.SatirRengi(vt.Anahtar, al.Kayitlar[i]));

        // Bölüm altındaki eylemler: Tümü (filtreli liste) · Ekle.
        WrapPanel eyl = new() { Margin = new Thickness(0, 8, 0, 0) };

        // "Tümü" appears only when more records exist than were loaded, for example 12 in total
        // with 5 shown gives "Tümü (12)", and opens the full list filtered by the link field equal
        // to this record's id.
        if (al.Toplam > al.Kayitlar.Count)
        {
            Button hepsi = Ui.Buton("Tümü (" + al.Toplam.ToString("#,##0", Tr.Kultur) + ")", "hayalet", "liste",
                () => Gezgin.Liste(vt.Anahtar, new Dictionary<string, string?> { [al.BaglantiAlani.Anahtar] = id.ToString(CultureInfo.InvariantCulture) }));
            hepsi.Margin = new Thickness(0, 0, 8, 0);

            eyl.Children.Add(hepsi);
        }

        if (al.Ekleyebilir)
        {
            // The new child record is pre-filled with this record's id in the link field, and the
            // panel refreshes only when a record was actually created.
            eyl.Children.Add(Ui.Buton("Ekle", "ikincil", "ekle",
                () => { if (KayitIslemleri.Yeni(_app, vt.Anahtar, new Dictionary<string, object?> { [al.BaglantiAlani.Anahtar] = id }) is not null) { Degisti(); } }));
        }

        StackPanel ic = new();
        ic.Children.Add(tablo);

        // The action row is attached only when it holds at least one button, avoiding an empty
        // margin under the table.
        if (eyl.Children.Count > 0)
        {
            ic.Children.Add(eyl);
        }

        return Ui.Bolum(al.Baslik, ic);
    }

    /// <summary>Alt kayıt listesi hücresi: rozetli ise rozetle, diğerleri düz metin.</summary>
    private object? AltHucre(VarlikTanim vt, AlanTanim a, Kayit k)
    {
        string g = Alan.Goster(a, k[a.Anahtar], _app, k);

        // A badge needs a colour for the raw value, permission to see the field and a non-empty
        // display text; otherwise the formatted text is used, and empty text becomes null.
        if (a.Tip == "secim" && a.Renkler is not null && _app.Kimlik.AlaniGorur(a) && a.Renkler.TryGetValue(Cevir.Metin(k[a.Anahtar]), out string? ton) && g.Length > 0)
        {
            return Ui.Rozet(g, ton);
        }

        return g.Length > 0 ? g : null;
    }

    private UIElement NotlarBolumu(string v, long id, List<Kayit> notlar)
    {
        StackPanel govde = new();

        TextBox kutu = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 54, MaxHeight = 140, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        YerTutucu.SetMetin(kutu, "Not ekleyin (görüşme, hatırlatma…)");
        Button ekle = Ui.Buton("Not ekle", "ikincil", "ekle", () =>
        {
            try
            {
                // A positive result means a note was stored; the redraw rebuilds this section,
                // which also empties the text box, while on Hata the typed text stays in place.
                if (_app.Notlar.Ekle(v, id, kutu.Text) > 0)
                {
                    Yenile();
                }
            }
            catch (Hata e)
            {
                Ileti.Uyari(e.Message);
            }
        });
        ekle.HorizontalAlignment = HorizontalAlignment.Left;
        ekle.Margin = new Thickness(0, 8, 0, 4);

        govde.Children.Add(kutu);
        govde.Children.Add(ekle);

        foreach (Kayit n in notlar)
        {
            Border kart = new() { Padding = new Thickness(10, 8, 8, 9), Margin = new Thickness(0, 6, 0, 0), CornerRadius = new CornerRadius(8) };
            kart.SetResourceReference(Border.BackgroundProperty, "Renk.sari.Zemin");

            Grid satir = new();
            satir.ColumnDefinitions.Add(new ColumnDefinition());
            satir.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel icerik = new();
            icerik.Children.Add(Ui.Ipucu(n.Metin("kullanici_ad") + "  ·  " + Tr.TarihSaatBicim(n["tarih"])));
            icerik.Children.Add(new TextBlock { Text = n.Metin("metin"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0), LineHeight = 18 });
            satir.Children.Add(icerik);

            // A delete button appears only on notes the notes service allows deleting, and
            // deletion asks for confirmation first.
            if (_app.Notlar.Silebilir(n))
            {
                long nid = n.Id;
                Button sil = Ui.SimgeButon("kapat", "Notu sil", () =>
                {
                    if (!Ileti.Sor("Not silinsin mi?", "Notu sil", "Sil", "Vazgeç"))
                    {
                        return;
                    }

                    try
                    {
                        _app.Notlar.Sil(nid);
                        Yenile();
                    }
                    catch (Hata e)
                    {
                        Ileti.Uyari(e.Message);
                    }
                });
                sil.VerticalAlignment = VerticalAlignment.Top;
                Grid.SetColumn(sil, 1);
                satir.Children.Add(sil);
            }

            kart.Child = satir;
            govde.Children.Add(kart);
        }

        // The count is added to the heading only when there is at least one note.
        return Ui.Bolum("Notlar" + (notlar.Count > 0 ? " (" + notlar.Count + ")" : string.Empty), govde);
    }

    private UIElement EklerBolumu(string v, long id, List<Kayit> ekler, bool yazabilir)
    {
        StackPanel govde = new();

        if (ekler.Count == 0)
        {
            govde.Children.Add(Ui.Ipucu("Bu kayda eklenmiş dosya yok."));
        }

        foreach (Kayit e in ekler)
        {
            Grid satir = new() { Margin = new Thickness(0, 2, 0, 2) };
            satir.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            satir.ColumnDefinitions.Add(new ColumnDefinition());
            satir.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Simge simge = new() { Ad = "ek", Boyut = 15, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            simge.SetResourceReference(Simge.RenkProperty, "MutedBrush");
            satir.Children.Add(simge);

            // The stored path is checked when the link is clicked, not when it is drawn, so a file
            // removed later gives a warning instead of a failed open.
            string? tam = e["tam_yol"] as string;
            Button ad = Baglanti(e.Metin("ad"), () =>
            {
                if (tam is not null && File.Exists(tam))
                {
                    Ileti.KabuklaAc(tam);
                }
                else
                {
                    Ileti.Uyari("Dosya bulunamadı (Medya klasöründen silinmiş olabilir).");
                }
            });
            ad.FontWeight = FontWeights.Normal;
            ad.ToolTip = e.Metin("boyut_metni") + " · " + Tr.TarihSaatBicim(e["tarih"]);
            Grid.SetColumn(ad, 1);
            satir.Children.Add(ad);

            // Attachments can be removed only on writable records, after confirming with the
            // file's name.
            if (yazabilir)
            {
                long eid = e.Id;
                Button sil = Ui.SimgeButon("kapat", "Dosyayı sil", () =>
                {
                    if (!Ileti.Sor("“" + e.Metin("ad") + "” dosyası silinsin mi?", "Dosyayı sil", "Sil", "Vazgeç"))
                    {
                        return;
                    }

                    try
                    {
                        _app.Ekler.Sil(eid);
                        Yenile();
                    }
                    catch (Hata h)
                    {
                        Ileti.Uyari(h.Message);
                    }
                });
                Grid.SetColumn(sil, 2);
                satir.Children.Add(sil);
            }

            govde.Children.Add(satir);
        }

        if (yazabilir)
        {
            Button yukle = Ui.Buton("Dosya ekle", "ikincil", "yukle", () =>
            {
                IReadOnlyList<string> secilen = Ileti.DosyalarSec("Belgeler ve resimler|*.pdf;*.jpg;*.jpeg;*.png;*.gif;*.webp;*.doc;*.docx;*.xls;*.xlsx;*.csv;*.txt;*.odt;*.ods;*.zip;*.xml;*.udf|Tüm dosyalar|*.*");
                // Cancelling the dialog returns without a redraw.
                if (secilen.Count == 0)
                {
                    return;
                }

                List<string> hatalar = [];
                // Each file is added on its own: a Hata failure is recorded as a file name and
                // message line and the loop continues with the next file.
                foreach (string dosya in secilen)
                {
                    try
                    {
                        _app.Ekler.Ekle(v, id, dosya);
                    }
                    catch (Hata h)
                    {
                        hatalar.Add(Path.GetFileName(dosya) + ": " + h.Message);
                    }
                }

                if (hatalar.Count > 0)
                {
                    Ileti.Uyari(string.Join("\n", hatalar), "Bazı dosyalar eklenemedi");
                }

                // The redraw runs even when some files failed, so those that were added
                // successfully still appear in the list.
                Yenile();
            });
            yukle.HorizontalAlignment = HorizontalAlignment.Left;
            yukle.Margin = new Thickness(0, 8, 0, 0);
            govde.Children.Add(yukle);
        }

        return Ui.Bolum("Dosyalar" + (ekler.Count > 0 ? " (" + ekler.Count + ")" : string.Empty), govde);
    }
}
