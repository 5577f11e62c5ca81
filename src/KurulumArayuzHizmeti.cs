/*
 * Connects the setup wizard to the app. It reports whether sample data can be offered and whether
 * data already exists, and rebuilds earlier company details from settings. On completion it runs
 * the database setup first and then writes extra settings. The first cloud folder found at
 * construction is offered as a backup location.
 */
using ALMERO.Veri;

namespace ALMERO.Arayuz;

/// <summary>
/// IKurulumHizmeti — kurulum sihirbazı ile ALMERO.Veri.Uygulama köprüsü;
/// veritabanı kurulumu ve ilk ayarlar bu sınıfa bırakıldı.
/// </summary>
public sealed class KurulumArayuzHizmeti : IKurulumHizmeti
{
    private readonly Uygulama _app;

    public KurulumArayuzHizmeti(Uygulama app)
    {
        _app = app;
        var bulunan = Yedekleme.BulutKlasorleri().FirstOrDefault();
        // An entry whose folder is null leaves BulutKlasoru null; otherwise its platform and
        // folder are kept.
        BulutKlasoru = bulunan.Klasor == null ? null : new BulutKlasoru(bulunan.Platform, bulunan.Klasor);
    }

    /// <summary>Uygulamanın örnek veri üreticisi varsa true.</summary>
    public bool DemoVar => _app.Davranis.DemoFn != null;

    /// <summary>
    /// True when any entity table has at least one row, or whenever no demo generator exists; a
    /// table whose count query throws a SQLite error counts as empty.
    /// </summary>
    public bool VeriVar => _app.Tanim.Varliklar.Keys.Any(v =>
    {
        try { return _app.Db.DegerTam($"SELECT COUNT(*) FROM {_app.Db.Q(v)}") > 0; }
        catch (Microsoft.Data.Sqlite.SqliteException) { return false; }
    }) || !DemoVar;

    public KurulumBilgisi? MevcutBilgiler
    {
        get
        {
            var firma = _app.Ayar("firma_adi");
            // A missing or empty company name means there are no earlier details, so null is
            // returned.
            if (firma == null || firma.Length == 0) return null;
            return new KurulumBilgisi { FirmaAdi = firma, Telefon = _app.Ayar("firma_telefon") };
        }
    }

    public BulutKlasoru? BulutKlasoru { get; }

    public string? Tamamla(KurulumBilgisi bilgi)
    {
        try
        {
            _app.Kur(new Veri.KurulumBilgisi
            {
                Firma = bilgi.FirmaAdi, YoneticiAd = bilgi.YoneticiAdi, KullaniciAdi = bilgi.KullaniciAdi,
                Sifre = bilgi.Sifre, Telefon = bilgi.Telefon, Demo = bilgi.OrnekVeri,
            });
            if (!string.IsNullOrWhiteSpace(bilgi.Telefon))
                _app.AyarYaz("firma_telefon", Alan.TelefonCoz(bilgi.Telefon));
            // The province is used as the address only when no address is stored yet.
            if (!string.IsNullOrWhiteSpace(bilgi.Il) && string.IsNullOrWhiteSpace(_app.Ayar("firma_adres")))
                _app.AyarYaz("firma_adres", bilgi.Il.Trim());
            if (bilgi.OrnekVeri)
                _app.AyarYaz("firma_adi", bilgi.FirmaAdi.Trim());
            if (bilgi.BulutYedegi && !string.IsNullOrWhiteSpace(bilgi.BulutKlasoru))
                _app.AyarYaz("yedek_ikinci_konum", bilgi.BulutKlasoru);
            _app.AyarYaz("son_kullanici_adi", Tr.TrKucuk(bilgi.KullaniciAdi.Trim()));
            return null;
        }
        catch (DogrulamaHatasi h)
        {
            return string.Join(" ", h.Hatalar.Values);
        }
        catch (Hata h)
        {
            return h.Message;
        }
    }
}
