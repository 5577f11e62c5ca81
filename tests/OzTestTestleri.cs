/*
 * Runs OzTest against TestSektoru and checks its exit code and the text of its report, once for a
 * clean run and once with a step that throws.
 */
using ALMERO.Veri;
using Xunit;

namespace ALMERO.Testler;

public class OzTestTestleri
{
    [Fact]
    public void OrnekSektorOzTestiGecerVeHerAdimiYazar()
    {
        // With Ayrinti on, passed steps are listed too.
        var sonuc = new OzTest(new TestSektoru()) { Ayrinti = true }.Calistir();
        var rapor = sonuc.Metin(true);

        // The report is the assertion's message, so a failing run shows which step fell.
        Assert.True(sonuc.CikisKodu == 0, rapor);
        Assert.Contains("[ OK ] Kurulum ve örnek veri", rapor);
        Assert.Contains("[ OK ] Veri: detay fatura", rapor);
        Assert.Contains("[ OK ] Rol ", rapor);
    }

    [Fact]
    public void FirlatanAdimDuserVeCikisKoduSifirDegil()
    {
        // The EkranTestleri hook adds a step that throws; the report shows the step name, a dash
        // and the exception message.
        var sonuc = new OzTest(new TestSektoru())
        {
            EkranTestleri = b => b.Adim("Arayüz: bozuk ekran", () => throw new InvalidOperationException("çizilemedi")),
        }.Calistir();

        Assert.NotEqual(0, sonuc.CikisKodu);
        // Without --ayrinti the report (as OzTestModu writes it) lists only what failed.
        Assert.Contains("[HATA] Arayüz: bozuk ekran — çizilemedi", sonuc.Metin(true));
        Assert.DoesNotContain("[ OK ]", sonuc.Metin(true));
    }
}
