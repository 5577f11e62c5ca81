/*
 * Runs a self-test in a throwaway data root. OzTest.Calistir opens the application there, installs
 * it and logs in as administrator. It then runs the data checks, the optional screen tests and the
 * per-role checks. Each check goes through OzTestBaglami.Adim, which times it and records a pass
 * or failure in a shared list without stopping the run. OzTestSonucu counts those entries and
 * builds the report text and the exit code. The temporary folder is removed at the end, whether or
 * not steps failed.
 */
using System.Diagnostics;
using System.Text;

namespace ALMERO.Veri;

/// <summary>Öz-test adımlarının bağlamı: çalışan uygulama, adımlar ve kayıtlar.</summary>
public class OzTestBaglami
{
    /// <summary>
    /// Each entry is (type, title, message, milliseconds), and the type is usually "tamam", "hata"
    /// or "uyari". Entries are added under a lock on this list.
    /// </summary>
    private readonly List<(string Tur, string Baslik, string Mesaj, long Ms)> _kayitlar = [];

    /// <summary>Testlerin üzerinde koştuğu uygulama (geçici veri kökü, örnek veri, yönetici girişi).</summary>
    public Uygulama App { get; protected set; } = null!;

    /// <summary>Bir adımı çalıştırır; fırlatılan her hata o adımın başarısızlığı olarak kaydedilir
    /// ve sıradaki adıma geçilir.</summary>
    public void Adim(string ad, Action islem)
    {
        var sure = Stopwatch.StartNew();
        try
        {
            islem();
            Kaydet("tamam", ad, "", sure.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            // If a TargetInvocationException wraps an inner exception, the inner message is
            // recorded. The step then reports the real cause rather than the wrapper's text.
            Kaydet("hata", ad, ex.InnerException is { } ic && ex is System.Reflection.TargetInvocationException ? ic.Message : ex.Message, sure.ElapsedMilliseconds);
        }
    }

    /// <summary>Adım dışı bir not: <c>uyari</c> başarısızlık sayılmaz, <c>hata</c> sayılır.</summary>
    public void Kaydet(string tur, string baslik, string mesaj) => Kaydet(tur, baslik, mesaj, 0);

    private void Kaydet(string tur, string baslik, string mesaj, long ms)
    {
        lock (_kayitlar) _kayitlar.Add((tur, baslik, mesaj, ms));
    }

    /// <summary>
    /// Copies the entries into a new list, so steps recorded after this call do not change the
    /// returned result.
    /// </summary>
    protected OzTestSonucu Sonuc(bool ayrinti) => new([.. _kayitlar], ayrinti);
}

/// <summary>Öz-test sonucu: rapor metni ve çıkış kodu (0 geçti, 2 en az bir adım düştü).</summary>
public sealed class OzTestSonucu
{
    private readonly IReadOnlyList<(string Tur, string Baslik, string Mesaj, long Ms)> _kayitlar;
    private readonly bool _ayrinti;

    internal OzTestSonucu(IReadOnlyList<(string Tur, string Baslik, string Mesaj, long Ms)> kayitlar, bool ayrinti)
    {
        _kayitlar = kayitlar;
        _ayrinti = ayrinti;
    }

    /// <summary>
    /// Only "tamam" and "hata" entries are counted, so warnings and other types fall in neither
    /// number.
    /// </summary>
    public int Gecen => _kayitlar.Count(k => k.Tur == "tamam");
    public int Dusen => _kayitlar.Count(k => k.Tur == "hata");

    /// <summary>1 "başlatılamadı" için ayrıldığından düşen adım 2 verir.</summary>
    public int CikisKodu => Dusen > 0 ? 2 : 0;

    /// <summary>Rapor. Ayrıntılı çalışmada (<see cref="OzTest.Ayrinti"/>, <c>--ayrinti</c>) geçen adımlar da
    /// yazılır; <paramref name="sureli"/> onların sürelerini ekler.</summary>
    public string Metin(bool sureli)
    {
        var sb = new StringBuilder();
        foreach (var (tur, baslik, mesaj, ms) in _kayitlar)
        {
            // Passed steps appear only when the result was built with ayrinti. Failures, warnings
            // and other types are always listed.
            if (tur == "tamam" && !_ayrinti) continue;
            var etiket = tur switch { "tamam" => "[ OK ]", "hata" => "[HATA]", "uyari" => "[UYARI]", _ => "[" + tur.ToUpperInvariant() + "]" };
            sb.Append(etiket).Append(' ').Append(baslik);
            if (mesaj.Length > 0) sb.Append(" — ").Append(mesaj);
            // The duration is added only to passed lines, and only when sureli is true, for
            // example "[ OK ] Giriş (12 ms)".
            if (tur == "tamam" && sureli) sb.Append(" (").Append(ms).Append(" ms)");
            sb.AppendLine();
        }
        sb.AppendLine(new string('-', 60));
        sb.AppendLine($"Sonuç: {Gecen} adım geçti, {Dusen} adım düştü.");
        return sb.ToString();
    }
}

/// <summary>Öz-test: geçici bir veri kökünde örnek veriyle programı kurar, çekirdek denetimlerini,
/// sonra verilen ekran testlerini (yönetici ve her rol için) çalıştırır.</summary>
public sealed class OzTest(Sektor sektor) : OzTestBaglami
{
    public bool Ayrinti { get; init; }
    public Action<OzTestBaglami>? EkranTestleri { get; init; }
    public Action<OzTestBaglami, string>? RolEkranTestleri { get; init; }

    public OzTestSonucu Calistir()
    {
        var kok = Path.Combine(Path.GetTempPath(), "almero-oztest-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            App = Uygulama.Ac(sektor, new VeriYollari(kok).Olustur(), false);
            try
            {
                // Demo sample data is requested only when the sector's behaviour provides a demo
                // function.
                Adim("Kurulum ve örnek veri", () => App.Kur(new KurulumBilgisi
                {
                    Firma = "Öz-test", YoneticiAd = "Öz Test", KullaniciAdi = "yonetici", Sifre = "OzTest1234",
                    Demo = App.Davranis.DemoFn is not null,
                }));
                Adim("Giriş", () =>
                {
                    // The first attempt uses an upper-case name with a wrong password and must
                    // return an error. The second must return null, meaning success.
                    if (App.Kimlik.Giris("YONETICI", "yanlis-sifre1") is null) throw new InvalidOperationException("Yanlış şifre kabul edildi.");
                    if (App.Kimlik.Giris("yonetici", "OzTest1234") is { } hata) throw new InvalidOperationException(hata);
                });
                VeriDenetimleri();
                // Screen tests run only if the administrator is logged in; the data checks before
                // them run regardless.
                if (App.Kimlik.Girisli) EkranTestleri?.Invoke(this);
                RolDenetimleri();
            }
            finally
            {
                // Logout errors are swallowed so that Dispose still runs.
                try { App.Kimlik.Cikis(); } catch (Exception) { }
                App.Dispose();
            }
        }
        finally
        {
            try { Directory.Delete(kok, true); } catch (Exception) { /* a locked temp folder is left for the OS */ }
        }
        return Sonuc(Ayrinti);
    }

    private void VeriDenetimleri()
    {
        foreach (var (v, t) in App.Tanim.Varliklar)
        {
            // Entities with KalemUst set are skipped entirely.
            if (t.KalemUst is not null) continue;
            Adim("Veri: liste " + v, () => App.Listele(v, new ListeIstegi { Sayfa = 1, Adet = 20 }));
            var ilk = App.Listele(v, null, null, limit: 1).FirstOrDefault();
            // The form, detail and printout checks need a record, so an entity with no rows gets
            // only the list check.
            if (ilk is null) continue;
            if (!t.SaltOkunur) Adim("Veri: form " + v, () => App.Motor.FormHazirla(v, ilk.Id, null));
            Adim("Veri: detay " + v, () => App.Motor.Detay(v, ilk.Id));
            Adim("Veri: döküm " + v, () => App.Motor.Dokum(v, ilk.Id));
        }
        Adim("Veri: hatırlatmalar", () => App.Hatirlatmalar(365));
        Adim("Veri: ajanda", () => App.Takvim.Ay(DateTime.Today.Year, DateTime.Today.Month));
        Adim("Veri: pano", () => App.Pano.Hesapla());
        // Only non-special reports run here, because Calistir rejects special ones.
        foreach (var r in App.Raporlar.Erisilebilir().Where(r => !r.Ozel))
            Adim("Veri: rapor " + r.Anahtar, () => App.Raporlar.Calistir(r.Anahtar));
        Adim("Veri: arama", () => App.Arama.Ara("a", 8));
        Adim("Veri: menü", () => { if (!App.MenuGruplari().Any()) throw new InvalidOperationException("Menü boş."); });
        Adim("Veri: yedek", () => App.Yedekleme.YedekAl("oztest"));
    }

    private void RolDenetimleri()
    {
        // Users are made while the administrator is still logged in, then each role logs in turn.
        var kullanicilar = new List<(string Rol, string Ad)>();
        // The first key in Roller is skipped, and a test user is created for each remaining role.
        foreach (var rol in App.Tanim.Roller.Keys.Skip(1))
        {
            var ad = "oztest_" + rol;
            Adim("Rol " + rol + ": kullanıcı", () =>
            {
                App.Kimlik.KullaniciKaydet(new KullaniciBilgisi
                {
                    Ad = "Öz Test " + rol, KullaniciAdi = ad, Eposta = "", Telefon = "", Rol = rol, Aktif = true, Sifre = "OzTest1234",
                }, null);
                // A role enters the login list only if saving its user succeeded, so a failed
                // creation produces no login steps for that role.
                kullanicilar.Add((rol, ad));
            });
        }
        foreach (var (rol, ad) in kullanicilar)
        {
            // Each role's turn begins by logging out the previous user. If the login fails, that
            // role's menu check and screen tests are skipped.
            App.Kimlik.Cikis();
            Adim("Rol " + rol + ": giriş", () => { if (App.Kimlik.Giris(ad, "OzTest1234") is { } hata) throw new InvalidOperationException(hata); });
            if (!App.Kimlik.Girisli) continue;
            Adim("Rol " + rol + ": menü", () =>
            {
                // Every entity item in this role's menu must pass the read permission check;
                // otherwise the step fails and names the entity key.
                foreach (var oge in App.MenuGruplari().SelectMany(g => g.Ogeler).Where(o => o.Tur == "varlik"))
                    if (!App.Kimlik.Izin(oge.Anahtar, "oku")) throw new InvalidOperationException(oge.Anahtar + " menüde ama okunamıyor.");
            });
            RolEkranTestleri?.Invoke(this, rol);
        }
    }
}
