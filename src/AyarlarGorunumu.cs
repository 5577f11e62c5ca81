/*
 * Builds the settings page as a TabControl whose tabs depend on whether the signed-in user is an
 * administrator. Each tab is a set of cards whose save buttons run local functions that close over
 * the input fields. Values are read with Ayar, AyarTam or AyarBool when a tab is built, and
 * written with AyarYaz only after validation passes; Yaz turns blank text into a deleted setting.
 * Optional services on AyarBaglami (backup runner, licence, updates, restart and change callbacks)
 * are null-checked at each use. A missing service yields a placeholder, a direct fallback, a plain
 * message or a disabled button.
 */
namespace ALMERO.Arayuz;

using System.IO;
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ALMERO.Veri;
using static ALMERO.Arayuz.Ui;

/// <summary>
/// Ayarlar sayfası: yöneticiye firma, görünüm, kullanıcılar, yedekleme, e-posta, lisans, güncelleme ve hesap;
/// diğer kullanıcılara hesap, görünüm ve lisans sekmeleri. Her ziyarette yeniden kurulur.
/// </summary>
public sealed class AyarlarGorunumu : UserControl
{
    /// <summary>
    /// This descriptor, carrying the png, jpg and jpeg extensions, is passed to DosyaKaydet when a
    /// newly chosen logo is stored.
    /// </summary>
    private static readonly AlanTanim LogoAlani = new() { Anahtar = "logo", Etiket = "Logo", Tip = "resim", Uzantilar = ["png", "jpg", "jpeg"] };

    private readonly AyarBaglami _b;
    private readonly Uygulama _app;
    /// <summary>
    /// This is the licence card's host. LisansYaz replaces its Content, so the card can be rebuilt
    /// after the licence dialog without touching the tab list.
    /// </summary>
    private readonly ContentControl _lisansKabi = new() { Focusable = false };

    /// <summary>Ayar sekmeleri; her öge başlığı metin olan bir <see cref="TabItem"/>.</summary>
    public TabControl Sekmeler { get; } = new();

    /// <summary>Sayfayı bağlamdaki hizmetlerle kurar; yalnız <c>App</c> ve <c>Marka</c> verilmişse de kurulur.</summary>
    public AyarlarGorunumu(AyarBaglami b)
    {
        _b = b;
        _app = b.App;
        // Administrators get Firma first and Hesabım last, after Güncelleme. Other users get
        // Hesabım first, then Görünüm and Lisans only.
        bool yonetici = _app.Kimlik.Yonetici;
        if (yonetici) Ekle("Firma", FirmaSekmesi());
        else Ekle("Hesabım", HesapSekmesi());
        Ekle("Görünüm", GorunumSekmesi());
        if (yonetici)
        {
            Ekle("Kullanıcılar", new KullanicilarGorunumu(_app));
            Ekle("Yedekleme", YedekSekmesi());
            Ekle("E-posta", PostaSekmesi());
        }
        // The host is filled before its tab is added, so the Lisans tab never appears empty.
        LisansYaz();
        Ekle("Lisans", Sekme(_lisansKabi));
        if (yonetici)
        {
            Ekle("Güncelleme", GuncellemeSekmesi());
            Ekle("Hesabım", HesapSekmesi());
        }
        Content = Sekmeler;
    }

    private void Ekle(string baslik, UIElement icerik) => Sekmeler.Items.Add(new TabItem { Header = baslik, Content = icerik });

    /// <summary>Kartları okunur bir genişlikte, sola yaslı bir sayfaya dizer.</summary>
    private static ScrollViewer Sekme(params UIElement?[] kartlar)
    {
        // OfType skips null cards and anything that is not a FrameworkElement, capping each card
        // at 860 wide.
        foreach (var k in kartlar.OfType<FrameworkElement>()) { k.MaxWidth = 860; k.HorizontalAlignment = HorizontalAlignment.Left; }
        return Sayfa(16, kartlar);
    }

    /// <summary>Boş ya da boşluk metni siler, diğerini kırpıp yazar.</summary>
    private void Yaz(string anahtar, string? deger) => _app.AyarYaz(anahtar, string.IsNullOrWhiteSpace(deger) ? null : deger.Trim());

    private static void HatalariGoster(IEnumerable<GirdiAlani> alanlar, IReadOnlyDictionary<string, string> hatalar)
    {
        // Each error goes to the field whose Anahtar equals its key; a key with no field on screen
        // becomes a warning dialog instead.
        foreach (var (alan, mesaj) in hatalar)
        {
            if (alanlar.FirstOrDefault(a => a.Anahtar == alan) is { } a) a.HataGoster(mesaj);
            else Ileti.Uyari(mesaj);
        }
    }

    /// <summary>
    /// TryCreate reports an unparsable address as false without throwing.
    /// </summary>
    private static bool EpostaGecerli(string metin) => MailAddress.TryCreate(metin.Trim(), out _);

    private static Button SolaYasli(Button b) { b.HorizontalAlignment = HorizontalAlignment.Left; return b; }

    // ---- Firma ----------------------------------------------------------------

    private UIElement FirmaSekmesi()
    {
        // Each field's alan key equals the setting it saves to, which is how validation errors,
        // including those from DogrulamaHatasi, find their field.
        var ad = Metin("Firma adı", _app.Ayar("firma_adi"), alan: "firma_adi", zorunlu: true);
        // The phone is shown formatted, while the stored value goes through Alan.TelefonCoz on
        // save.
        var tel = Metin("Telefon", Tr.TelefonBicim(_app.Ayar("firma_telefon")), alan: "firma_telefon");
        var eposta = Metin("E-posta", _app.Ayar("firma_eposta"), alan: "firma_eposta");
        var web = Metin("Web adresi", _app.Ayar("firma_web"), alan: "firma_web", yer: "ör. www.firmaniz.com");
        var adres = new MetinAlani(cokSatirli: true) { Etiket = "Adres", Anahtar = "firma_adres", Deger = _app.Ayar("firma_adres") ?? "" };
        var vd = Metin("Vergi dairesi", _app.Ayar("firma_vergi_dairesi"), alan: "firma_vergi_dairesi");
        var vno = Metin("Vergi no", _app.Ayar("firma_vergi_no"), alan: "firma_vergi_no");
        var mersis = Metin("MERSİS no", _app.Ayar("firma_mersis"), alan: "firma_mersis");
        // The field starts with the stored logo path and is read back on save as a DosyaDegeri.
        var logo = new DosyaAlani(resim: true)
        {
            Etiket = "Logo", Anahtar = "firma_logo", DegerNesnesi = _app.Ayar("firma_logo"),
            Yardim = "Belgelerin başlığında görünür (PNG ya da JPEG).",
        };
        var altNot = new MetinAlani(cokSatirli: true)
        {
            Etiket = "Belge alt notu", Anahtar = "belge_alt_notu", Deger = _app.Ayar("belge_alt_notu") ?? "",
            Yardim = "Yazdırılan her belgenin altına eklenir (ör. banka ve IBAN bilgisi).",
        };
        var alanlar = new GirdiAlani[] { ad, tel, eposta, web, adres, vd, vno, mersis, logo, altNot };

        void Kaydet()
        {
            // All old errors are cleared first, so a passing save leaves no stale messages.
            foreach (var a in alanlar) a.HataGoster(null);
            var hatalar = new Dictionary<string, string>();
            if (string.IsNullOrWhiteSpace(ad.Deger)) hatalar["firma_adi"] = "Firma adını yazın.";
            // E-mail is optional, but a non-blank value must parse.
            if (!string.IsNullOrWhiteSpace(eposta.Deger) && !EpostaGecerli(eposta.Deger)) hatalar["firma_eposta"] = "Geçerli bir e-posta adresi yazın.";
            if (hatalar.Count > 0) { HatalariGoster(alanlar, hatalar); return; }
            try
            {
                // A newly chosen logo is copied into the data folder first, so a failed copy
                // leaves every setting unchanged.
                var d = (DosyaDegeri)logo.DegerNesnesi!;
                // There are three cases: a newly picked file is copied and its new path used, a
                // removal gives null (deleting the setting), and otherwise the current path is
                // kept.
                string? logoYolu = d.Secilen != null ? _app.DosyaKaydet(d.Secilen, "firma", LogoAlani) : d.Kaldir ? null : d.Mevcut;
                Yaz("firma_adi", ad.Deger);
                Yaz("firma_telefon", Alan.TelefonCoz(tel.Deger));
                Yaz("firma_eposta", eposta.Deger);
                Yaz("firma_web", web.Deger);
                Yaz("firma_adres", adres.Deger);
                Yaz("firma_vergi_dairesi", vd.Deger);
                Yaz("firma_vergi_no", vno.Deger);
                Yaz("firma_mersis", mersis.Deger);
                Yaz("firma_logo", logoYolu);
                Yaz("belge_alt_notu", altNot.Deger);
                // The logo field is reset to the path that was just stored.
                logo.DegerNesnesi = logoYolu;
                // The phone is re-read as stored and re-formatted, so the box shows the normalised
                // number.
                tel.Deger = Tr.TelefonBicim(_app.Ayar("firma_telefon"));
                // The shell's displayed firm name is updated in place when this page sits in a
                // KabukPenceresi.
                if (Window.GetWindow(this) is KabukPenceresi kabuk) kabuk.FirmaAdi = ad.Deger.Trim();
                Bildirim.Basari("Firma bilgileri kaydedildi", "Yeni belgelerde görünür.");
            }
            catch (DogrulamaHatasi h) { HatalariGoster(alanlar, h.Hatalar); }
            catch (Hata h) { Ileti.Uyari(h.Message); }
        }

        return Sekme(Kart(Dikey(12,
                ad,
                Kolonlar(16, (tel, 1), (eposta, 1)),
                web, adres,
                Kolonlar(16, (vd, 1), (vno, 1), (mersis, 1)),
                logo, altNot,
                SolaYasli(Buton("Kaydet", "ana", "kaydet", Kaydet))),
            "Firma bilgileri", null, "Belgelerin başlığında ve altında yazılır"));
    }

    // ---- Görünüm --------------------------------------------------------------

    private UIElement GorunumSekmesi()
    {
        // The initial choice is the stored theme or, when there is none, the mode TemaYoneticisi
        // currently reports.
        var tema = Secim("Tema", [
            new SecimOgesi(TemaYoneticisi.Acik, "Açık"),
            new SecimOgesi(TemaYoneticisi.Koyu, "Koyu"),
            new SecimOgesi(TemaYoneticisi.Sistem, "Sistem (Windows ayarına uyar)"),
        ], _app.Ayar("tema") ?? TemaYoneticisi.Mod, alan: "tema");
        tema.Yardim = "Seçince hemen uygulanır.";
        // Subscribed after the initial selection, so building the page applies nothing.
        tema.Degisti += (_, _) =>
        {
            // A cleared selection applies and stores nothing.
            if (tema.SeciliDeger is not { } mod) return;
            TemaYoneticisi.Uygula(mod);
            _app.AyarYaz("tema", mod);
        };

        var bildir = new OnayAlani("Açılışta bugünkü ve geciken hatırlatmaları bildir", anahtar: true) { Deger = _app.AyarBool("hatirlatma_bildir", true) };
        // A stored value outside 0 to 60 is clamped for display, so a stored 90 shows as 60.
        var gun = new SayiAlani("gün")
        {
            Etiket = "Hatırlatma sayacı", Anahtar = "hatirlatma_rozet_gun", EnAz = 0, EnCok = 60,
            Deger = Math.Clamp(_app.AyarTam("hatirlatma_rozet_gun", 7), 0, 60),
            Yardim = "Menüdeki sayı, gecikenlerle birlikte bu kadar gün içinde gelen hatırlatmaları sayar (0–60).",
        };
        void Kaydet()
        {
            gun.HataGoster(null);
            // The range check runs first; the whole-number check below then rejects values like
            // 2.5, while 3 is stored as "3".
            if (!gun.Denetle()) return;
            if (gun.Deger is not { } g || g != Math.Floor(g)) { gun.HataGoster("Tam bir gün sayısı yazın."); return; }
            _app.AyarYaz("hatirlatma_bildir", bildir.Deger ? "1" : "0");
            // ToString with the invariant culture keeps the stored text free of UI-culture
            // formatting.
            _app.AyarYaz("hatirlatma_rozet_gun", ((long)g).ToString(System.Globalization.CultureInfo.InvariantCulture));
            // The shell recounts its reminder badge when it is refreshed.
            if (Window.GetWindow(this) is KabukPenceresi kabuk) kabuk.Yenile();
            Bildirim.Basari("Hatırlatma ayarları kaydedildi");
        }

        return Sekme(
            Kart(Dikey(12, tema), "Görünüm", null, "Bu programı kullanan herkes için"),
            Kart(Dikey(12, bildir, gun, SolaYasli(Buton("Kaydet", "ana", "kaydet", Kaydet))), "Hatırlatmalar"));
    }

    // ---- Yedekleme ------------------------------------------------------------

    private UIElement YedekSekmesi()
    {
        var durum = Yazi("", wrap: true);
        void DurumYaz()
        {
            // While a background backup is running, this shows that instead of the last backup
            // time.
            if (_b.Yedekleyici is { Calisiyor: true }) { durum.Text = "Yedekleniyor…"; return; }
            var son = _app.Yedekleme.SonYedekZamani();
            // The stored backup time is converted to local time before formatting.
            durum.Text = son is { } s ? "Son yedek: " + Bicim.TarihSaat(s.ToLocalTime()) : "Henüz yedek alınmadı.";
            // The last failure from the background runner is appended under the time.
            if (_b.Yedekleyici?.SonHata is { } hata) durum.Text += "\nSon deneme başarısız: " + hata;
        }
        DurumYaz();

        // simdi is declared before SimdiAl so the handler can disable the very button it is
        // attached to.
        Button? simdi = null;
        async void SimdiAl()
        {
            simdi!.IsEnabled = false;
            durum.Text = "Yedekleniyor…";
            try
            {
                // With a backup runner the backup goes through it. Otherwise YedekAl runs on the
                // thread pool, and ConfigureAwait(true) brings the continuation back to the UI
                // thread for the control updates.
                YedekSonucu? s = _b.Yedekleyici is { } y
                    ? await y.SimdiAlAsync("elle").ConfigureAwait(true)
                    : await Task.Run(() => _app.Yedekleme.YedekAl("elle")).ConfigureAwait(true);
                if (s != null)
                {
                    // The message names the backup file and adds a note when a second location
                    // also received a copy.
                    Bildirim.Basari("Yedek alındı", Path.GetFileName(s.DosyaYolu) + (s.IkinciKonumYolu != null ? " · ikinci konuma da kopyalandı" : ""));
                    _b.YedekAlindi?.Invoke();
                }
                // A null result without a recorded error means another backup was running.
                else Ileti.Uyari(_b.Yedekleyici?.SonHata ?? "Başka bir yedekleme sürüyor.", "Yedek alınamadı");
            }
            catch (Exception ex) when (ex is Hata or IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
            {
                Ileti.Uyari(ex.Message, "Yedek alınamadı");
            }
            finally
            {
                // This runs after success and failure alike, re-enabling the button and refreshing
                // the status text.
                simdi.IsEnabled = true;
                DurumYaz();
            }
        }
        simdi = Buton("Şimdi yedek al", "ana", "kaydet", SimdiAl);
        var klasor = Baglanti("Yedek klasörünü aç", () =>
        {
            // The folder is created first, so it can be opened even before any backup exists.
            Directory.CreateDirectory(_app.Yollar.YedekKlasoru);
            Ileti.KabuklaAc(_app.Yollar.YedekKlasoru);
        });
        var durumKarti = Kart(Dikey(12, durum, Yatay(12, simdi, klasor)), "Yedek durumu", null,
            $"Program her gün kendiliğinden yedek alır; son {Yedekleme.TutulanYedek} yedek saklanır");

        // Second location: a folder picker plus the first cloud folder found on this computer.
        var konum = Metin("İkinci konum", _app.Ayar("yedek_ikinci_konum"), alan: "yedek_ikinci_konum", yer: "Klasör seçin",
            ipucu: "Her yedeğin bir kopyası bu klasöre de yazılır. Bulut klasörü seçilirse yedek bilgisayar dışında da saklanır.");
        var sec = Buton("Klasör seç…", "ikincil", "yukle", () =>
        {
            var d = new Microsoft.Win32.OpenFolderDialog { Title = "Yedeklerin kopyalanacağı klasör" };
            // The picker starts in the typed folder only if that folder exists.
            if (Directory.Exists(konum.Deger.Trim())) d.InitialDirectory = konum.Deger.Trim();
            if (d.ShowDialog() == true) konum.Deger = d.FolderName;
        });
        // The first cloud folder with a known path becomes a one-click suggestion; with none, a
        // null goes into the button row.
        UIElement? oneri = Yedekleme.BulutKlasorleri().FirstOrDefault(k => k.Klasor != null) is { Klasor: { } bulut } o
            ? Baglanti(o.Platform + " klasörünü kullan", () => konum.Deger = bulut)
            : null;
        var konumKaydet = Buton("Kaydet", "ana", "kaydet", () =>
        {
            konum.HataGoster(null);
            var yol = konum.Deger.Trim();
            // A blank path is allowed and deletes the setting through Yaz, while a relative path
            // such as "Yedek" is rejected.
            if (yol.Length > 0 && !Path.IsPathFullyQualified(yol)) { konum.HataGoster("Tam bir klasör yolu seçin."); return; }
            Yaz("yedek_ikinci_konum", yol);
            _b.YedekAlindi?.Invoke();
            Bildirim.Basari(yol.Length > 0 ? "İkinci konum kaydedildi" : "İkinci konum kaldırıldı", yol.Length > 0 ? "Bir sonraki yedekten başlayarak kullanılır." : null);
        });
        var konumKarti = Kart(Dikey(12, konum, Yatay(12, sec, konumKaydet, oneri)), "İkinci yedek konumu");

        // Each list item's value is the full backup path, and its text is the file's last-write
        // time plus its name.
        var yedekler = _app.Yedekleme.Yedekler();
        var liste = Secim("Yedek", yedekler.Select(y => new SecimOgesi(y, Bicim.TarihSaat(File.GetLastWriteTime(y)) + "  ·  " + Path.GetFileName(y))),
            yedekler.FirstOrDefault(), alan: "yedek");
        var geri = Buton("Geri yükle", "tehlike", "geri", () => GeriYukle(liste.SeciliDeger));
        // Restore is disabled when the backup folder has no backups.
        geri.IsEnabled = yedekler.Count > 0;
        // A path from the file picker goes through the same GeriYukle as the listed backups.
        var baska = Buton("Başka bir dosyadan…", "ikincil", "ek", () => GeriYukle(Ileti.DosyaSec("Yedek dosyaları (*.zip)|*.zip")));
        var geriKarti = Kart(Dikey(12,
                Ui.Uyari("Geri yükleme, şu anki verilerin yerine seçilen yedekteki verileri koyar. Önce bugünkü durumun yedeği alınır; ardından program yeniden başlar."),
                yedekler.Count > 0 ? liste : Ipucu("Yedek klasöründe henüz yedek yok."),
                Yatay(12, geri, baska)),
            "Yedekten geri yükle");

        return Sekme(durumKarti, konumKarti, geriKarti);
    }

    private void GeriYukle(string? dosya)
    {
        // A null or blank path, such as an empty selection, does nothing.
        if (string.IsNullOrWhiteSpace(dosya)) return;
        if (!Ileti.Sor($"“{Path.GetFileName(dosya)}” geri yüklensin mi? Şu anki kayıtlar bu yedekteki kayıtlarla değiştirilir.",
                "Yedekten geri yükle", "Geri yükle", "Vazgeç")) return;
        // The finally block below resets the cursor even when the catch returns early.
        Mouse.OverrideCursor = Cursors.Wait;
        try { _app.Yedekleme.GeriYukle(dosya); }
        catch (Exception ex) when (ex is Hata or IOException or UnauthorizedAccessException)
        {
            Ileti.Uyari(ex.Message, "Geri yüklenemedi");
            // After a failed restore the method stops here, so no restart is offered.
            return;
        }
        finally { Mouse.OverrideCursor = null; }
        // The open connections and caches still describe the old data, so the program restarts.
        if (_b.YenidenBaslat is { } yb)
        {
            Ileti.Basari("Yedek geri yüklendi. Program şimdi yeniden başlatılacak.");
            yb();
        }
        else Ileti.Basari("Yedek geri yüklendi. Değişikliklerin görünmesi için programı kapatıp yeniden açın.");
    }

    // ---- E-posta --------------------------------------------------------------

    private UIElement PostaSekmesi()
    {
        var sunucu = Metin("SMTP sunucusu", _app.Ayar("posta_sunucu"), alan: "posta_sunucu", yer: "ör. smtp.gmail.com");
        // The port defaults to 587, accepts 1 to 65535 and is shown without a thousands separator.
        var port = new SayiAlani
        {
            Etiket = "Port", Anahtar = "posta_port", EnAz = 1, EnCok = 65535, BinlikAyrac = false,
            Deger = _app.AyarTam("posta_port", 587),
        };
        var ssl = new OnayAlani("Güvenli bağlantı (SSL/TLS)", anahtar: true) { Deger = _app.AyarBool("posta_ssl", true) };
        var kullanici = Metin("Kullanıcı adı", _app.Ayar("posta_kullanici"), alan: "posta_kullanici", ipucu: "Genellikle gönderen e-posta adresidir.");
        // The stored password is never put back into the field; an empty field on save keeps it.
        bool sifreVar = !string.IsNullOrEmpty(_app.Ayar("posta_sifre"));
        var sifre = Sifre("Şifre", ipucu: sifreVar ? "Kayıtlı şifre korunur; değiştirmek için yeni şifreyi yazın." : "Uygulama şifresi gerekebilir.", alan: "posta_sifre");
        var alici = Metin("Alıcılar", _app.Ayar("posta_alici"), alan: "posta_alici", yer: "ad@firma.com, ikinci@firma.com",
            ipucu: "Birden çok adresi virgülle ayırın.");
        var ozet = new OnayAlani("Günlük hatırlatma özeti gönder", "Her gün programın ilk açılışında bugünkü ve geciken hatırlatmalar alıcılara gönderilir.", anahtar: true)
        {
            Deger = _app.AyarBool("posta_gunluk_ozet", false),
        };
        // Only these five fields can show inline errors; the two toggles have no validation.
        var alanlar = new GirdiAlani[] { sunucu, port, kullanici, sifre, alici };

        // Kaydet returns whether it saved, so the test e-mail can save first and stop on invalid
        // input.
        bool Kaydet()
        {
            foreach (var a in alanlar) a.HataGoster(null);
            if (!port.Denetle()) return false;
            var hatalar = new Dictionary<string, string>();
            var adresler = alici.Deger.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Only the first invalid address is reported. The check below can't also fire, since
            // an invalid address means the list is not empty.
            if (adresler.FirstOrDefault(a => !EpostaGecerli(a)) is { } yanlis) hatalar["posta_alici"] = "Geçersiz adres: " + yanlis;
            if (ozet.Deger && string.IsNullOrWhiteSpace(sunucu.Deger)) hatalar["posta_sunucu"] = "Günlük özet için sunucuyu yazın.";
            if (ozet.Deger && adresler.Length == 0) hatalar["posta_alici"] = "Günlük özet için en az bir alıcı yazın.";
            if (hatalar.Count > 0) { HatalariGoster(alanlar, hatalar); return false; }
            Yaz("posta_sunucu", sunucu.Deger);
            // A cleared port deletes the setting rather than storing an empty text.
            _app.AyarYaz("posta_port", port.Deger is { } p ? ((long)p).ToString(System.Globalization.CultureInfo.InvariantCulture) : null);
            _app.AyarYaz("posta_ssl", ssl.Deger ? "1" : "0");
            Yaz("posta_kullanici", kullanici.Deger);
            // Without a login the stored password has no use and is dropped.
            if (string.IsNullOrWhiteSpace(kullanici.Deger)) _app.AyarYaz("posta_sifre", null);
            else if (sifre.Deger.Length > 0) _app.AyarYaz("posta_sifre", sifre.Deger);
            _app.AyarYaz("posta_alici", adresler.Length > 0 ? string.Join(", ", adresler) : null);
            _app.AyarYaz("posta_gunluk_ozet", ozet.Deger ? "1" : "0");
            // The typed password is cleared once stored, so a later empty save keeps it.
            sifre.Deger = "";
            return true;
        }

        Button? dene = null;
        async void DenemeGonder()
        {
            if (!Kaydet()) return;
            dene!.IsEnabled = false;
            try
            {
                // The SMTP send runs on the thread pool; the continuation returns to the UI thread
                // to show the result.
                await Task.Run(() => _app.Posta.DenemeGonder()).ConfigureAwait(true);
                Bildirim.Basari("Deneme e-postası gönderildi", _app.Ayar("posta_alici"));
            }
            catch (Exception ex) when (ex is Hata or InvalidOperationException or SmtpException)
            {
                Ileti.Uyari(ex.Message, "E-posta gönderilemedi");
            }
            finally { dene.IsEnabled = true; }
        }
        dene = Buton("Deneme e-postası gönder", "ikincil", "gelen", DenemeGonder);
        var kaydet = Buton("Kaydet", "ana", "kaydet", () => { if (Kaydet()) Bildirim.Basari("E-posta ayarları kaydedildi"); });

        return Sekme(Kart(Dikey(12,
                Kolonlar(16, (sunucu, 3), (port, 1)),
                ssl,
                Kolonlar(16, (kullanici, 1), (sifre, 1)),
                alici, ozet,
                Yatay(12, kaydet, dene)),
            "E-posta (SMTP)", null, "Hatırlatma özetlerinin gönderileceği hesap"));
    }

    // ---- Lisans ---------------------------------------------------------------

    private void LisansYaz()
    {
        // Without a licence service the host shows a notice card and no button.
        if (_b.Lisans is not { } lisans)
        {
            _lisansKabi.Content = Kart(Ipucu("Bu çalışmada lisans hizmeti yok; lisans bilgisi gösterilemiyor."), "Lisans");
            return;
        }
        var hizmet = new LisansArayuzHizmeti(lisans);
        var d = hizmet.Durum;
        // A licensed state shows green and a trial shows yellow; every other state shows red.
        string renk = d.Tur switch
        {
            LisansDurumTuru.Lisansli => "yesil",
            LisansDurumTuru.Deneme => "sari",
            _ => "kirmizi",
        };
        bool lisansli = d.Tur == LisansDurumTuru.Lisansli;
        var satirlar = new List<KeyValuePair<string, object?>>
        {
            new("Durum", Rozet(d.Ozet, renk)),
            new("Kalan gün", d.KalanGun is { } g ? g.ToString(Bicim.Kultur) : lisansli ? "Süresiz" : null),
            new("Lisans sahibi", d.Sahip),
            new("Lisans no", d.LisansNo),
            new("Bitiş", d.BitisTarihi is { } t ? Bicim.Tarih(t) : lisansli ? "Süresiz" : null),
            new("Bilgisayar kodu", hizmet.BilgisayarKodu),
        };
        var ac = SolaYasli(Buton(lisansli ? "Lisansı yönet…" : "Lisans anahtarı gir…", "ana", "kilit", () =>
        {
            var pencere = new LisansPenceresi(hizmet, _b.Marka);
            // The dialog gets an owner only if this page's window is visible.
            if (Window.GetWindow(this) is { IsVisible: true } w) pencere.Owner = w;
            pencere.ShowDialog();
            // After the dialog closes, the change callback runs and the card is rebuilt from the
            // licence's new state.
            _b.LisansDegisti?.Invoke();
            LisansYaz();
        }));
        _lisansKabi.Content = Kart(Dikey(14,
                TanimListesi(satirlar),
                _b.Marka.DestekSatiri is { } destek ? Ipucu("Lisans ve destek: " + destek) : null,
                ac),
            "Lisans", null, _b.Marka.Ad);
    }

    // ---- Güncelleme -----------------------------------------------------------

    private UIElement GuncellemeSekmesi()
    {
        var m = _b.Marka;
        var g = _b.Guncelleme;
        var bilgi = TanimListesi(new List<KeyValuePair<string, object?>>
        {
            new("Program", m.Ad),
            new("Sürüm", g?.MevcutSurum.ToString(3) ?? m.Surum),
            new("Geliştirici", m.Gelistirici),
            new("Destek", m.DestekSatiri),
            new("Web", Baglanti(m.DestekAdresi, () => Ileti.Baglanti(m.DestekAdresi))),
        });

        // Without an update service the status explains why the check button is disabled.
        var durum = Yazi(g == null ? "Güncelleme hizmeti bu çalışmada kurulamadı; aşağıdaki adresi denetleyin." : "", soluk: true, wrap: true);
        Button? denetle = null;
        async void Denetle()
        {
            if (g == null) return;
            denetle!.IsEnabled = false;
            durum.Text = "Denetleniyor…";
            try
            {
                var yeni = await g.DenetleAsync().ConfigureAwait(true);
                // A null result means no newer version was found.
                if (yeni == null) { durum.Text = "Program güncel (" + g.MevcutSurum.ToString(3) + ")."; Bildirim.Basari("Program güncel"); }
                else
                {
                    durum.Text = "Yeni sürüm var: " + yeni.Surum;
                    // A newer version goes to the shell's update display if one is provided,
                    // otherwise to a plain info message.
                    if (_b.GuncellemeGoster is { } goster) goster(yeni);
                    else Ileti.Bilgi("Yeni sürüm var: " + yeni.Surum);
                }
            }
            // Any failure of the network check (no connection, bad address, broken notice) is
            // shown, not thrown out of this handler.
            catch (Exception ex)
            {
                // Every exception is caught here, because an escaping exception from an async void
                // handler would not reach a caller.
                durum.Text = "Denetlenemedi: " + ex.Message;
            }
            finally { denetle.IsEnabled = true; }
        }
        denetle = Buton("Güncellemeleri denetle", "ana", "yenile", Denetle);
        // The check button stays disabled when no update service exists.
        denetle.IsEnabled = g != null;

        var adres = Metin("Güncelleme adresi", _app.Ayar("guncelleme_adresi"), alan: "guncelleme_adresi", yer: "Boş bırakılırsa varsayılan adres",
            ipucu: "Program yeniden başlatılınca kullanılır.");
        var adresKaydet = SolaYasli(Buton("Kaydet", "ikincil", "kaydet", () =>
        {
            adres.HataGoster(null);
            var a = adres.Deger.Trim();
            // A blank value means the default address. Otherwise only absolute http or https
            // addresses pass, so a relative or ftp address is rejected.
            if (a.Length > 0 && !(Uri.TryCreate(a, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)))
            {
                adres.HataGoster("Adres http:// ya da https:// ile başlamalı.");
                return;
            }
            // An unchanged address returns without saving or offering a restart.
            if (a == (_app.Ayar("guncelleme_adresi") ?? "")) return;
            Yaz("guncelleme_adresi", a);
            // The update service reads the address only at start.
            if (_b.YenidenBaslat is { } yb)
            {
                // A restart happens only if the user agrees; otherwise the new address waits for
                // the next start.
                if (Ileti.Sor("Yeni adres program yeniden başlatılınca kullanılır. Şimdi yeniden başlatılsın mı?", "Güncelleme adresi", "Yeniden başlat", "Sonra")) yb();
            }
            else Bildirim.Basari("Güncelleme adresi kaydedildi", "Program yeniden başlatılınca kullanılır.");
        }));

        return Sekme(
            Kart(Dikey(14, bilgi, Yatay(12, denetle), durum), "Program ve sürüm"),
            Kart(Dikey(12, adres, adresKaydet), "Güncelleme sunucusu"));
    }

    // ---- Hesabım --------------------------------------------------------------

    private UIElement HesapSekmesi()
    {
        var k = _app.Kimlik;
        // With no signed-in user, only an empty-state card is shown.
        if (k.Kullanici is not { } ben) return Sekme(Kart(Bos("Oturum açık değil.", "kullanici")));
        var bilgi = TanimListesi(new List<KeyValuePair<string, object?>>
        {
            new("Ad soyad", ben.Metin("ad")),
            new("Kullanıcı adı", ben.Metin("kullanici_adi")),
            new("Rol", Rozet(k.RolAdi(k.Rol), k.Yonetici ? "mavi" : "mor")),
            new("E-posta", ben.MetinVeyaNull("eposta")),
            new("Son giriş", ben.Var("son_giris") ? Tr.TarihSaatBicim(ben["son_giris"]) : null),
        });

        var eski = Sifre("Mevcut şifre", zorunlu: true, alan: "eski_sifre");
        var yeni = Sifre("Yeni şifre", zorunlu: true, ipucu: "En az 8 karakter; harf ve rakam içermeli.", alan: "yeni_sifre");
        var tekrar = Sifre("Yeni şifre (tekrar)", zorunlu: true, alan: "tekrar");
        var alanlar = new GirdiAlani[] { eski, yeni, tekrar };
        var degistir = SolaYasli(Buton("Şifreyi değiştir", "ana", "kilit", () =>
        {
            foreach (var a in alanlar) a.HataGoster(null);
            // The two new entries are compared here, before anything is sent to SifreDegistir.
            if (yeni.Deger != tekrar.Deger) { tekrar.HataGoster("Şifreler aynı değil."); return; }
            try
            {
                // Errors from SifreDegistir arrive as a DogrulamaHatasi and land on these inputs
                // when their keys match; other keys become warnings.
                k.SifreDegistir(eski.Deger, yeni.Deger);
                // All three password boxes are emptied after a successful change.
                foreach (var a in alanlar) ((SifreAlani)a).Deger = "";
                Bildirim.Basari("Şifreniz değiştirildi", "Bir sonraki girişte yeni şifrenizi kullanın.");
            }
            catch (DogrulamaHatasi h) { HatalariGoster(alanlar, h.Hatalar); }
            catch (Hata h) { Ileti.Uyari(h.Message); }
        }));

        return Sekme(
            Kart(bilgi, "Hesabım", null, "Bilgilerinizi yönetici değiştirebilir"),
            Kart(Dikey(12, eski, yeni, tekrar, degistir), "Şifre değiştir"));
    }
}
