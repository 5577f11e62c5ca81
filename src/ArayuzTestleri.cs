/*
 * Runs a UI self-test that builds every screen produced from the app definition without showing
 * it, forces a layout pass at a fixed size, and runs each check as a labelled step through the
 * test context's Adim call. Ekranlar first builds the shell and visits each menu page. It then
 * walks entities (lists, forms, detail panels, record PDFs), documents, the dashboard, reports,
 * custom pages, row actions, settings and helper screens. RolEkranlari repeats only the menu walk
 * as a single step. Both methods set the static MarkaBilgisi.Etkin and Gezgin.Hedef, and
 * PdfDenetle checks each generated PDF buffer.
 */
using ALMERO.Belge;
using ALMERO.Veri;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace ALMERO.Arayuz;

/// <summary>
/// Arayüz özdenetimi: tanımdan üretilen WPF ekranlarının her biri gerçekten oluşturulup ölçülür/dizilir.
/// Hiçbir pencere gösterilmez. Oluşturma ve ölçme sırasında çıkan hatalar adım adım kaydedilir.
/// </summary>
public static class ArayuzTestleri
{
    /// <summary>Gerçek pencere boyutu (liste/rapor ekranları için).</summary>
    const double Genislik = 1350, Yukseklik = 900;

    /// <summary>
    /// Measure, then Arrange, then UpdateLayout runs a full layout pass on an element that has no
    /// window, so template, binding and sizing errors surface as exceptions in the calling step;
    /// defaults are the 1350×900 window size.
    /// </summary>
    static void Olc(UIElement e, double w = Genislik, double h = Yukseklik)
    {
        e.Measure(new Size(w, h));
        e.Arrange(new Rect(0, 0, w, h));
        e.UpdateLayout();
    }

    /// <summary>Pencerenin içeriğini göstermeden ölçer, sonra pencereyi kapatır.</summary>
    static void PencereOlc(Window p, double w = 900, double h = 820)
    {
        // The window is closed even when measuring throws, which is what the step looks for.
        try { if (p.Content is UIElement icerik) Olc(icerik, w, h); }
        finally { p.Close(); }
    }

    public static void Ekranlar(OzTestBaglami b, Sektor sektor, MarkaBilgisi marka)
    {
        var app = b.App;
        var t = app.Tanim;
        // Sets the static active brand before any view is created so every screen below is built
        // with it; it is not restored afterwards.
        MarkaBilgisi.Etkin = marka;

        // Kabuk: menü + sayfa yükleme tablosu.
        ProgramOturumu? oturum = null;
        // Both locals are captured by the shell step's lambda; if that step throws before
        // KabukOlustur returns, kabuk stays null and the whole menu walk is skipped.
        KabukPenceresi? kabuk = null;
        b.Adim("Arayüz: kabuk ve menü", () =>
        {
            oturum = new ProgramOturumu(sektor, app, marka);
            // The static navigation target is replaced before the shell exists and is set again at
            // the end of the method.
            Gezgin.Hedef = new SessizGezgin();
            kabuk = oturum.KabukOlustur();
            // kabuk is already assigned when this throws, so the menu loop below still runs over
            // the empty menu.
            if (kabuk.Menu.Count == 0) throw new InvalidOperationException("Menü boş.");
            if (kabuk.Content is UIElement icerik) Olc(icerik, 1600, 1000);
        });

        // Menü: her sayfaya gidilir ve kabuk içeriği ölçülür.
        if (kabuk is not null)
        {
            foreach (var grup in kabuk.Menu)
            foreach (var oge in grup.Ogeler)
            {
                if (oge.Sayfa is not null)
                {
                    // Copied into a local so each step's lambda captures its own key rather than
                    // the loop variable.
                    var anahtar = oge.Anahtar;
                    b.Adim($"Arayüz: sayfa {anahtar}", () =>
                    {
                        // A false return from Git fails the step before anything is measured.
                        if (!kabuk.Git(anahtar)) throw new InvalidOperationException("Sayfaya gidilemedi.");
                        if (kabuk.Content is UIElement it) Olc(it, 1600, 1000);
                        switch (kabuk.AktifSayfa)
                        {
                            case ListeGorunumu liste:
                                // Only when the grid has rows is the first one selected and the
                                // shell measured again, so the selected-row path is laid out too.
                                if (liste.Tablo.Items.Count > 0)
                                {
                                    liste.Tablo.SelectedIndex = 0; // Detay paneli bütün fonksiyonlarıyla ekrana gelir.
                                    if (kabuk.Content is UIElement it2) Olc(it2, 1600, 1000);
                                }
                                break;
                            case OzelSayfaGorunumu ozel:
                                if (ozel.SonHata is not null) throw new InvalidOperationException("Özel sayfa hata verdi: " + ozel.SonHata.Message, ozel.SonHata);
                                break;
                            case AyarlarGorunumu ar:
                                // Each tab is selected in turn and the shell remeasured, because a
                                // WPF TabControl only lays out the selected tab's content.
                                for (int i = 0; i < ar.Sekmeler.Items.Count; i++)
                                {
                                    ar.Sekmeler.SelectedIndex = i;
                                    if (kabuk.Content is UIElement it3) Olc(it3, 1600, 1000);
                                }
                                break;
                            case RaporlarGorunumu rg:
                                // SonHata is read after measuring, so an error set either by Sec
                                // or during layout fails the step for that report key.
                                foreach (var rt in app.Raporlar.Erisilebilir())
                                {
                                    rg.Sec(rt.Anahtar);
                                    if (kabuk.Content is UIElement it4) Olc(it4, 1600, 1000);
                                    if (rg.SonHata is not null) throw new InvalidOperationException("Rapor " + rt.Anahtar + " hata verdi: " + rg.SonHata.Message, rg.SonHata);
                                }
                                break;
                        }
                    });
                }
            }
            // Closed only after every menu page has had its step.
            kabuk.Close();
        }

        // Varlıklar: liste ve (salt okunur olmayan) yeni form; kaydı olan varlıklar: düzenleme formu + detay.
        foreach (var (vk, v) in t.Varliklar)
        {
            // Item entities (with KalemUst) are skipped for every check in this loop, including
            // forms, detail and PDF.
            if (v.KalemUst is not null) continue; // Kalemli varlık kendi sekmesinde ekrana gelir.
            b.Adim($"Arayüz: liste {vk}", () =>
            {
                var liste = new ListeGorunumu(app, vk);
                Olc(liste);
                if (liste.Tablo.Items.Count > 0) // Bir satır seçilip detay yolu da ölçülür.
                {
                    liste.Tablo.SelectedIndex = 0;
                    Olc(liste);
                }
            });
            if (!v.SaltOkunur)
            {
                b.Adim($"Arayüz: yeni form {vk}", () => PencereOlc(KayitFormu.Olustur(app, vk)));
            }

            // The first record (limit 1) is the sample for the edit form, detail panel, extra
            // detail and record PDF; null means the entity has no data.
            var ilk = app.Listele(vk, null, null, limit: 1).FirstOrDefault();
            if (ilk is null) continue; // Boş varlık: kayıt gerektiren ekranlar geçilir.
            if (!v.SaltOkunur)
            {
                b.Adim($"Arayüz: düzenleme formu {vk}", () =>
                {
                    var form = KayitFormu.Olustur(app, vk, ilk.Id);
                    // Expected rows are the record's item count but at least one: 0 items expects
                    // 1 row, 3 items expect 3. Checked only when the form has an item table and
                    // the entity defines Kalemler.
                    if (form.KalemTablosu is { } tablo && v.Kalemler is not null && Math.Max(1, app.Kalemler(vk, ilk.Id).Count) != tablo.SatirSayisi)
                        throw new InvalidOperationException("Kalem tablosu satır sayısı tutmuyor.");
                    // Edit forms are measured at 1100×820 instead of PencereOlc's 900×820 default.
                    PencereOlc(form, 1100, 820);
                });
            }
            b.Adim($"Arayüz: detay {vk}", () =>
            {
                var detay = new KayitDetayPaneli(app) { Width = 420 };
                detay.Goster(vk, ilk.Id);
                // Goster leaving Gosterilen null is treated as a failed display.
                if (detay.Gosterilen is null) throw new InvalidOperationException("Detay gösterilemedi.");
                Olc(detay, 420, Yukseklik);
            });
            // The extra-detail step is added only for entities that have such a function.
            var detayEk = app.Davranis.DetayEkFn(vk);
            if (detayEk is not null) b.Adim($"Arayüz: detay_ek {vk}", () =>
            {
                var kayit = app.Bul(vk, ilk.Id);
                // The function's result is measured only when it is a UIElement; any other return
                // value passes without layout.
                if (detayEk(kayit, app) is UIElement ek) Olc(ek, 420, Yukseklik); // Sürgü genişliğinde ölçülür.
            });

            // Her varlığın fişi PDF tamponuna dökülür (yazdır=hayır ise fiş ekranı yoktur).
            b.Adim($"Belge: kayıt dökümü {vk} (PDF)", () =>
            {
                // With Yazdir off the step still runs but returns without producing a PDF.
                if (!v.Yazdir) return;
                PdfDenetle(BelgeServisi.KayitDokumu(app, vk, ilk.Id));
            });
        }

        // Belgeler: uygun kayıt varsa PDF üret.
        foreach (var (bk, bt) in t.Belgeler)
        {
            b.Adim("Belge: " + bk + " (PDF)", () =>
            {
            var vk = bt.Varlik;
            var kosul = app.Davranis.BelgeKosuluFn(bk);
            // Takes the first of at most 200 records that satisfies the document condition, or
            // simply the first record when there is no condition; matches beyond those 200 are not
            // seen.
            var kayit = app.Listele(vk, null, null, limit: 200)
                .FirstOrDefault(k => kosul is null || kosul(k, app));
            if (kayit is null)
            {
                // No matching record is logged as a warning through Kaydet instead of failing the
                // step.
                b.Kaydet("uyari", "Belge: " + bk, "Örnek veride belge koşuluna uyan " + app.Varlik(vk).Tekil + " kaydı yok; PDF üretimi denenemedi.");
                return;
            }
            PdfDenetle(BelgeServisi.Belge(app, bk, vk, kayit.Id));
            });
        }

        // Pano ve hatırlatmalar: görünümler ağaca eklenmeden yaratılıp ölçülür.
        b.Adim("Arayüz: pano", () => Olc(new PanoGorunumu(app), Genislik, Yukseklik));
        // Only dashboard cards with a function get their own step; the card's Sira is used to look
        // up the function, and a missing one fails the step.
        foreach (var p in t.Pano.Where(p => p.Fn is not null))
        {
            b.Adim($"Arayüz: pano kartı {p.Sira.ToString(CultureInfo.InvariantCulture)} ({p.Baslik})", () =>
            {
                var ogeFn = app.Davranis.PanoOzelFn(p.Sira) ?? throw new InvalidOperationException($"Taşınmamış fonksiyon: pano.{p.Sira}.fn");
                if (ogeFn(app) is UIElement oge) Olc(oge, 600, 600);
            });
        }
        b.Adim("Arayüz: hatırlatmalar", () => Olc(new HatirlatmaGorunumu(app)));
        b.Adim("Arayüz: ajanda", () => Olc(new AjandaGorunumu(app)));

        // Raporlar: her birinin sorgusu çalışır.
        foreach (var (rk, r) in t.Raporlar)
        {
            b.Adim("Arayüz: rapor " + rk, () =>
            {
                if (r.Ozel)
                {
                    // Custom reports are rendered with a page context holding "k" set to the
                    // report key; a SayfaIcerigi has its Icerik measured, a UIElement is measured
                    // directly, anything else is not.
                    var ozel = app.Raporlar.Ozel(rk, new SayfaBaglami(new Dictionary<string, string>(StringComparer.Ordinal) { ["k"] = rk }));
                    if (ozel is SayfaIcerigi si) Olc(si.Icerik, Genislik, Yukseklik);
                    else if (ozel is UIElement uid) Olc(uid, Genislik, Yukseklik);
                }
                // The report view is built and checked for every report, custom or not.
                var rg = new RaporlarGorunumu(app, rk);
                Olc(rg, Genislik, Yukseklik);
                if (rg.SonHata is not null) throw new InvalidOperationException(rg.SonHata.Message, rg.SonHata);
                // Only non-custom reports are executed and turned into a PDF.
                if (!r.Ozel) PdfDenetle(RaporlarGorunumu.RaporBelgesi(app, app.Raporlar.Calistir(rk)));
            });
        }

        // Özel sayfalar: parametresiz ve örnek kayıt kimlikleriyle oluşturulur.
        var ornek = new Dictionary<string, string>(StringComparer.Ordinal);
        // Builds ornek, mapping each non-item entity key to its first record's id as an invariant
        // string; entities without records get no entry.
        foreach (var (vk, v) in t.Varliklar)
        {
            if (v.KalemUst is not null) continue;
            var kayit = app.Listele(vk, null, null, limit: 1).FirstOrDefault();
            if (kayit is not null) ornek[vk] = kayit.Id.ToString(CultureInfo.InvariantCulture);
        }
        // Each custom page is built twice, once with no parameters and once with ornek as its
        // parameters.
        foreach (var (sk, _) in t.Sayfalar)
        {
            b.Adim($"Arayüz: özel sayfa {sk}", () =>
            {
                var sayfa = new OzelSayfaGorunumu(app, sk);
                // SonHata is checked right after construction, before layout is attempted.
                if (sayfa.SonHata is not null) throw new InvalidOperationException(sayfa.SonHata.Message, sayfa.SonHata);
                Olc(sayfa);
            });
            b.Adim($"Arayüz: özel sayfa {sk} (kayıt parametreleriyle)", () =>
            {
                var sayfa = new OzelSayfaGorunumu(app, sk, ornek);
                if (sayfa.SonHata is not null) throw new InvalidOperationException(sayfa.SonHata.Message, sayfa.SonHata);
                Olc(sayfa);
            });
        }
        // Sayfa açan satır işlemleri: sayfa, varlığın ilk kaydının kimliğiyle oluşturulur.
        foreach (var (vk, v) in t.Varliklar)
        foreach (var isl in v.Islemler.Where(i => i.Sayfa is not null && t.Sayfalar.ContainsKey(i.Sayfa!)))
        {
            // The first record is fetched again for every such action; actions of empty entities
            // get no step.
            var k = app.Listele(vk, null, null, limit: 1).FirstOrDefault();
            if (k is null) continue; // Kayıt yoksa bu işlem sayfası geçilir.
            b.Adim($"Arayüz: işlem {vk} → {isl.Sayfa}", () =>
            {
                var parametreler = new Dictionary<string, string>(StringComparer.Ordinal) { ["v"] = vk, ["id"] = k.Id.ToString(CultureInfo.InvariantCulture) };
                var sayfa = new OzelSayfaGorunumu(app, isl.Sayfa, parametreler);
                if (sayfa.SonHata is not null) throw new InvalidOperationException(sayfa.SonHata.Message, sayfa.SonHata);
                Olc(sayfa);
            });
        }

        // Ayarlar: bütün sekmeler.
        b.Adim("Arayüz: ayarlar (tüm sekmeler)", () =>
        {
            // A fresh settings view with its own context, separate from the one reached through
            // the menu, has every tab selected and measured.
            var ayarlar = new AyarlarGorunumu(new AyarBaglami { App = app, Marka = marka });
            for (int i = 0; i < ayarlar.Sekmeler.Items.Count; i++)
            {
                ayarlar.Sekmeler.SelectedIndex = i;
                Olc(ayarlar);
            }
        });

        // Yardımcı ekranlar: işlem geçmişi, kullanıcılar ve Excel içe aktarma.
        b.Adim("Arayüz: işlem geçmişi", () => Olc(new IslemGecmisiGorunumu(app), Genislik, Yukseklik));
        b.Adim("Arayüz: kullanıcılar", () => Olc(new KullanicilarGorunumu(app), Genislik, Yukseklik));
        b.Adim("Arayüz: Excel'den aktar", () => Olc(new IceAktarGorunumu(app), Genislik, Yukseklik));

        // Arama hizmeti: örnek bir sorgu çalıştırılır.
        b.Adim("Arayüz: arama", () =>
        {
            var ara = new AramaArayuzHizmeti(app);
            // Only checks that a sample query runs without throwing; the results are not
            // inspected.
            ara.Ara("a");
        });

        // oturum is null when the shell step failed before creating it, so the conditional call
        // covers that case.
        oturum?.Dispose();
        Gezgin.Hedef = new SessizGezgin();
    }

    /// <summary>
    /// Verilen rol adıyla bir adım açar: kabuk kurulur, her menü sayfasına gidilip içerik ölçülür; özel sayfa hatası adımı düşürür.
    /// </summary>
    public static void RolEkranlari(OzTestBaglami b, Sektor sektor, MarkaBilgisi marka, string rol)
    {
        var app = b.App;
        // Each role is one step, so the first failing page ends the walk for that role.
        b.Adim("Rol " + rol + " arayüz: menü ve pano", () =>
        {
            var oturum = new ProgramOturumu(sektor, app, marka);
            KabukPenceresi? kabuk = null;
            try
            {
                Gezgin.Hedef = new SessizGezgin();
                kabuk = oturum.KabukOlustur();
                foreach (var oge in kabuk.Menu.SelectMany(g => g.Ogeler).Where(o => o.Sayfa is not null))
                {
                    // Unlike Ekranlar, the return value of Git is not checked; only a custom
                    // page's SonHata fails the step.
                    kabuk.Git(oge.Anahtar);
                    if (kabuk.Content is UIElement it) Olc(it, 1600, 1000);
                    if (kabuk.AktifSayfa is OzelSayfaGorunumu ozel && ozel.SonHata is not null)
                        throw new InvalidOperationException(oge.Anahtar + ": " + ozel.SonHata.Message, ozel.SonHata);
                }
            }
            // Close and Dispose run whether or not a page throws, and the navigator is reset.
            finally
            {
                kabuk?.Close();
                oturum.Dispose();
                Gezgin.Hedef = new SessizGezgin();
            }
        });
    }

    /// <summary>'%P' başlangıcı ve yeterli büyüklük denetimi.</summary>
    static void PdfDenetle(BelgeYazici b)
    {
        var bayt = b.PdfBaytlari();
        // The length test runs first, so indexing bytes 0 and 1 happens only on buffers of at
        // least 1200 bytes; an 800-byte buffer throws with "(800 bayt)" in the message.
        if (bayt.Length < 1200 || bayt[0] != '%' || bayt[1] != 'P') throw new InvalidOperationException("PDF üretilemedi (" + bayt.Length + " bayt).");
    }
}
