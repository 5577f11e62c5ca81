/*
 * Runs the WPF application in a capture mode that renders windows, pages and documents to PNG
 * files and writes a plain-text status log. Calistir chooses a data root, queues Yakala on the
 * dispatcher at idle priority, then runs the message loop. Yakala's result becomes the shutdown
 * code, which Calistir returns. Yakala opens the app, seeds demo data if it is not set up, signs
 * in an active manager, then captures standalone windows, record forms, shell pages and sector
 * scenarios, plus document previews in the light run. A failed capture is counted and logged
 * instead of stopping the run, so the exit code is 0 with no failures, 1 with any, and 2 if Yakala
 * itself throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ALMERO.Belge;
using ALMERO.Lisans;
using ALMERO.Veri;
using Microsoft.Data.Sqlite;

namespace ALMERO.Arayuz;

/// <summary>
/// Tüm ekranları PNG olarak yakalar.
/// Veri yolu verilmezse geçici klasörde demo veriyle çalışır; çıktı veri yolunun
/// ekran görüntüleri klasörüne yazılır.
/// </summary>
public static class EkranGoruntusuModu
{
    /// <summary>
    /// Blocks in wpf.Run until the queued capture work calls Shutdown, then returns the code that
    /// the closure stored in kod.
    /// </summary>
    public static int Calistir(System.Windows.Application wpf, Sektor sektor, MarkaBilgisi marka, string[] args, bool koyu)
    {
        // Demo ekranı: ayrı bir demo veri dizini (gerçek uygulamanınkine dokunmaz).
        string? arg = VeriYollari.VeriArgumani(args);
        // Without a data argument the root is a temp folder named after the brand's ASCII name,
        // for example "<temp>/X-EkranGoruntusu".
        string demoKok = arg ?? Path.Combine(Path.GetTempPath(), sektor.Marka.AsciiAd + "-EkranGoruntusu");
        // Only the temp demo folder is wiped, never a path given as an argument. Clearing the
        // SQLite pools first releases pooled file handles; if deletion still fails, the existing
        // folder is reused.
        if (arg == null && Directory.Exists(demoKok))
        {
            // Önceki çalışmadan kalan veri dosyalarını temizle; kilitliyse üstüne yaz.
            try { SqliteConnection.ClearAllPools(); Directory.Delete(demoKok, recursive: true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        VeriYollari yollar = new VeriYollari(demoKok).Olustur();

        int kod = 0;
        KayitIslemleri.Sessiz = true;
        // ApplicationIdle priority makes the work start only after Run begins pumping messages and
        // the app is idle. The async lambda yields at its first await, and its own Shutdown call
        // is what ends Run.
        wpf.Dispatcher.BeginInvoke(new Func<Task>(async () =>
        {
            try { kod = await Yakala(sektor, marka, yollar, koyu); }
            catch (Exception ex)
            {
                // The crash report goes to the data root rather than the screenshots folder, as
                // UTF-8 with a BOM and the same dark-mode prefix.
                File.WriteAllText(Path.Combine(yollar.Kok, (koyu ? "koyu-" : string.Empty) + "ekran-hata.txt"), ex.ToString(), new UTF8Encoding(true));
                kod = 2;
            }
            wpf.Shutdown(kod);
        }), DispatcherPriority.ApplicationIdle);
        wpf.Run();
        return kod;
    }

    /// <summary>
    /// Captures every screen in order and returns 0 if no capture failed, or 1 otherwise.
    /// Exceptions outside the per-capture try blocks propagate to Calistir.
    /// </summary>
    private static async Task<int> Yakala(Sektor sektor, MarkaBilgisi marka, VeriYollari yollar, bool koyu)
    {
        // Released when the method ends, also when a setup step or the dashboard capture throws.
        using Uygulama app = Uygulama.Ac(sektor, yollar, sifirla: false);
        // Demo data is only installed into an app that is not already set up, so data under a
        // supplied path is left as it is.
        if (!app.Kurulu) Baslat.DemoKur(app, sektor);
        // Picks the lowest-id active user with the manager role, so the captured screens show that
        // user's session.
        long yoneticiId = app.Db.DegerTam("SELECT id FROM sistem_kullanici WHERE rol = 'yonetici' AND aktif = 1 ORDER BY id LIMIT 1");
        app.Kimlik.OturumAc(yoneticiId);
        app.PostaBildirimiOtomatik = false;

        string klasor = yollar.EkranGoruntuleriKlasoru;
        Directory.CreateDirectory(klasor);
        // The "koyu-" prefix lets a dark run write beside a light run's files without overwriting
        // them, for example "koyu-giris.png" next to "giris.png".
        string on = koyu ? "koyu-" : string.Empty;
        StringBuilder gunluk = new StringBuilder();
        int hata = 0;
        var lisansHizmeti = new ALMERO.Lisans.LisansHizmeti(sektor.Marka.UrunKodu, yollar.Kok);
        var lisansArayuz = new LisansArayuzHizmeti(lisansHizmeti);
        var giris = new GirisArayuzHizmeti(app);
        string Yol(string ad) => Path.Combine(klasor, on + ad + ".png");

        // Creates the window inside the try, so constructor errors are also counted. The optional
        // hazirla step and the wait, 700 ms by default, are passed on to PencereyiYakala.
        async Task Cek(string ad, Func<Window> uret, Func<Window, Task>? hazirla = null, int bekleme = 700)
        {
            try { await EkranYakalayici.PencereyiYakala(uret(), Yol(ad), bekleme, hazirla); gunluk.AppendLine("tamam  " + on + ad); }
            catch (Exception ex) { hata++; gunluk.AppendLine("HATA   " + on + ad + ": " + ex); }
        }

        // Giriş, kurulum, lisans ve şifre sıfırlama pencereleri.
        await Cek("giris", () => new GirisPenceresi(giris, lisansArayuz, marka));
        // Same login window as above, but an error message is shown before the capture.
        await Cek("giris-hata", () => new GirisPenceresi(giris, lisansArayuz, marka), p =>
        {
            ((GirisPenceresi)p).HataGoster("Kullanıcı adı veya şifre hatalı.");
            return Task.CompletedTask;
        });
        await Cek("kurulum", () => new KurulumPenceresi(new KurulumArayuzHizmeti(app), marka));
        await Cek("lisans", () => new LisansPenceresi(lisansArayuz, marka));
        await Cek("sifre-sifirlama", () => new SifreSifirlamaPenceresi(lisansArayuz, giris, marka));
        // Güncelleme penceresi (sahte indirme ile).
        await Cek("guncelleme", () => new GuncellemePenceresi(new GuncellemeBilgisi(YeniSurum(marka.Surum), marka.Surum, 52_400_000, "• Liste ekranlarında sütun sıralaması hızlandırıldı.\n• Belgelerde firma logosu daha net basılıyor.\n• Küçük görünüm düzeltmeleri."), new SahteGuncelleme(), marka));
        // Genel arama — örnek kayıttan alınan bir kelimeyle.
        string aramaMetni = AramaOrnegi(app);
        // A fixed 980x620 size keeps the search capture the same between runs.
        await Cek("arama", () => new AramaPenceresi(new AramaArayuzHizmeti(app), aramaMetni, marka) { Width = 980, Height = 620 });

        // Kayıt formları ve (kalemli varlıklarda) kalem tablosuna kaydırılmış hâlleri.
        foreach (var (vk, varlik) in app.Tanim.Varliklar)
        {
            // Child line-item entities (those with KalemUst) and read-only entities get no form
            // capture.
            if (varlik.KalemUst != null) continue;
            if (varlik.SaltOkunur) continue;
            // When the entity has no rows, ilk is null and the form is built with a null id.
            ALMERO.Veri.Kayit? ilk = app.Listele(vk, limit: 1).FirstOrDefault();
            await Cek("form-" + vk, () =>
            {
                KayitFormu f = KayitFormu.Olustur(app, vk, ilk?.Id);
                // Height is capped at 980 or MaxHeight, whichever is smaller. SizeToContent is set
                // to Manual so that this explicit height is kept.
                f.Height = Math.Min(f.MaxHeight, 980); f.SizeToContent = SizeToContent.Manual;
                return f;
            }, bekleme: 900);
            // Entities with line items get a second capture, scrolled to the line table.
            if (varlik.Kalemler != null)
                await Cek("form-" + vk + "-kalemler", () =>
                {
                    KayitFormu f = KayitFormu.Olustur(app, vk, ilk?.Id);
                    f.Height = Math.Min(f.MaxHeight, 980); f.SizeToContent = SizeToContent.Manual;
                    return f;
                }, p =>
                {
                    if (p is KayitFormu kf) kf.Kaydir(kf.KalemTablosu);
                    return Task.CompletedTask;
                }, bekleme: 900);
        }

        // Ana kabuk.
        ProgramOturumu oturum = new ProgramOturumu(sektor, app, marka, lisansHizmeti, null);
        KabukPenceresi kabuk = oturum.KabukOlustur();
        // A fixed 1600x1000 normal window gives all shell captures the same size.
        kabuk.WindowState = WindowState.Normal; kabuk.Width = 1600; kabuk.Height = 1000;

        // Navigates the single shared shell, waits, and saves it. Unlike Cek, it never creates or
        // closes a window, so these captures depend on the shell staying open.
        async Task CekK(string ad, Action git, int bekleme = 900)
        {
            try
            {
                git();
                await EkranYakalayici.Bekle(bekleme);
                EkranYakalayici.PencereKaydet(kabuk, Yol(ad));
                gunluk.AppendLine("tamam  " + on + ad);
            }
            catch (Exception ex) { hata++; gunluk.AppendLine("HATA   " + on + ad + ": " + ex); }
        }

        try
        {
            // kapat: false keeps the shell open for the page captures that follow; the prepare
            // step switches to the dashboard first.
            await EkranYakalayici.PencereyiYakala(kabuk, Yol("pano"), 1200, _ => { kabuk.Git("panel"); return Task.CompletedTask; }, kapat: false);
            gunluk.AppendLine("tamam  " + on + "pano");

            // Yan menüdeki tüm listeler (görünüm).
            foreach (MenuOgesi o in kabuk.Menu.SelectMany(g => g.Ogeler)
                         .Where(o => o.Sayfa != null && o.Anahtar != "panel"))
            {
                await CekK(DosyaAdi(o.Anahtar), () => kabuk.Git(o.Anahtar));
                // Bölmeli görünümler (Ayarlar, Raporlar) her sekme/sayfa için de işlenir.
                if (kabuk.AktifSayfa is AyarlarGorunumu ay)
                {
                    // Starts at index 1 because tab 0 is what the page capture just above already
                    // shows.
                    for (int sira = 1; sira < ay.Sekmeler.Items.Count; sira++)
                    {
                        int s = sira;   // lambdanın kendi kopyası (erteleme sırasındaki `sira` değil)
                        // The tab header text is used when it is a string, otherwise the tab
                        // index, so file names stay unique.
                        string sekme = (ay.Sekmeler.Items[sira] as TabItem)?.Header as string ?? s.ToString(CultureInfo.InvariantCulture);
                        await CekK("ayarlar-" + Tr.KisaAdYap(sekme, "-"), () => ay.Sekmeler.SelectedIndex = s, bekleme: 800);
                    }
                }
                else if (kabuk.AktifSayfa is RaporlarGorunumu r && o.Anahtar == "raporlar")
                    foreach (RaporTanim rt in app.Raporlar.Erisilebilir().Skip(1))
                    {
                        string rk = rt.Anahtar;
                        // Skip(1) leaves out the first accessible report, in the same way tab 0 is
                        // left out above.
                        await CekK("raporlar-" + rk, () => r.Sec(rk), bekleme: 800);
                    }
            }

            // Menüde yer almayan varlık listeleri.
            foreach (var (vk, varlik) in app.Tanim.Varliklar)
            {
                // Entities reachable from the menu were captured in the menu loop, and line-item
                // entities have no list of their own here.
                if (varlik.KalemUst != null || kabuk.Menu.SelectMany(g => g.Ogeler).Any(o => o.Anahtar == "v:" + vk)) continue;
                string anahtar = "v:" + vk;
                await CekK(DosyaAdi(anahtar), () => kabuk.Git(anahtar));
            }

            // Sektöre özgü ekran senaryoları.
            if (sektor is ArayuzSektoru sek)
                foreach (var sen in sek.EkranSenaryolari(app))
                    await CekK(sen.Ad, () =>
                    {
                        bool bulundu;
                        // For "s:" pages the parameter is turned into a string dictionary, or an
                        // empty one if that yields null. For "r:" pages it is converted only when
                        // it is a non-string object. In every other case it is passed unchanged.
                        if (sen.Sayfa.StartsWith("s:", StringComparison.Ordinal))
                            bulundu = kabuk.Git(sen.Sayfa, Gezgin.MetinSozlugu(sen.Parametre) ?? new Dictionary<string, string?>());
                        else if (sen.Sayfa.StartsWith("r:", StringComparison.Ordinal) && sen.Parametre is not null and not string)
                            bulundu = kabuk.Git(sen.Sayfa, Gezgin.MetinSozlugu(sen.Parametre));
                        else bulundu = kabuk.Git(sen.Sayfa, sen.Parametre);
                        // Throwing here makes CekK count a page that could not be opened as a
                        // failure.
                        if (!bulundu) throw new InvalidOperationException("Sayfa bulunamadı: " + sen.Sayfa);
                    }, bekleme: 1000);

            // Panonun tam boyu (kırpılmadan).
            kabuk.Git("panel");
            await EkranYakalayici.Bekle(900);
            // Renders the scroll viewer's content rather than the window, so the whole dashboard
            // height is saved. If the layout differs, this step is skipped without a log line or
            // an error count.
            if (kabuk.AktifSayfa is PanoGorunumu pano && pano.Content is ScrollViewer sv && sv.Content is FrameworkElement panoOge)
            {
                EkranYakalayici.Kaydet(panoOge, Yol("pano-tam"), TemaYoneticisi.Firca("BgBrush"));
                gunluk.AppendLine("tamam  " + on + "pano-tam");
            }
        }
        finally { kabuk.Close(); oturum.Dispose(); }

        // Document and record-dump images are produced only in the light run.
        if (!koyu)
        {
            // Belge ön izlemeleri (ilk uygun kayıtlı).
            foreach (var (bk, bt) in app.Tanim.Belgeler)
            {
                try
                {
                    Func<ALMERO.Veri.Kayit, Uygulama, bool>? kosul = app.Davranis.BelgeKosuluFn(bk);
                    // Takes the first of up to 200 records that meets the document's condition. A
                    // null condition accepts any record.
                    ALMERO.Veri.Kayit? kayit = app.Listele(bt.Varlik, limit: 200).FirstOrDefault(k => kosul == null || kosul(k, app));
                    // A missing sample is logged as skipped and is not counted as an error.
                    if (kayit == null) { gunluk.AppendLine("atlandı belge-" + bk + ": örnek veride uygun kayıt yok"); continue; }
                    IReadOnlyList<string> sayfalar = BelgeServisi.Belge(app, bk, bt.Varlik, kayit.Id).SayfaGorselleri(klasor, "belge-" + bk, 100);
                    // Only the first two page images are kept. The logged page count still
                    // includes the deleted ones, for example "(5 sayfa)" with 2 files left.
                    foreach (string gereksiz in sayfalar.Skip(2)) File.Delete(gereksiz);
                    gunluk.AppendLine("tamam  belge-" + bk + " (" + sayfalar.Count + " sayfa)");
                }
                catch (Exception ex) { hata++; gunluk.AppendLine("HATA   belge-" + bk + ": " + ex); }
            }

            // Kayıt dökümü: ilk yazdırılabilir kalemli varlığın örnek kaydından.
            ALMERO.Veri.VarlikTanim? ilkKalemli = app.Tanim.Varliklar.Values.FirstOrDefault(v => v.Kalemler != null && v.Yazdir)
                                            ?? app.Tanim.Varliklar.Values.FirstOrDefault(v => v.KalemUst == null && v.Yazdir);
            // A printable entity with line items is preferred; otherwise the first printable
            // top-level entity is used, and nothing is produced if none exists.
            if (ilkKalemli != null)
            {
                ALMERO.Veri.Kayit? k = app.Listele(ilkKalemli.Anahtar, limit: 1).FirstOrDefault();
                if (k != null)
                    try
                    {
                        IReadOnlyList<string> sayfalar = BelgeServisi.KayitDokumu(app, ilkKalemli.Anahtar, k.Id).SayfaGorselleri(klasor, "belge-dokum-" + ilkKalemli.Anahtar, 100);
                        // Only the first page of the dump is kept.
                        foreach (string gereksiz in sayfalar.Skip(1)) File.Delete(gereksiz);
                        gunluk.AppendLine("tamam  belge-dokum-" + ilkKalemli.Anahtar);
                    }
                    catch (Exception ex) { hata++; gunluk.AppendLine("HATA   belge-dokum: " + ex); }
            }
        }

        gunluk.AppendLine(hata == 0 ? "SONUÇ: tüm ekranlar kaydedildi" : "SONUÇ: " + hata + " hata");
        // The log sits beside the images with the same prefix, so light and dark runs each keep
        // their own durum.txt.
        await File.WriteAllTextAsync(Path.Combine(klasor, on + "durum.txt"), gunluk.ToString(), new UTF8Encoding(true));
        return hata == 0 ? 0 : 1;
    }

    /// <summary>"v:alici" → "liste-alici", "s:gunluk-rapor" → "sayfa-gunluk-rapor"...</summary>
    private static string DosyaAdi(string anahtar)
        => anahtar.StartsWith("v:", StringComparison.Ordinal) ? "liste-" + anahtar[2..]
         : anahtar.StartsWith("s:", StringComparison.Ordinal) ? "sayfa-" + anahtar[2..]
         : anahtar.StartsWith("r:", StringComparison.Ordinal) ? "rapor-" + anahtar[2..]
         : anahtar.Replace('_', '-');

    /// <summary>Simülasyon için bir küçük sürüm yukarı (1.4.2 → 1.5.0); çözümlenemezse 1.1.0.</summary>
    private static string YeniSurum(string surum)
        => System.Version.TryParse(surum, out System.Version? v)
            ? new System.Version(v.Major, Math.Max(0, v.Minor) + 1, 0).ToString(3)
            : "1.1.0";

    /// <summary>Örnek aramaya karşılık gelen ilk anlamlı kelime (genel arama ekranı için).</summary>
    private static string AramaOrnegi(ALMERO.Veri.Uygulama app)
    {
        // Uses the first searchable top-level entity that has a record and yields a suitable word.
        foreach (var (vk, v) in app.Tanim.Varliklar)
        {
            if (v.AraAlanlari.Count == 0 || v.KalemUst != null) continue;
            ALMERO.Veri.Kayit? k = app.Listele(vk, limit: 1).FirstOrDefault();
            if (k == null) continue;
            string gorunum = app.GorunumAdi(vk, k);
            // Takes the first token of at least three letters only, for example "Ali Yılmaz 2"
            // gives "Ali", while "12 AB" gives nothing.
            string? kelime = gorunum.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault(p => p.Length >= 3 && p.All(char.IsLetter));
            if (kelime != null) return kelime;
        }
        // Falls back to "a" when no entity yields such a word.
        return "a";
    }

    /// <summary>
    /// Stands in for the updater, so the update window can be shown without a download. It
    /// completes at once and reports no progress.
    /// </summary>
    private sealed class SahteGuncelleme : IGuncellemeHizmeti
    {
        public Task Guncelle(GuncellemeBilgisi bilgi, IProgress<double>? ilerleme, IProgress<string>? durum)
            => Task.CompletedTask;   // gerçek indirme yok; çekim için
    }
}
