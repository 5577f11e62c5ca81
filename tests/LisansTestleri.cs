/*
 * Tests LisansHizmeti against a fresh temporary root for each test, since xUnit makes a new class
 * instance per test, and deletes it in Dispose. They cover starting and keeping a trial in
 * lisans.json, expired and future-dated trials, broken state files, keys and reset codes whose
 * signature does not verify, and the machine code format. Keys and codes are built as "CY1.", a
 * base64url JSON payload, a dot and a base64url signature.
 */
using System.Buffers.Text;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ALMERO.Lisans;
using Xunit;

namespace ALMERO.Testler;

public sealed class LisansTestleri : IDisposable
{
    private readonly string _kok = Path.Combine(Path.GetTempPath(), "almero-lisans-" + Guid.NewGuid().ToString("N"));

    public LisansTestleri() => Directory.CreateDirectory(_kok);

    public void Dispose() => Directory.Delete(_kok, true);

    private string Dosya => Path.Combine(_kok, "lisans.json");

    [Fact]
    public void YeniKokDenemeyleBaslarVeKokteKalir()
    {
        // On an empty root the first Durum call starts a trial and writes lisans.json.
        var d = new LisansHizmeti("TEST", _kok).Durum();
        Assert.Equal(LisansDurumu.Deneme, d.Durum);
        Assert.True(d.Kullanilabilir);
        // A fresh trial has 30 days, and with no key there are no licence days.
        Assert.Equal(30, d.DenemeKalanGun);
        Assert.Null(d.LisansKalanGun);
        // A second service over the same root continues the same trial.
        Assert.True(File.Exists(Dosya));
        var ilk = File.ReadAllText(Dosya);
        Assert.Equal(30, new LisansHizmeti("TEST", _kok).Durum().DenemeKalanGun);
        // A second service reads the existing file without writing to it, so its content stays
        // byte for byte the same.
        Assert.Equal(ilk, File.ReadAllText(Dosya));
    }

    // 31 days ago the trial has run out; a start after today (the clock set back) gives no days.
    [Theory]
    [InlineData(-31)]
    [InlineData(5)]
    public void BitmisVeyaIleriTarihliDenemeKullanilamaz(int gun)
    {
        // The start is written in round-trip "O" format, shifted by the theory's day count.
        var baslangic = DateTime.UtcNow.AddDays(gun).ToString("O", CultureInfo.InvariantCulture);
        File.WriteAllText(Dosya, "{\"deneme_baslangic\": \"" + baslangic + "\"}");
        var d = new LisansHizmeti("TEST", _kok).Durum();
        Assert.Equal(LisansDurumu.DenemeBitti, d.Durum);
        Assert.False(d.Kullanilabilir);
        Assert.Equal(0, d.DenemeKalanGun);
    }

    [Theory]
    [InlineData("{bozuk")]
    [InlineData("null")]
    [InlineData("{\"anahtar\": \"CY1.e30.AAAA\"}")]
    public void BozukDurumDosyasiGecersizdir(string icerik)
    {
        // A malformed file, a JSON null and a key that fails verification all make the state
        // Gecersiz.
        File.WriteAllText(Dosya, icerik);
        var d = new LisansHizmeti("TEST", _kok).Durum();
        Assert.Equal(LisansDurumu.Gecersiz, d.Durum);
        Assert.False(d.Kullanilabilir);
    }

    [Fact]
    public void KayitliAnahtarinImzasiTutmazsaGecersizdir()
    {
        var lisans = new LisansHizmeti("TEST", _kok);
        var baslangic = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        // The trial start is valid but the stored key's signature is random, so the state is
        // Gecersiz rather than Deneme.
        File.WriteAllText(Dosya, "{\"deneme_baslangic\": \"" + baslangic + "\", \"anahtar\": \"" + ImzasizAnahtar(lisans.BilgisayarKodu) + "\"}");
        Assert.Equal(LisansDurumu.Gecersiz, lisans.Durum().Durum);
    }

    [Fact]
    public void BozukVeImzasiTutmayanAnahtarlarReddedilirVeHicbirSeyDegismez()
    {
        var lisans = new LisansHizmeti("TEST", _kok);
        // The file is read right after construction, so constructing the service must already
        // create it.
        var once = File.ReadAllText(Dosya);
        string[] anahtarlar =
        [
            "", "rastgele metin", "CY1.xxxxxxxx", "CY2.e30.AAAA", "CY1..AAAA", "CY1.!!!.***", "CY1.e30.AAAA",
            ImzasizAnahtar(lisans.BilgisayarKodu),
        ];
        foreach (var anahtar in anahtarlar)
        {
            var hata = lisans.Etkinlestir(anahtar);
            // Each rejected key must return a non-blank error text; the key is passed as the
            // assertion's message.
            Assert.False(string.IsNullOrWhiteSpace(hata), anahtar);
        }
        // A key that is well formed but unsigned is refused with a message mentioning "imza".
        Assert.Contains("imza", lisans.Etkinlestir(ImzasizAnahtar(lisans.BilgisayarKodu)));
        // Refused keys leave the file untouched and the trial running.
        Assert.Equal(once, File.ReadAllText(Dosya));
        Assert.Equal(LisansDurumu.Deneme, lisans.Durum().Durum);
    }

    [Fact]
    public void ImzasizSifirlamaKoduReddedilir()
    {
        var lisans = new LisansHizmeti("TEST", _kok);
        var once = File.ReadAllText(Dosya);
        var icerik = "{\"tur\":\"sifirlama\",\"urun\":\"TEST\",\"bilgisayar\":\"" + lisans.BilgisayarKodu + "\",\"tarih\":\""
                     + DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) + "\"}";
        // A reset code shaped like a key for this machine and product, but with a signature that
        // was never made by signing.
        var kod = "CY1." + Base64Url.EncodeToString(Encoding.UTF8.GetBytes(icerik)) + "." + Base64Url.EncodeToString(new byte[64]);
        Assert.False(lisans.SifirlamaKoduGecerli(kod));
        Assert.False(lisans.SifirlamaKoduGecerli("CY1.bozuk"));
        // Null must return false, not throw.
        Assert.False(lisans.SifirlamaKoduGecerli(null!));
        Assert.Equal(once, File.ReadAllText(Dosya));
    }

    [Fact]
    public void BilgisayarKoduKisaVeSabittir()
    {
        var kod = new LisansHizmeti("TEST", _kok).BilgisayarKodu;
        Assert.Matches(new Regex("^[0-9A-Z]{4}-[0-9A-Z]{4}-[0-9A-Z]{4}$"), kod);
        // The product name does not change the machine code.
        Assert.Equal(kod, new LisansHizmeti("BASKA", _kok).BilgisayarKodu);
    }

    /// <summary>Bu bilgisayar ve ürün için doğru içerikli, ama imzası rastgele bir anahtar.</summary>
    private static string ImzasizAnahtar(string bilgisayar)
    {
        // The payload names product TEST and this machine, so only the signature check can refuse
        // it.
        var icerik = "{\"tur\":\"lisans\",\"urun\":\"TEST\",\"bilgisayar\":\"" + bilgisayar + "\",\"sahip\":\"Deneme Ltd\",\"no\":\"L-1\"}";
        var imza = new byte[64];
        Random.Shared.NextBytes(imza);
        return "CY1." + Base64Url.EncodeToString(Encoding.UTF8.GetBytes(icerik)) + "." + Base64Url.EncodeToString(imza);
    }
}
