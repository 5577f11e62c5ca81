/*
 * Reads the command-line flags, converts the sector into brand data, and prepares the WPF
 * application. It then either runs self-test or screenshot mode and exits, or resolves the data
 * directory and allows one running instance per data root. The first instance logs unhandled
 * errors and queues a nested state machine at idle priority, while a later instance only signals
 * the first one and returns 0. The state machine opens the data, checks the license, and runs
 * setup or demo setup. It then loops between the login window and the main shell until a close
 * path calls Shutdown, whose code app.Run returns.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ALMERO.Veri;
using ALMERO.Lisans;

namespace ALMERO.Arayuz;

/// <summary>Sektör paketinden geçen ince giriş noktası; sektöre özel tek şey marka bilgisidir.
///
/// <para>Komut satırı:</para>
/// <list type="bullet">
///   <item><c>--demo</c>: örnek verilerle açılır; veri argümanı verilmemişse yerel uygulama verisi altında
///         ayrı bir demo dizini kullanılır.</item>
///   <item><c>--tema=koyu|acik</c>: tema geçersiz kılma.</item>
///   <item><c>--ekran-goruntusu</c>: ekran görüntüsü kipini çalıştırıp çıkar.</item>
///   <item><c>--selftest</c>: özsınamayı çalıştırıp çıkar.</item>
///   <item><c>--veri &lt;dizin&gt;</c>: veri kökü.</item>
/// </list></summary>
public static class Baslat
{
    /// <summary>Programı çalıştırır; pencere kapanınca dönüş kodu: 0 normal, 1 açılış hatası,
    /// 3 tanım okunamadı.</summary>
    public static int Calistir(Sektor sektor, string[] args)
    {
        ArgumentNullException.ThrowIfNull(sektor);
        args ??= [];
        // "--tema=" is seven characters long, so [7..] takes the value after it; for example
        // "--TEMA= Koyu " becomes "koyu". Only the first matching argument counts, and null means
        // no override was given.
        var temaGecersizKilma = args.FirstOrDefault(a => a.StartsWith("--tema=", StringComparison.OrdinalIgnoreCase))?[7..].Trim().ToLowerInvariant();

        MarkaBilgisi marka;
        // Brand conversion runs before any Application exists, so a failure is shown in a plain
        // message box and the method returns 3 without creating a window.
        try { marka = MarkaDonusturucu.Uret(sektor); }
        catch (Exception ex)
        {
            MessageBox.Show("Program tanımı okunamadı:\n\n" + ex.Message, "Başlatma hatası", MessageBoxButton.OK, MessageBoxImage.Error);
            return 3;
        }

        // Explicit shutdown keeps the app alive while the license, setup and login dialogs open
        // and close before the shell appears; every exit has to call Shutdown.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // Any value other than "koyu", including no value, prepares the light theme; the saved
        // theme may replace it later unless an override was given.
        ArayuzBaslat.Hazirla(app, marka, temaGecersizKilma == "koyu" ? "koyu" : "acik");
        BelgeYaziTipleriniAyarla();

        // Self-test and screenshot modes are checked before the data directory and the
        // single-instance key, so they run even while another instance is open.
        if (args.Any(a => a.Equals("--selftest", StringComparison.OrdinalIgnoreCase))) return OzTestModu.Calistir(app, sektor, args);
        if (args.Any(a => a.Equals("--ekran-goruntusu", StringComparison.OrdinalIgnoreCase))) return EkranGoruntusuModu.Calistir(app, sektor, marka, args, temaGecersizKilma == "koyu");

        var demo = args.Any(a => a.Equals("--demo", StringComparison.OrdinalIgnoreCase));
        // With --demo and no data argument, sample data goes to a separate "-Demo" folder under
        // local application data; otherwise the paths are resolved from the arguments and the
        // ASCII name.
        var vy = demo && VeriYollari.VeriArgumani(args) is null
            ? new VeriYollari(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), sektor.Marka.AsciiAd + "-Demo"))
            : VeriYollari.Coz(sektor.Marka.AsciiAd, args);
        vy.Olustur();
        // The instance key includes a short id taken from the data root, so copies using different
        // data roots can run side by side, while a second launch on the same root is turned away.
        var tekOrnek = new TekOrnek(sektor.Marka.AsciiAd + "_" + ProgramOturumu.KisaKimlik(vy.Kok));
        try
        {
            // A later instance only notifies the first one and returns 0; the finally block still
            // disposes its handle.
            if (!tekOrnek.Ilk) { tekOrnek.DigerineHaberVer(); return 0; }

            Gunluk.Yaz(vy.GunlukDosyasi, "Program başlatıldı: " + sektor.Marka.Ad + " " + ProgramOturumu.SurumMetni(System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version) + " · " + Environment.MachineName + (demo ? " · örnek veri kipi" : string.Empty));
            // UI-thread exceptions are logged and marked handled so the program keeps running;
            // showing the message has its own try because that can fail too.
            app.DispatcherUnhandledException += (_, e) =>
            {
                Gunluk.Hata(vy.GunlukDosyasi, e.Exception, "Beklenmeyen hata");
                e.Handled = true;
                try { Ileti.Hata(e.Exception, "Beklenmeyen bir hata oluştu. Ayrıntılar günlük dosyasına yazıldı:\n" + vy.GunlukDosyasi); }
                catch (Exception) { }
            };
            // Exceptions from other threads can only be logged here; this event cannot stop the
            // process from terminating.
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                if (e.ExceptionObject is Exception ex) Gunluk.Hata(vy.GunlukDosyasi, ex, "Yakalanmamış hata");
            };
            // SetObserved keeps a faulted, never-awaited task from being escalated once it has
            // been logged.
            TaskScheduler.UnobservedTaskException += (_, e) => { Gunluk.Hata(vy.GunlukDosyasi, e.Exception, "Gözlenmeyen görev hatası"); e.SetObserved(); };
            var akis = new ProgramAkisi(app, sektor, marka, vy, demo, temaGecersizKilma is not null);
            // Signals from another instance are queued on the dispatcher so that OneGetir touches
            // windows on the UI thread.
            tekOrnek.Dinle(() => app.Dispatcher.BeginInvoke(akis.OneGetir));
            // Queued at ApplicationIdle so that the flow starts only after app.Run has begun the
            // message loop that its dialogs rely on.
            app.Dispatcher.BeginInvoke(akis.Baslat, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            return app.Run();
        }
        finally { tekOrnek?.Dispose(); }
    }

    internal static void BelgeYaziTipleriniAyarla()
    {
        ALMERO.Belge.BelgeYazici.LisansAyarla();
        try
        {
            // Clearing the list first means only the bundled folder next to the executable is
            // searched, and only if it exists; any settings error is ignored so startup continues.
            QuestPDF.Settings.FontDiscoveryPaths.Clear();
            var dizin = Path.Combine(AppContext.BaseDirectory, "LatoFont");
            if (Directory.Exists(dizin)) QuestPDF.Settings.FontDiscoveryPaths.Add(dizin);
        }
        catch (Exception) { }
    }

    internal static void DemoKur(Uygulama app, Sektor sektor)
    {
        // A sector-specific demo name wins; otherwise the name is "Örnek " plus the brand's
        // sector, or "İşletme" if that is blank, so sector "Kuaför" gives "Örnek Kuaför".
        var firma = (sektor as ArayuzSektoru)?.DemoFirmaAdi ?? ("Örnek " + (string.IsNullOrWhiteSpace(sektor.Marka.Sektor) ? "İşletme" : sektor.Marka.Sektor));
        // Demo is marked only when the app's behaviour supplies a demo function; the admin user
        // name is then stored as the last user name setting.
        app.Kur(new Veri.KurulumBilgisi { Firma = firma, YoneticiAd = "Demo Yönetici", KullaniciAdi = "yonetici", Sifre = "Demo1234", Demo = app.Davranis.DemoFn is not null });
        app.AyarYaz("son_kullanici_adi", "yonetici");
    }

    /// <summary>Başlatma zincirinin durum makinesi; her adım bir sonrakini ya başka bir pencere açarak
    /// ya da uygulamayı kapatarak bitirir.</summary>
    private sealed class ProgramAkisi
    {
        private readonly Application _wpf;
        private readonly Sektor _sektor;
        private readonly MarkaBilgisi _marka;
        private readonly VeriYollari _yollar;
        private readonly bool _demo;
        private readonly bool _temaVerildi;
        /// <summary>
        /// These three are filled in step by step by Baslat, so every close path must tolerate any
        /// of them still being null.
        /// </summary>
        private Uygulama? _app;
        private ProgramOturumu? _oturum;
        private LisansHizmeti? _lisans;
        /// <summary>
        /// Set by Kapat, so that a second call does nothing and the shell's Closed handler does not
        /// re-enter the close sequence.
        /// </summary>
        private bool _kapaniyor;

        public ProgramAkisi(Application wpf, Sektor sektor, MarkaBilgisi marka, VeriYollari yollar, bool demo, bool temaVerildi)
        { _wpf = wpf; _sektor = sektor; _marka = marka; _yollar = yollar; _demo = demo; _temaVerildi = temaVerildi; }

        /// <summary>Başka bir örnek başlarken de çağrılır, açık pencere önplana gelsin diye.</summary>
        public void OneGetir()
        {
            // Ana pencere görünür değilse ilk görünür pencere öne getirilir.
            var pencere = _wpf.MainWindow is { } ana && ana.IsVisible ? ana
                : _wpf.Windows.OfType<Window>().FirstOrDefault(x => x.IsVisible);
            // Nothing is done when no window is visible, for example between two dialogs.
            if (pencere is null) return;
            if (pencere.WindowState == WindowState.Minimized) pencere.WindowState = WindowState.Normal;
            pencere.Activate();
            // Switching Topmost on and then off lifts the window above other windows without
            // leaving it pinned there.
            pencere.Topmost = true;
            pencere.Topmost = false;
            pencere.Focus();
        }

        public void Baslat()
        {
            // No session exists yet, so a data failure is logged straight to the file and the app
            // shuts down with 1 without going through Kapat.
            try { _app = Uygulama.Ac(_sektor, _yollar, false); }
            catch (Exception ex) { Gunluk.Hata(_yollar.GunlukDosyasi, ex, "Veri açılamadı"); Ileti.Hata(ex, "Program verileri açılamadı (" + _yollar.Kok + ")."); _wpf.Shutdown(1); return; }
            var app = _app;
            // A theme given on the command line wins over the saved one.
            var tema = _temaVerildi ? null : app.Ayar("tema");
            if (tema is not null) TemaYoneticisi.Uygula(tema);
            GuncellemeHizmeti.EskiSurumuSil();
            _lisans = new LisansHizmeti(_sektor.Marka.UrunKodu, _yollar.Kok);
            // An unusable license opens a modal license window whose callback can take a
            // "lisans-bitti" backup first; startup continues only if the dialog returns true and
            // the license is usable afterwards, otherwise it closes with 0.
            if (!_lisans.Durum().Kullanilabilir)
            {
                var ekran = new LisansPenceresi(new LisansArayuzHizmeti(_lisans), _marka, true, () =>
                {
                    var sonuc = app.Yedekleme.YedekAl("lisans-bitti");
                    Ileti.Basari("Yedek alındı:\n" + sonuc.DosyaYolu, "İşlem tamamlandı");
                });
                if (ekran.ShowDialog() != true || !_lisans.Durum().Kullanilabilir) { Kapat(0); return; }
            }
            GuncellemeHizmeti? guncelleme = null;
            // A bad address or version leaves the update service null; the session still starts,
            // and AcilisIsleri then skips the update check.
            try { guncelleme = new GuncellemeHizmeti(_sektor.Marka.UrunKodu, System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0), app.Ayar("guncelleme_adresi")); }
            catch (Exception ex) when (ex is ArgumentException or FormatException) { app.GunlukYaz("Güncelleme hizmeti kurulamadı: " + ex.Message); }
            _oturum = new ProgramOturumu(_sektor, app, _marka, _lisans, guncelleme);
            // A close request from the session goes through Kapat, so the backup is taken and
            // everything is disposed.
            _oturum.KapatmaIstendi += (_, _) => Kapat(0);
            // On first run, demo mode installs sample data without asking and closes with 1 on
            // failure; otherwise cancelling the setup window closes with 0.
            if (!app.Kurulu)
            {
                if (_demo) { try { DemoKur(app, _sektor); } catch (Exception ex) { Gunluk.Hata(_yollar.GunlukDosyasi, ex, "Örnek veri kurulumu"); Ileti.Hata(ex, "Örnek veriler yüklenemedi."); Kapat(1); return; } }
                else if (new KurulumPenceresi(new KurulumArayuzHizmeti(app), _marka).ShowDialog() != true) { Kapat(0); return; }
            }
            GirisVeKabuk();
        }

        /// <summary>Çıkış yapıldığında programı kapatmak yerine giriş döngüsüne döner.</summary>
        private void GirisVeKabuk()
        {
            var app = _app!;
            if (!app.Kimlik.Girisli)
            {
                if (_demo)
                {
                    // In demo mode the active administrator with the lowest id is signed in
                    // automatically; a result of 0 or less means none exists, and the login window
                    // appears instead.
                    var yonetici = app.Db.DegerTam("SELECT id FROM sistem_kullanici WHERE rol = 'yonetici' AND aktif = 1 ORDER BY id LIMIT 1");
                    if (yonetici > 0) app.Kimlik.OturumAc(yonetici);
                }
                // The login window gets a license service only when one was created; cancelling
                // login closes with 0.
                if (!app.Kimlik.Girisli && new GirisPenceresi(new GirisArayuzHizmeti(app), _lisans is null ? null : new LisansArayuzHizmeti(_lisans), _marka).ShowDialog() != true) { Kapat(0); return; }
            }
            var oturum = _oturum!;
            var kabuk = oturum.KabukOlustur();
            // Each new shell becomes MainWindow, so OneGetir finds the current shell after a
            // logout cycle.
            _wpf.MainWindow = kabuk;
            // Her oturum tam ekran açılır.
            kabuk.WindowState = WindowState.Maximized;
            kabuk.Closed += (_, _) =>
            {
                // When Kapat closed the shell, nothing more happens here; a logout signs the user
                // out and queues GirisVeKabuk again, which shows a fresh login and builds a new
                // shell; any other close ends the program.
                if (_kapaniyor) return;
                if (kabuk.CikisYapiliyor) { app.Kimlik.Cikis(); _wpf.Dispatcher.BeginInvoke(GirisVeKabuk); return; }
                Kapat(0);
            };
            kabuk.Show();
            kabuk.Git("panel");
            // The backup timer starts only once the shell is shown, and Kapat stops it.
            oturum.Yedekleyici.Baslat();
            // Güncelleme denetimi ve hatırlatma bildirimi pencere geldikten sonra başlar.
            kabuk.Dispatcher.BeginInvoke(() => AcilisIsleri(kabuk), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Each part handles its own errors, so a failing reminder query does not block the mail
        /// summary or the update check.
        /// </summary>
        private async void AcilisIsleri(KabukPenceresi kabuk)
        {
            var app = _app!;
            try
            {
                if (app.AyarBool("hatirlatma_bildir", true))
                {
                    // Reminders with Gun at zero or below count as due, so one at 0 and one at -2
                    // produce a notice for 2.
                    var bugun = app.Hatirlatmalar().Count(h => h.Gun <= 0);
                    if (bugun > 0)
                        Bildirim.Uyari(string.Format(CultureInfo.GetCultureInfo("tr-TR"), "Bugün {0} önemli hatırlatma var", bugun),
                            "Zil simgesine tıklayarak görebilirsiniz.", kabuk);
                }
            }
            catch (Exception ex) when (ex is Hata or Microsoft.Data.Sqlite.SqliteException) { app.GunlukYaz("Hatırlatma bildirimi: " + ex.Message); }

            // The daily mail summary runs on a pool thread without being awaited and only logs its
            // failure.
            _ = Task.Run(() =>
            {
                try { app.Posta.GunlukOzetGerekirse(); }
                catch (Exception ex) { app.GunlukYaz("Günlük e-posta özeti gönderilemedi: " + ex.Message); }
            });

            if (_oturum?.Guncelleme is not { } guncelleme) return;
            try
            {
                var bildirim = await guncelleme.GunlukDenetleAsync();
                // After the awaited check, the notice is shown only if this shell is still
                // visible, since a logout may have closed it in the meantime.
                if (bildirim is not null && kabuk.IsVisible) _oturum.GuncellemeGoster(bildirim);
            }
            catch (Exception ex) { app.GunlukYaz("Güncelleme denetimi: " + ex.Message); }
        }

        private void Kapat(int kod)
        {
            // The order matters. Backups are stopped before the closing backup, which is skipped
            // on restart or before setup. Then the user is signed out and the shell is closed with
            // _kapaniyor already set, so its handler returns. Errors are logged and Shutdown still
            // runs.
            if (_kapaniyor) return;
            _kapaniyor = true;
            try
            {
                if (_oturum is not null)
                {
                    _oturum.Yedekleyici.Durdur();
                    if (!_oturum.YenidenBaslatiliyor && _app?.Kurulu == true) _oturum.Yedekleyici.KapanistaAl();
                }
                if (_app?.Kimlik.Girisli == true) _app.Kimlik.Cikis();
                _oturum?.Kabuk?.Close();
                _oturum?.Dispose();
                _app?.GunlukYaz("Program kapatıldı.");
                _app?.Dispose();
            }
            catch (Exception ex) { Gunluk.Hata(_yollar.GunlukDosyasi, ex, "Kapanış"); }
            _wpf.Shutdown(kod);
        }
    }
}
