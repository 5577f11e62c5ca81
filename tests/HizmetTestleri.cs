/*
 * Exercises the application's services end to end, each test building its own TestOrtami and
 * disposing it when done. The backup tests take a backup with a second copy, delete a record and a
 * media file, restore them, and drive the automatic backup runner through refusal, failure and
 * recovery. The mail test points the mail settings at an in-process SMTP listener on loopback and
 * counts what arrives. The Excel tests export a list, build an import template, and push CSV and
 * xlsx files through mapping, preview and import, checking the rows written, the errors reported
 * and the rows logged in sistem_islem.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ALMERO.Veri;
using Xunit;

namespace ALMERO.Testler;

public sealed class HizmetTestleri
{
    [Fact]
    public void YedekGeriYuklenincSilinenKayitVeMedyaGeriGelir()
    {
        using var o = new TestOrtami();
        var app = o.App;
        // Setting yedek_ikinci_konum makes YedekAl also copy the archive into this folder, under
        // the same file name as the primary copy.
        var bulut = Path.Combine(o.Kok, "bulut");
        app.AyarYaz("yedek_ikinci_konum", bulut);
        // The media file is deleted after the backup and read back after the restore, which shows
        // that backups carry the media folder as well as the database.
        var medya = Path.Combine(app.Yollar.MedyaKlasoru, "ekler", "not.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(medya)!);
        File.WriteAllText(medya, "ek");
        // The vehicle is captured before the backup so its plate can be compared once the restore
        // brings it back.
        var arac = app.Listele("arac", limit: 1).First();

        var yedek = app.Yedekleme.YedekAl("elle");
        // The label passed to YedekAl must show up in the backup file name.
        Assert.Contains("elle", Path.GetFileName(yedek.DosyaYolu));
        Assert.True(File.Exists(yedek.DosyaYolu));
        Assert.Equal(Path.Combine(bulut, Path.GetFileName(yedek.DosyaYolu)), yedek.IkinciKonumYolu);
        Assert.True(File.Exists(yedek.IkinciKonumYolu));
        var son = app.Yedekleme.SonYedekZamani();
        // The last backup time must be a UTC value, not local time; the one-minute window only
        // allows for the time the test takes to run.
        Assert.Equal(DateTimeKind.Utc, son!.Value.Kind);
        Assert.True(DateTime.UtcNow - son.Value < TimeSpan.FromMinutes(1));

        app.Sil("arac", arac.Id);
        File.Delete(medya);
        Assert.Null(app.Bul("arac", arac.Id));

        // The restore reads the primary copy, not the second-location copy.
        app.Yedekleme.GeriYukle(yedek.DosyaYolu);
        Assert.Equal(arac.Metin("plaka"), app.Bul("arac", arac.Id)?.Metin("plaka"));
        Assert.Equal("ek", File.ReadAllText(medya));
        // Exactly one geri_yukle row: the restore is logged once.
        Assert.Equal(1, app.Db.DegerTam("SELECT COUNT(*) FROM sistem_islem WHERE islem = 'geri_yukle'"));
        // The state before the restore was kept as a backup of its own.
        Assert.Contains(app.Yedekleme.Yedekler(), y => y.Contains("geri-yukleme-oncesi"));

        // A text file with a .zip name cannot be opened as an archive; Assert.Throws checks the
        // exact type, so GeriYukle must report it as Hata rather than let a library exception
        // through.
        var bozuk = Path.Combine(o.Kok, "bozuk.zip");
        File.WriteAllText(bozuk, "zip değil");
        Assert.Throws<Hata>(() => app.Yedekleme.GeriYukle(bozuk));
    }

    [Fact]
    public async Task OtomatikYedekleyiciTekYedekAlirVeHatayiBildirir()
    {
        // Only backups are taken here, so the environment is built with ornekVeri and girisli both
        // false.
        using var o = new TestOrtami(ornekVeri: false, girisli: false);
        using var y = new OtomatikYedekleyici(o.App);
        var olaylar = 0;
        // The handler may run on the backup's background task, so the count is raised atomically.
        y.DurumDegisti += (_, _) => Interlocked.Increment(ref olaylar);

        // The first call is not awaited, so the second request arrives while the first is still
        // running.
        var ilk = y.SimdiAlAsync("elle");
        // A second request while the first runs is refused without an error.
        Assert.Null(await y.SimdiAlAsync("elle"));
        Assert.Null(y.SonHata);
        Assert.NotNull(await ilk);
        Assert.False(y.Calisiyor);
        // Two events in total for the accepted request and the refused one together.
        Assert.Equal(2, olaylar);

        // A file where the backup folder should be makes the next backup fail.
        Directory.Delete(o.App.Yollar.YedekKlasoru, true);
        File.WriteAllText(o.App.Yollar.YedekKlasoru, "");
        // A failed backup also returns null, as a refused one does; SonHata is what tells the two
        // apart.
        Assert.Null(await y.SimdiAlAsync("elle"));
        Assert.NotNull(y.SonHata);
        // Unlike SimdiAlAsync, KapanistaAl lets the error out; ThrowsAny accepts any IOException
        // subtype.
        Assert.ThrowsAny<IOException>(y.KapanistaAl);

        File.Delete(o.App.Yollar.YedekKlasoru);
        // With the path free again, the shutdown backup succeeds, clears SonHata and names its
        // file with "kapanis".
        y.KapanistaAl();
        Assert.Null(y.SonHata);
        Assert.Contains(o.App.Yedekleme.Yedekler(), d => d.Contains("kapanis"));
        // Durdur and Dispose are called before the using statement disposes again, so Dispose must
        // cope with a second call.
        y.Durdur();
        y.Dispose();
    }

    [Fact]
    public async Task GunlukOzetGunedeBirKezVeYalnizcaAcikkenGider()
    {
        // The listener starts before the environment so its OS-chosen port can be written into the
        // settings.
        using var smtp = new SmtpDinleyici();
        using var o = new TestOrtami();
        var app = o.App;
        app.AyarYaz("posta_sunucu", "127.0.0.1");
        app.AyarYaz("posta_port", smtp.Port.ToString());
        // The listener speaks plain text, so SSL is turned off.
        app.AyarYaz("posta_ssl", "0");
        app.AyarYaz("posta_alici", "servis@ornek.test");

        // Without posta_gunluk_ozet turned on, nothing is sent.
        app.Posta.GunlukOzetGerekirse();
        Assert.Empty(smtp.Iletiler);

        app.AyarYaz("posta_gunluk_ozet", "1");
        // The first send runs on a pool thread; the synchronous call after it is the same day's
        // second attempt and must not send, since posta_son_ozet now holds today's date.
        await Task.Run(app.Posta.GunlukOzetGerekirse);
        app.Posta.GunlukOzetGerekirse();
        // Assert.Single proves the same-day send went out only once; the recipient appears in the
        // text because the headers travel inside DATA.
        var ileti = Assert.Single(smtp.Iletiler);
        Assert.Contains("servis@ornek.test", ileti);
        Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), app.Ayar("posta_son_ozet"));
    }

    [Fact]
    public void ListeExceleSatirlarVeToplamlaAktarilir()
    {
        using var o = new TestOrtami();
        var app = o.App;
        var dosya = Path.Combine(o.Kok, "tahsilatlar.xlsx");
        // The assertions below need the list to hold every row that is exported, in the same
        // order, so the listing and the export both get Adet = 0.
        var beklenen = app.Listele("odeme", new ListeIstegi { Adet = 0 });

        var n = app.Excel.ListeAktar("odeme", dosya, new ListeIstegi { Adet = 0 });

        Assert.True(n > 0);
        Assert.Equal(beklenen.Toplam, n);
        var (basliklar, satirlar) = ExcelHizmeti.DosyaOku(dosya);
        Assert.Equal("No", basliklar[0]);
        var tutar = basliklar.IndexOf("Tutar");
        // n data rows plus one trailing row whose first cell reads "Toplam".
        Assert.Equal(n + 1, satirlar.Count);
        Assert.Equal("Toplam", satirlar[^1][0]);
        // The total cell is read with invariant culture, so it must use a dot decimal separator.
        Assert.Equal(beklenen.Toplamlar["tutar"], decimal.Parse(satirlar[^1][tutar], System.Globalization.CultureInfo.InvariantCulture));
        // The first "No" column holds each record's Id, in list order.
        Assert.Equal(beklenen.Satirlar.Select(k => k.Id.ToString()), satirlar.SkipLast(1).Select(s => s[0]));
        // The export is logged once, as 'disa' for odeme.
        Assert.Equal(1, app.Db.DegerTam("SELECT COUNT(*) FROM sistem_islem WHERE islem = 'disa' AND varlik = 'odeme'"));
    }

    [Fact]
    public void CsvVeXlsxIceAktarilirHataliSatirAtlanir()
    {
        using var o = new TestOrtami();
        var app = o.App;
        var x = app.Excel;

        // Template: one header per importable field, required ones marked.
        var sablon = Path.Combine(o.Kok, "sablon.xlsx");
        x.SablonOlustur("urun", sablon);
        var (sb, ss) = ExcelHizmeti.DosyaOku(sablon);
        // Required fields carry a " *" suffix; Eslestir still maps all five headers, so the marker
        // does not block matching.
        Assert.Equal(["Kod *", "Ad *", "Birim", "Birim fiyat", "Satışta"], sb);
        Assert.Empty(ss);
        Assert.Equal(5, x.Eslestir("urun", sb).Count);

        // CSV in the Windows Turkish code page, headers in other case, one bad price.
        var csv = Path.Combine(o.Kok, "urunler.csv");
        // The code pages provider must be registered before Encoding.GetEncoding can return this
        // code page.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Semicolon separated, with a quoted "1.250,50" in Turkish number format, a blank line, a
        // quoted field holding a semicolon, and an extra "Not" column.
        File.WriteAllText(csv, "KOD;AD;SATIŞTA;Birim fiyat;Not\r\nY1;Yağ değişimi;Evet;\"1.250,50\";a\r\nY2;Balata;hayır;abc;b\r\n\r\nY3;\"Fren; ön\";1;10;c\r\n",
            Encoding.GetEncoding(1254));
        var (b, s) = ExcelHizmeti.DosyaOku(csv);
        // The blank line stays in the parsed rows at index 2, so Y3 sits at index 3 with its
        // quoted semicolon kept inside the field.
        Assert.Equal(4, s.Count);
        Assert.Equal("Fren; ön", s[3][1]);
        var eslesme = x.Eslestir("urun", b);
        // Headers match regardless of case, SATIŞTA to aktif included; "Not" matches no field, so
        // index 4 is absent.
        Assert.Equal(new Dictionary<int, string> { [0] = "kod", [1] = "ad", [2] = "aktif", [3] = "fiyat" }, eslesme);

        // The fourth argument caps the preview rows at 2 while the counts still cover every row:
        // the blank line is skipped, giving 3 rows with Y2's price as the only error.
        var on = x.Onizle("urun", b, s, 2, eslesme);
        Assert.Equal((3, 2, 1), (on.ToplamSatir, on.GecerliSatir, on.HataliSatir));
        Assert.Equal(["Not"], on.EslesmeyenSutunlar);
        Assert.Empty(on.EksikZorunluAlanlar);
        Assert.Equal(2, on.Satirlar.Count);
        // Sheet rows are numbered with the header as row 1, so Y2, the second data row, is row 3.
        Assert.Equal((3, "abc"), (on.Satirlar[1].SatirNo, on.Satirlar[1].Veri["fiyat"]));
        Assert.NotNull(on.Satirlar[1].Hata);

        // Without the required code column no row can go in.
        var eksik = x.Onizle("urun", b, s, 0, new Dictionary<int, string> { [1] = "ad" });
        Assert.Equal(("Kod", 0), (Assert.Single(eksik.EksikZorunluAlanlar).Etiket, eksik.GecerliSatir));

        // Y1 and Y3 are written; Y2's error carries its sheet row number as a prefix.
        var sonuc = x.IceAktar("urun", b, s, eslesme);
        Assert.Equal(2, sonuc.Aktarilan);
        Assert.StartsWith("Satır 3:", Assert.Single(sonuc.Hatalar));
        var y1 = app.Db.Satir("SELECT * FROM urun WHERE kod = 'Y1'")!;
        // "1.250,50" becomes 1250.5, and birim, absent from the file, takes "adet".
        Assert.Equal((1250.5m, "Yağ değişimi", "adet"), (Cevir.Ondalik(y1["fiyat"]), y1.Metin("ad"), y1.Metin("birim")));
        // One 'ice' row logs the whole import, not one per row.
        Assert.Equal(1, app.Db.DegerTam("SELECT COUNT(*) FROM sistem_islem WHERE islem = 'ice' AND varlik = 'urun'"));

        // The same file again: the unique code refuses every row through the form's validation.
        Assert.Equal(0, x.IceAktar("urun", b, s, eslesme).Aktarilan);

        // xlsx written by the program's own table export; the customer is matched by name.
        var musteri = app.Listele("musteri", limit: 1).First();
        var xlsx = Path.Combine(o.Kok, "tahsilat.xlsx");
        // The customer's name is written padded and upper-cased in Turkish culture, with a real
        // date and a decimal; the second row names no existing customer and gives its date as text
        // and its amount as an int.
        x.TabloAktar(xlsx, "Tahsilat: [yeni]", ["Müşteri", "Tarih", "Tutar"],
            [["  " + musteri.Metin("ad").ToUpper(Tr.Kultur), new DateTime(2025, 3, 1), 150m], ["Olmayan Müşteri", "01.03.2025", 20]]);
        var (xb, xs) = ExcelHizmeti.DosyaOku(xlsx);
        var xe = x.Eslestir("odeme", xb);
        var xo = x.Onizle("odeme", xb, xs, 20, xe);
        Assert.Equal((2, 1, 1), (xo.ToplamSatir, xo.GecerliSatir, xo.HataliSatir));
        var xsonuc = x.IceAktar("odeme", xb, xs, xe);
        Assert.Equal(1, xsonuc.Aktarilan);
        Assert.Contains("Olmayan Müşteri", xsonuc.Hatalar[0]);
        // The date cell is stored as '2025-03-01' and the customer as the matched id.
        Assert.Equal(1, app.Db.DegerTam("SELECT COUNT(*) FROM odeme WHERE musteri = @p0 AND tarih = '2025-03-01' AND tutar = 150", musteri.Id));

        var rapor = Path.Combine(o.Kok, "hatalar.xlsx");
        // The error report puts the sheet row number and the message in front of the source
        // columns.
        x.HataRaporuYaz(xsonuc, rapor);
        var (rb, rs) = ExcelHizmeti.DosyaOku(rapor);
        Assert.Equal(["Satır", "Hata", "Müşteri", "Tarih", "Tutar"], rb);
        Assert.Equal(("3", "Olmayan Müşteri"), (Assert.Single(rs)[0], rs[0][2]));
    }

    [Fact]
    public void IceAktarmaSayfaSatiriTamAdGunOnceTarihVeOnizlemeKarariIceAktarmaylaAynidir()
    {
        using var o = new TestOrtami(ornekVeri: false);
        var app = o.App;
        var x = app.Excel;
        // Eleven customers whose names contain "Demir", plus one named exactly "Demir": the lookup
        // must choose the exact full name over the many partial matches.
        for (var i = 1; i <= 11; i++) app.Db.Ekle("musteri", new Dictionary<string, object?> { ["ad"] = $"Ahmet Demir {i:00}", ["durum"] = "aktif" });
        var demir = app.Db.Ekle("musteri", new Dictionary<string, object?> { ["ad"] = "Demir", ["durum"] = "aktif" });

        // Sheet row 3 is blank; row 4 has no customer.
        var csv = Path.Combine(o.Kok, "araclar.csv");
        // "1.3.2024" is day first with no leading zeros and must be stored as 2024-03-01.
        File.WriteAllText(csv, "Plaka;Müşteri;Muayene tarihi\r\n34 ABC 12;Demir;1.3.2024\r\n;;\r\n34 XYZ 99;;\r\n");
        var (b, s) = ExcelHizmeti.DosyaOku(csv);
        var e = x.Eslestir("arac", b);
        var on = x.Onizle("arac", b, s, 20, e);
        // The blank sheet row 3 is left out of the count; the listed rows keep their sheet
        // numbers, 2 and 4.
        Assert.Equal((2, 1), (on.ToplamSatir, on.GecerliSatir));
        Assert.Equal([2, 4], on.Satirlar.Select(r => r.SatirNo));
        // The preview holds the customer found by name, as the import writes it.
        Assert.Equal(demir.ToString(), on.Satirlar[0].Veri["musteri"]);
        var sonuc = x.IceAktar("arac", b, s, e);
        Assert.StartsWith("Satır 4:", Assert.Single(sonuc.Hatalar));
        Assert.Equal(1, app.Db.DegerTam("SELECT COUNT(*) FROM arac WHERE musteri = @p0 AND muayene = '2024-03-01'", demir));

        // An invoice row has no line items: the preview refuses it as the import does.
        List<string> fb = ["Müşteri"];
        List<string[]> fs = [["Demir"]];
        var fe = x.Eslestir("fatura", fb);
        var fo = x.Onizle("fatura", fb, fs, 20, fe);
        Assert.Equal(0, fo.GecerliSatir);
        // The import's error is the preview's message with "Satır 2: " in front, so both come from
        // the same check.
        Assert.Equal("Satır 2: " + fo.Satirlar[0].Hata, Assert.Single(x.IceAktar("fatura", fb, fs, fe).Hatalar));
    }

    /// <summary>Gelen iletileri toplayan, yalnız geri döngüde dinleyen en küçük SMTP sunucusu.</summary>
    private sealed class SmtpDinleyici : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS choose a free port; Port reads it back after Start.
        /// </summary>
        private readonly TcpListener _dinleyici = new(IPAddress.Loopback, 0);

        public SmtpDinleyici()
        {
            _dinleyici.Start();
            // The accept loop runs in the background with nothing awaiting it; it ends through the
            // exceptions caught at its end once the listener stops.
            _ = Task.Run(Dongu);
        }

        public ConcurrentQueue<string> Iletiler { get; } = new();
        public int Port => ((IPEndPoint)_dinleyici.LocalEndpoint).Port;

        private async Task Dongu()
        {
            try
            {
                while (true)
                {
                    // Clients are served one at a time: the next accept waits until the current
                    // connection closes.
                    using var istemci = await _dinleyici.AcceptTcpClientAsync();
                    using var akis = istemci.GetStream();
                    using var oku = new StreamReader(akis, Encoding.UTF8);
                    // No byte order mark, so the greeting starts clean; CRLF line ends as SMTP
                    // uses; AutoFlush sends each reply at once.
                    using var yaz = new StreamWriter(akis, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\r\n" };
                    await yaz.WriteLineAsync("220 localhost");
                    while (await oku.ReadLineAsync() is { } satir)
                    {
                        var komut = satir.ToUpperInvariant();
                        // EHLO gets a two-line reply: "250-" marks a continuation line and "250 "
                        // the last one.
                        if (komut.StartsWith("EHLO")) await yaz.WriteAsync("250-localhost\r\n250 OK\r\n");
                        else if (komut.StartsWith("DATA"))
                        {
                            await yaz.WriteLineAsync("354 devam");
                            var ileti = new StringBuilder();
                            while (await oku.ReadLineAsync() is { } s && s != ".") ileti.AppendLine(s);
                            Iletiler.Enqueue(ileti.ToString());
                            await yaz.WriteLineAsync("250 OK");
                        }
                        else if (komut.StartsWith("QUIT")) { await yaz.WriteLineAsync("221 hoşça kal"); break; }
                        else await yaz.WriteLineAsync("250 OK");
                    }
                }
            }
            catch (Exception ex) when (ex is ObjectDisposedException or SocketException or IOException) { }
        }

        public void Dispose() => _dinleyici.Stop();
    }
}
