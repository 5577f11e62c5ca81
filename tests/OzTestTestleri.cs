using ALMERO.Veri;
using Xunit;

namespace ALMERO.Testler;

public class OzTestTestleri
{
    [Fact]
    public void OrnekSektorOzTestiGecerVeHerAdimiYazar()
    {
        var sonuc = new OzTest(new TestSektoru()).Calistir();
        var rapor = sonuc.Metin(true);

        Assert.True(sonuc.CikisKodu == 0, rapor);
        Assert.Contains("[ OK ] Kurulum ve örnek veri", rapor);
        Assert.Contains("[ OK ] Veri: detay fatura", rapor);
        Assert.Contains("[ OK ] Rol ", rapor);
        Assert.DoesNotContain("[ OK ]", sonuc.Metin(false));
    }

    [Fact]
    public void FirlatanAdimDuserVeCikisKoduSifirDegil()
    {
        var sonuc = new OzTest(new TestSektoru())
        {
            EkranTestleri = b => b.Adim("Arayüz: bozuk ekran", () => throw new InvalidOperationException("çizilemedi")),
        }.Calistir();

        Assert.NotEqual(0, sonuc.CikisKodu);
        Assert.Contains("[HATA] Arayüz: bozuk ekran — çizilemedi", sonuc.Metin(false));
    }
}
