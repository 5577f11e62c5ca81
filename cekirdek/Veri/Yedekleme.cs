using System.IO.Compression;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ALMERO.Veri;

/// <summary>Alınan bir yedeğin sonucu.</summary>
public sealed class YedekSonucu
{
    public YedekSonucu(string dosyaYolu, string? ikinciKonumYolu)
    {
        DosyaYolu = dosyaYolu;
        IkinciKonumYolu = ikinciKonumYolu;
    }

    /// <summary>Yedek dosyasının tam yolu.</summary>
    public string DosyaYolu { get; }

    /// <summary>İkinci konumdaki kopyanın yolu; ikinci konum yoksa ya da kopyalanamadıysa <c>null</c>.</summary>
    public string? IkinciKonumYolu { get; }
}

/// <summary>Veritabanı ve medya klasörünün tek dosyalık (zip) yedeği ve geri yüklenmesi. Giriş ve
/// kurulum öncesinde de çalışır.</summary>
public sealed class Yedekleme
{
    /// <summary>Klasörde tutulan en çok yedek sayısı; eskileri silinir.</summary>
    public const int TutulanYedek = 30;

    private const string VeriGirdisi = "veri.db";
    private const string MedyaGirdisi = "medya/";
    private const string BulutAltKlasoru = "Yedekler";

    private readonly Uygulama _app;
    private readonly object _kilit = new();

    public Yedekleme(Uygulama app) => _app = app;

    private string Klasor => _app.Yollar.YedekKlasoru;

    /// <summary>
    /// Yedekler and Buda find backups by this prefix. Files written under a different brand name
    /// are neither listed nor pruned.
    /// </summary>
    private string OnEk => Tr.KisaAdYap(_app.Marka.AsciiAd, "-") is { Length: > 0 } a ? a + "-yedek-" : "yedek-";

    /// <summary>Hemen bir yedek alır; hata olursa fırlatır.</summary>
    public YedekSonucu YedekAl(string etiket)
    {
        // This lock serializes backup and restore. GeriYukle calls this method while already
        // holding it, which works because Monitor locks are reentrant.
        lock (_kilit)
        {
            Directory.CreateDirectory(Klasor);
            var ad = YeniAd(etiket);
            var hedef = Path.Combine(Klasor, ad);
            // Work files do not end in .zip, so a half-written backup is never listed.
            var gecici = hedef + ".tmp";
            var dbGecici = hedef + ".db.tmp";
            try
            {
                using (var kaynak = _app.Db.Baglan())
                using (var kopya = new SqliteConnection(Baglanti(dbGecici)))
                {
                    kopya.Open();
                    // Online copy of the live database, taken through SQLite rather than by
                    // copying the file.
                    kaynak.BackupDatabase(kopya);
                    // The copy must be one self-contained file, without a -wal beside it.
                    using var k = kopya.CreateCommand();
                    k.CommandText = "PRAGMA journal_mode = DELETE;";
                    k.ExecuteNonQuery();
                }
                using (var zip = ZipFile.Open(gecici, ZipArchiveMode.Create))
                {
                    zip.CreateEntryFromFile(dbGecici, VeriGirdisi);
                    var medya = _app.Yollar.MedyaKlasoru;
                    if (Directory.Exists(medya))
                        foreach (var f in Directory.EnumerateFiles(medya, "*", SearchOption.AllDirectories))
                            zip.CreateEntryFromFile(f, MedyaGirdisi + Path.GetRelativePath(medya, f).Replace('\\', '/'));
                }
                // The move happens only after the zip is disposed and complete. YeniAd picked a
                // name that is not yet taken in this folder.
                File.Move(gecici, hedef);
            }
            finally
            {
                // This runs on success and failure alike. After a successful move the .tmp zip no
                // longer exists, so only the .db.tmp remains to delete.
                DosyaSil(gecici);
                DosyaSil(dbGecici);
            }
            // Pruning runs after the new file exists, so it counts among the TutulanYedek kept.
            Buda(Klasor);

            string? ikinci = null;
            // A settings read that fails with a database error, as before setup, means no second
            // location.
            var konum = AyarOku("yedek_ikinci_konum");
            if (!string.IsNullOrWhiteSpace(konum))
            {
                // A failure at the second location is only logged; the main backup is already
                // complete and is still returned.
                try
                {
                    Directory.CreateDirectory(konum);
                    var kopyaYolu = Path.Combine(konum, ad);
                    File.Copy(hedef, kopyaYolu, true);
                    ikinci = kopyaYolu;
                    // Pruning here touches only files with this program's prefix, keeping
                    // TutulanYedek of them.
                    Buda(konum);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
                {
                    _app.GunlukYaz("Yedek ikinci konuma kopyalanamadı (" + konum + "): " + ex.Message);
                }
            }
            IslemYaz("yedek", ad + (ikinci != null ? " · ikinci konuma da kopyalandı" : ""));
            return new YedekSonucu(hedef, ikinci);
        }
    }

    /// <summary>Son başarılı yedeğin zamanı (UTC); yedek yoksa <c>null</c>. Hata fırlatmaz.</summary>
    public DateTime? SonYedekZamani()
    {
        try
        {
            var en = Yedekler().FirstOrDefault();
            return en == null ? null : DateTime.SpecifyKind(File.GetLastWriteTimeUtc(en), DateTimeKind.Utc);
        }
        catch (Exception)
        {
            // Any failure reads as "no backup", which makes the automatic check take one.
            return null;
        }
    }

    /// <summary>Yedek klasöründeki yedek dosyaları, en yenisi önce.</summary>
    public IReadOnlyList<string> Yedekler() => Directory.Exists(Klasor)
        ? Directory.EnumerateFiles(Klasor, OnEk + "*.zip").OrderByDescending(File.GetLastWriteTimeUtc).ToList()
        : [];

    /// <summary>Bir yedek dosyasını geri yükler: veritabanının ve medya klasörünün yerine koyar. Önce
    /// bugünkü durumun yedeği alınır. Sonrasında program yeniden başlatılmalıdır.</summary>
    public void GeriYukle(string dosya)
    {
        lock (_kilit)
        {
            Directory.CreateDirectory(Klasor);
            // Fixed temp names are reused by every restore; the lock keeps two restores in this
            // instance apart.
            var dbGecici = Path.Combine(Klasor, "geri-yukle.db.tmp");
            var medyaGecici = Path.Combine(Klasor, "geri-yukle.medya.tmp");
            try
            {
                using (var zip = ZipFile.OpenRead(dosya))
                {
                    // A zip without veri.db is rejected before anything on disk changes.
                    var veri = zip.GetEntry(VeriGirdisi) ?? throw new Hata("Seçilen dosya bir yedek dosyası değil.");
                    veri.ExtractToFile(dbGecici, true);
                    if (Directory.Exists(medyaGecici)) Directory.Delete(medyaGecici, true);
                    Directory.CreateDirectory(medyaGecici);
                    // The trailing separator stops a sibling such as "geri-yukle.medya.tmpX" from
                    // passing the prefix check.
                    var kok = Path.GetFullPath(medyaGecici) + Path.DirectorySeparatorChar;
                    // Entries with an empty Name are folder entries; they are skipped.
                    foreach (var g in zip.Entries.Where(g => g.FullName.StartsWith(MedyaGirdisi, StringComparison.Ordinal) && g.Name.Length > 0))
                    {
                        var yol = Path.GetFullPath(Path.Combine(medyaGecici, g.FullName[MedyaGirdisi.Length..]));
                        // An entry must not write outside the target folder.
                        if (!yol.StartsWith(kok, StringComparison.Ordinal)) throw new Hata("Yedek dosyası geçersiz bir yol içeriyor.");
                        Directory.CreateDirectory(Path.GetDirectoryName(yol)!);
                        g.ExtractToFile(yol, true);
                    }
                }
                try
                {
                    using var k = new SqliteConnection(Baglanti(dbGecici, salt: true));
                    k.Open();
                    using var c = k.CreateCommand();
                    // Checked on a read-only connection; any result other than "ok" rejects the
                    // backup while live data is still untouched.
                    c.CommandText = "PRAGMA quick_check;";
                    if (Cevir.Metin(c.ExecuteScalar()) != "ok") throw new Hata("Yedekteki veritabanı bozuk.");
                }
                catch (SqliteException ex) { throw new Hata("Yedekteki veritabanı okunamadı: " + ex.Message); }

                // Today's data is kept aside first, so a wrong choice can be undone.
                try { YedekAl("geri-yukleme-oncesi"); }
                catch (Exception ex) { _app.GunlukYaz("Geri yükleme öncesi yedek alınamadı: " + ex.Message); }

                // Pooled connections hold the file and a stale schema; they go before the copy.
                _app.Db.Birak();
                SqliteConnection.ClearAllPools();
                using (var kaynak = new SqliteConnection(Baglanti(dbGecici, salt: true)))
                using (var hedef = new SqliteConnection(Baglanti(_app.Db.Dosya)))
                {
                    kaynak.Open();
                    hedef.Open();
                    // Waits up to 5000 ms for locks held elsewhere instead of failing at once.
                    using (var b = hedef.CreateCommand()) { b.CommandText = "PRAGMA busy_timeout = 5000;"; b.ExecuteNonQuery(); }
                    kaynak.BackupDatabase(hedef);
                }
                // Cleared again so later connections open the restored file fresh.
                SqliteConnection.ClearAllPools();

                var medya = _app.Yollar.MedyaKlasoru;
                if (Directory.Exists(medya)) Directory.Delete(medya, true);
                // The temp folder lies under the same data root, so this is a rename within one
                // volume. The database is replaced before the media.
                Directory.Move(medyaGecici, medya);
            }
            catch (InvalidDataException ex) { throw new Hata("Seçilen dosya okunamadı: " + ex.Message); }
            catch (SqliteException ex) { throw new Hata("Yedek geri yüklenemedi: " + ex.Message); }
            finally
            {
                DosyaSil(dbGecici);
                // Cleanup errors are swallowed so they do not replace the exception already in
                // flight.
                try { if (Directory.Exists(medyaGecici)) Directory.Delete(medyaGecici, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            // Reached only when the restore did not throw.
            IslemYaz("geri_yukle", Path.GetFileName(dosya));
        }
    }

    /// <summary>Bu bilgisayarda bulunan bulut eşitleme klasörleri, tercih sırasıyla; her birinde
    /// yedeklerin kopyalanacağı alt klasör verilir. Hata fırlatmaz.</summary>
    public static IEnumerable<(string Platform, string? Klasor)> BulutKlasorleri()
    {
        // The order of Ekle calls is the preference order. A path already present, compared
        // case-insensitively, keeps its first platform; for example, OneDrive and OneDriveConsumer
        // often point to the same folder.
        var liste = new List<(string Platform, string? Klasor)>();
        try
        {
            void Ekle(string platform, string? kok)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(kok) || !Directory.Exists(kok)) return;
                    var klasor = Path.Combine(Path.GetFullPath(kok), BulutAltKlasoru);
                    if (!liste.Any(l => string.Equals(l.Klasor, klasor, StringComparison.OrdinalIgnoreCase)))
                        liste.Add((platform, klasor));
                }
                catch (Exception) { /* an unreadable candidate is skipped */ }
            }
            var ev = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            Ekle("OneDrive", Environment.GetEnvironmentVariable("OneDrive"));
            Ekle("OneDrive", Environment.GetEnvironmentVariable("OneDriveConsumer"));
            Ekle("OneDrive", Environment.GetEnvironmentVariable("OneDriveCommercial"));
            Ekle("Google Drive", @"G:\My Drive");
            Ekle("Google Drive", @"G:\Drive'ım");
            if (ev.Length > 0) Ekle("Google Drive", Path.Combine(ev, "Google Drive"));
            // Dropbox info.json is looked for under both local and roaming application data.
            foreach (var ozel in new[] { Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData })
                Ekle("Dropbox", DropboxKlasoru(Path.Combine(Environment.GetFolderPath(ozel), "Dropbox", "info.json")));
            if (ev.Length > 0)
            {
                Ekle("Dropbox", Path.Combine(ev, "Dropbox"));
                Ekle("iCloud Drive", Path.Combine(ev, "iCloudDrive"));
            }
        }
        catch (Exception) { /* detection never stops setup */ }
        return liste;
    }

    private static string? DropboxKlasoru(string bilgiDosyasi)
    {
        try
        {
            if (!File.Exists(bilgiDosyasi)) return null;
            using var belge = JsonDocument.Parse(File.ReadAllText(bilgiDosyasi));
            // The personal account wins over the business one when both are present.
            foreach (var tur in new[] { "personal", "business" })
                if (belge.RootElement.TryGetProperty(tur, out var h) && h.TryGetProperty("path", out var p) && p.GetString() is { Length: > 0 } yol)
                    return yol;
        }
        catch (Exception) { /* a malformed info.json means no Dropbox */ }
        return null;
    }

    private string YeniAd(string etiket)
    {
        var ek = Tr.KisaAdYap(etiket ?? "", "-");
        // The name uses local time, but the listing is ordered by file write time. For example,
        // the label "kapanis" gives OnEk + "yyyy-MM-dd_HH-mm-ss-kapanis.zip".
        var temel = OnEk + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture)
                    + (ek.Length > 0 ? "-" + ek : "");
        var ad = temel + ".zip";
        // A second backup within the same second gets "-2", then "-3". Only the main folder is
        // checked; the copy at the second location overwrites.
        for (var i = 2; File.Exists(Path.Combine(Klasor, ad)); i++) ad = temel + "-" + i + ".zip";
        return ad;
    }

    private void Buda(string klasor)
    {
        try
        {
            // With 31 matching files, Skip(30) leaves only the oldest one to delete.
            foreach (var eski in Directory.EnumerateFiles(klasor, OnEk + "*.zip")
                         .OrderByDescending(File.GetLastWriteTimeUtc).Skip(TutulanYedek))
                File.Delete(eski);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _app.GunlukYaz("Eski yedekler silinemedi: " + ex.Message);
        }
    }

    private string? AyarOku(string anahtar)
    {
        try { return _app.Ayar(anahtar); }
        catch (SqliteException) { return null; }
    }

    private void IslemYaz(string islem, string ozet)
    {
        // The log row never decides whether a backup or restore succeeded.
        try { _app.KayitEkle(islem, null, null, ozet); }
        catch (Exception ex) { _app.GunlukYaz("İşlem kaydı yazılamadı (" + islem + "): " + ex.Message); }
    }

    /// <summary>
    /// Pooling is off so these side connections release their files at once, letting the temp files
    /// be deleted and the restored file be opened.
    /// </summary>
    private static string Baglanti(string dosya, bool salt = false) => new SqliteConnectionStringBuilder
    {
        DataSource = dosya, Pooling = false, Mode = salt ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
    }.ToString();

    private static void DosyaSil(string yol)
    {
        try { if (File.Exists(yol)) File.Delete(yol); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>Günlük otomatik yedek, kapanış yedeği ve elle/güncelleme öncesi yedek; aynı anda tek yedek
/// çalışır. Kurucu ve <see cref="Baslat"/> hata fırlatmaz.</summary>
public sealed class OtomatikYedekleyici : IDisposable
{
    /// <summary>
    /// The first check runs 2 minutes after start, then hourly; a backup is taken when the newest
    /// is a day old or more.
    /// </summary>
    private static readonly TimeSpan IlkDenetim = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan Aralik = TimeSpan.FromHours(1);
    private static readonly TimeSpan Siklik = TimeSpan.FromDays(1);

    private readonly Uygulama _app;
    private readonly object _kilit = new();
    private readonly ManualResetEventSlim _bos = new(true);
    private Timer? _zamanlayici;
    private int _calisiyor;
    private bool _kapandi;

    public OtomatikYedekleyici(Uygulama app) => _app = app;

    /// <summary>Bir yedek alınırken doğru.</summary>
    public bool Calisiyor => Volatile.Read(ref _calisiyor) == 1;

    /// <summary>Son denemenin hata iletisi; her yeni denemede ve başarıda temizlenir.</summary>
    public string? SonHata { get; private set; }

    /// <summary>Her yedeğin başında ve sonunda; bir iş parçacığından gelebilir.</summary>
    public event EventHandler? DurumDegisti;

    /// <summary>Günlük otomatik yedeği başlatır: son yedek bir günden eskiyse yedek alır, sonra saatte bir
    /// yeniden bakar.</summary>
    public void Baslat()
    {
        try
        {
            lock (_kilit)
            {
                // A second Baslat does nothing, and once disposed the timer is never created
                // again.
                if (_kapandi || _zamanlayici != null) return;
                _zamanlayici = new Timer(_ => Denetle(), null, IlkDenetim, Aralik);
            }
        }
        catch (Exception ex) { _app.GunlukYaz("Otomatik yedekleme başlatılamadı: " + ex.Message); }
    }

    /// <summary>Zamanlayıcıyı durdurur; çalışan yedek sürer.</summary>
    public void Durdur()
    {
        lock (_kilit)
        {
            _zamanlayici?.Dispose();
            _zamanlayici = null;
        }
    }

    /// <summary>Kapanış yedeğini eşzamanlı alır. Bir yedek sürüyorsa onun bitmesini bekler ve yenisini
    /// almaz. Hata fırlatabilir.</summary>
    public void KapanistaAl()
    {
        if (!Baslasin())
        {
            // Waits at most 5 minutes; on timeout it returns with no closing backup.
            _bos.Wait(TimeSpan.FromMinutes(5));
            return;
        }
        try { Al("kapanis", firlat: true); }
        finally { Bitir(); }
    }

    /// <summary>Yedeği arka planda alır. Başka bir yedek sürüyorsa (<see cref="SonHata"/> <c>null</c>) ya da
    /// yedek alınamadıysa (<see cref="SonHata"/> dolu) <c>null</c> döner.</summary>
    public Task<YedekSonucu?> SimdiAlAsync(string etiket)
    {
        if (!Baslasin()) return Task.FromResult<YedekSonucu?>(null);
        return Task.Run(() =>
        {
            try { return Al(etiket, firlat: false); }
            finally { Bitir(); }
        });
    }

    public void Dispose()
    {
        // Set under the lock so a concurrent Baslat cannot create a timer after disposal.
        lock (_kilit) _kapandi = true;
        Durdur();
    }

    private void Denetle()
    {
        // A timer callback must never throw: that would end the process.
        try
        {
            if (!_app.Kurulu) return;
            var son = _app.Yedekleme.SonYedekZamani();
            // A null time means no backup exists, so one is taken now.
            if (son != null && DateTime.UtcNow - son.Value < Siklik) return;
            if (!Baslasin()) return;
            try { Al("otomatik", firlat: false); }
            finally { Bitir(); }
        }
        catch (Exception ex) { _app.GunlukYaz("Otomatik yedek denetimi: " + ex.Message); }
    }

    private bool Baslasin()
    {
        // Only the caller that moves the flag from 0 to 1 runs; every other caller gets false.
        if (Interlocked.CompareExchange(ref _calisiyor, 1, 0) != 0) return false;
        // Reset before the flag is seen as busy by waiters in KapanistaAl, so they block until
        // Bitir.
        _bos.Reset();
        SonHata = null;
        Duyur();
        return true;
    }

    private void Bitir()
    {
        Volatile.Write(ref _calisiyor, 0);
        _bos.Set();
        Duyur();
    }

    private YedekSonucu? Al(string etiket, bool firlat)
    {
        try
        {
            return _app.Yedekleme.YedekAl(etiket);
        }
        catch (Exception ex)
        {
            // Recorded in both modes so the status shows the failure.
            SonHata = ex.Message;
            // The closing caller logs what it catches itself.
            if (firlat) throw;
            _app.GunlukYaz("Yedek alınamadı (" + etiket + "): " + ex);
            return null;
        }
    }

    private void Duyur()
    {
        // A faulty handler is logged so it cannot break the backup or the timer thread.
        try { DurumDegisti?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex) { _app.GunlukYaz("Yedek durum bildirimi: " + ex.Message); }
    }
}
