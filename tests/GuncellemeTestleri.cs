/*
 * Tests the update service against an HttpListener on a loopback port that the constructor starts.
 * Dinle serves the current notice JSON at TEST.json and a random 300,000-byte package at one path,
 * answers 404 for any other path, and counts every request. Each test publishes a notice with
 * Yayimla, then builds a service for a given current version with Hizmet and checks version
 * comparison, once-a-day checking through the files in _klasor, download with SHA-256 checking,
 * backup before install, and progress reports. Dispose stops the server and deletes the folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using ALMERO.Lisans;
using Xunit;

namespace ALMERO.Testler;

/// <summary>Güncelleme hizmeti, testin kendi başlattığı 127.0.0.1 sunucusuna karşı.</summary>
public sealed class GuncellemeTestleri : IDisposable
{
    private readonly string _klasor = Path.Combine(Path.GetTempPath(), "almero-guncelleme-" + Guid.NewGuid().ToString("N"));
    private readonly HttpListener _sunucu = new();
    private readonly string _adres;
    private readonly byte[] _paket = RandomNumberGenerator.GetBytes(300_000);
    private string _bildirim = "";
    private int _istekSayisi;

    public GuncellemeTestleri()
    {
        // Port 0 lets the OS choose a free port; the TCP listener is stopped again so HttpListener
        // can take that port.
        var dinleyici = new TcpListener(IPAddress.Loopback, 0);
        dinleyici.Start();
        var port = ((IPEndPoint)dinleyici.LocalEndpoint).Port;
        dinleyici.Stop();
        _adres = $"http://127.0.0.1:{port}/guncel/";
        _sunucu.Prefixes.Add(_adres);
        _sunucu.Start();
        _ = Task.Run(Dinle);
    }

    public void Dispose()
    {
        _sunucu.Close();
        if (Directory.Exists(_klasor)) Directory.Delete(_klasor, true);
    }

    private async Task Dinle()
    {
        while (_sunucu.IsListening)
        {
            HttpListenerContext c;
            // After Close, GetContextAsync throws, which ends the loop.
            try { c = await _sunucu.GetContextAsync(); }
            catch (Exception) { return; }
            // The request count proves whether a check actually reached the server.
            Interlocked.Increment(ref _istekSayisi);
            var govde = c.Request.Url!.AbsolutePath switch
            {
                "/guncel/TEST.json" => Encoding.UTF8.GetBytes(_bildirim),
                "/guncel/paket/kurulum-2.0.0.exe" => _paket,
                _ => null,
            };
            c.Response.StatusCode = govde is null ? 404 : 200;
            if (govde is not null)
            {
                c.Response.ContentLength64 = govde.Length;
                await c.Response.OutputStream.WriteAsync(govde);
            }
            c.Response.Close();
        }
    }

    private GuncellemeHizmeti Hizmet(string surum) =>
        new("TEST", Version.Parse(surum), _adres.TrimEnd('/')) { Klasor = _klasor };

    private void Yayimla(string surum, string sha256) =>
        _bildirim = $$"""{"surum": "{{surum}}", "boyut": {{_paket.Length}}, "notlar": "Yeni ekranlar", "adres": "paket/kurulum-2.0.0.exe", "sha256": "{{sha256}}"}""";

    [Fact]
    public async Task YeniSurumBildirilirAyniSurumBildirilmezGundeBirKezSorulur()
    {
        var ozet = Convert.ToHexString(SHA256.HashData(_paket));
        Yayimla("2.0.0", ozet);
        // 1.9.5 is older than 2.0.0, so the notice is returned with every field.
        var b = await Hizmet("1.9.5").GunlukDenetleAsync();
        Assert.NotNull(b);
        Assert.Equal("2.0.0", b.Surum);
        Assert.Equal(_paket.Length, b.Boyut);
        Assert.Equal("Yeni ekranlar", b.Notlar);
        Assert.Equal(new Uri(_adres + "paket/kurulum-2.0.0.exe"), b.PaketAdresi);
        Assert.Equal(ozet, b.Sha256);
        Assert.Equal(1, _istekSayisi);

        // The same day, nothing is asked again.
        Assert.Null(await Hizmet("1.9.5").GunlukDenetleAsync());
        Assert.Equal(1, _istekSayisi);

        Directory.Delete(_klasor, true);
        Assert.Null(await Hizmet("2.0.0.0").GunlukDenetleAsync());
        Assert.Equal(2, _istekSayisi);

        // Baslat catches these two kinds and runs without updates.
        foreach (var yanlis in new[] { "adres değil", "ftp://127.0.0.1/" })
            Assert.True(Record.Exception(() => new GuncellemeHizmeti("TEST", new Version(1, 0), yanlis)) is ArgumentException or FormatException);
    }

    [Fact]
    public async Task GuncellemeIndirirDogrularYedekBekleyipKurulumuBaslatir()
    {
        // The hash is published in lowercase hex and is still accepted.
        Yayimla("2.0.0", Convert.ToHexString(SHA256.HashData(_paket)).ToLowerInvariant());
        var hizmet = Hizmet("1.0.0");
        var bildirim = (await hizmet.GunlukDenetleAsync())!;
        var sira = new List<string>();
        string? baslatilan = null;
        // The 50 ms delay in the backup hook means install could only come second if the service
        // awaits the backup.
        hizmet.YedekKancasi = async etiket => { await Task.Delay(50); sira.Add("yedek " + etiket); };
        hizmet.KurulumuBaslat = yol => { sira.Add("kurulum"); baslatilan = yol; };
        var ilerleme = new Toplayici();

        await hizmet.GuncelleAsync(bildirim, ilerleme);

        Assert.Equal(["yedek guncelleme", "kurulum"], sira);
        Assert.Equal(_paket, File.ReadAllBytes(baslatilan!));
        // Progress starts at 0, ends at 1, passes through values in between, and never goes down.
        var oranlar = ilerleme.Liste.Where(i => i.Oran is not null).Select(i => i.Oran!.Value).ToList();
        Assert.Equal(0, oranlar[0]);
        Assert.Equal(1, oranlar[^1]);
        Assert.True(oranlar.Count(o => o is > 0 and < 1) > 0);
        Assert.Equal(oranlar.Order(), oranlar);
    }

    [Fact]
    public async Task YanlisOzetliPaketKurulmaz()
    {
        // A hash that does not match the package must throw before either hook runs and must leave
        // no file in the paket folder.
        Yayimla("2.0.0", new string('0', 64));
        var hizmet = Hizmet("1.0.0");
        var bildirim = (await hizmet.GunlukDenetleAsync())!;
        var cagrildi = false;
        hizmet.YedekKancasi = _ => { cagrildi = true; return Task.CompletedTask; };
        hizmet.KurulumuBaslat = _ => cagrildi = true;

        await Assert.ThrowsAsync<InvalidDataException>(() => hizmet.GuncelleAsync(bildirim, new Toplayici()));
        Assert.False(cagrildi);
        Assert.Empty(Directory.GetFiles(Path.Combine(_klasor, "paket")));
    }

    /// <summary>Bildirimleri geldikleri anda toplar.</summary>
    private sealed class Toplayici : IProgress<GuncellemeIlerlemesi>
    {
        public List<GuncellemeIlerlemesi> Liste { get; } = [];
        public void Report(GuncellemeIlerlemesi deger) => Liste.Add(deger);
    }
}
