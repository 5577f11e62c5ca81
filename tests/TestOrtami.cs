using ALMERO.Veri;

namespace ALMERO.Testler;

/// <summary>Geçici bir veri kökünde, örnek tanımla kurulmuş (istenirse örnek verili) ve yönetici olarak
/// oturum açılmış program. Dispose programı kapatır ve kökü siler.</summary>
public sealed class TestOrtami : IDisposable
{
    /// <summary>Kurulumdaki yönetici hesabı.</summary>
    public const string YoneticiAdi = "yonetici", YoneticiSifresi = "Demo1234";

    public Uygulama App { get; }
    public string Kok { get; }

    public TestOrtami(bool ornekVeri = true, bool girisli = true)
    {
        Kok = Path.Combine(Path.GetTempPath(), "almero-test-" + Guid.NewGuid().ToString("N")[..12]);
        App = Uygulama.Ac(new TestSektoru(), new VeriYollari(Kok), sifirla: false);
        try
        {
            App.Kur(new KurulumBilgisi { Firma = "Test Ltd.", YoneticiAd = "Test Yönetici", KullaniciAdi = YoneticiAdi, Sifre = YoneticiSifresi, Demo = ornekVeri });
            if (girisli) App.Kimlik.OturumAc(App.Db.DegerTam("SELECT id FROM sistem_kullanici WHERE rol = 'yonetici' AND aktif = 1 ORDER BY id LIMIT 1"));
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        App.Dispose();
        try { Directory.Delete(Kok, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
