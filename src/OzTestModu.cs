using System.IO;
using System.Linq;

namespace ALMERO.Arayuz;

/// <summary>Paketlenmiş uygulamanın kendi içindeki öz-testleri. Veri testleri ALMERO.Veri.OzTest'te,
/// ekran testleri ArayuzTestleri'nde çalışır. Sonuç veri klasöründeki selftest-sonuc.txt'e yazılır.
/// Çıkış: 1 başlatılamadı; aksi halde test sonucunun çıkış kodu.</summary>
public static class OzTestModu
{
    public static int Calistir(System.Windows.Application wpf, ALMERO.Veri.Sektor sektor, string[] args)
    {
        // Veri klasörü argümanla verilmişse o, değilse markanın varsayılan veri yolu kullanılır.
        string k = ALMERO.Veri.VeriYollari.VeriArgumani(args) ?? ALMERO.Veri.VeriYollari.Coz(sektor.Marka.AsciiAd, null).Kok;
        // The folder may not exist on a fresh machine; both writes below would throw without it.
        Directory.CreateDirectory(k);
        string dosya = Path.Combine(k, "selftest-sonuc.txt");

        var marka = MarkaDonusturucu.Uret(sektor);
        // Sessiz kipte diyaloglar açılmaz ve gezinme gerçek hedefe gitmez.
        ALMERO.Arayuz.KayitIslemleri.Sessiz = true;
        Gezgin.Hedef = new SessizGezgin();

        ALMERO.Veri.OzTestSonucu s;
        // Captured before the run so the report's date marks when testing began, not when it
        // finished.
        DateTime baslangic = DateTime.Now;
        try
        {
            var baglami = new ALMERO.Veri.OzTest(sektor)
            {
                Ayrinti = args.Any(a => a.Equals("--ayrinti", StringComparison.OrdinalIgnoreCase)),
                EkranTestleri = b => ArayuzTestleri.Ekranlar(b, sektor, marka),
                RolEkranTestleri = (b, rol) => ArayuzTestleri.RolEkranlari(b, sektor, marka, rol),
            };
            s = baglami.Calistir();
        }
        catch (Exception x)
        {
            // Failure to even start the run still leaves a report at the same path, so a caller
            // reading selftest-sonuc.txt always finds output, and exit code 1 is returned before
            // any results exist.
            File.WriteAllText(dosya, "[HATA] Öz-test başlatılamadı — " + x + Environment.NewLine, new System.Text.UTF8Encoding(true));
            return 1;
        }

        string surum = ProgramOturumu.SurumMetni(System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version);
        var sb = new System.Text.StringBuilder()
           .AppendLine($"{sektor.Marka.Ad} {surum} — öz-test ({sektor.Marka.UrunKodu}, çekirdek 1.0.0)")
           .AppendLine("Tarih: " + baslangic.ToString("dd.MM.yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
                     + " · Bilgisayar: " + Environment.MachineName)
           .AppendLine(new string('-', 60));

        // Overwrites any earlier report; the UTF-8 BOM lets Turkish characters display correctly
        // in plain editors.
        File.WriteAllText(dosya, sb + s.Metin(true), new System.Text.UTF8Encoding(true));
        // The exit code comes from the test result itself, so callers can tell pass from fail
        // without parsing the file.
        return s.CikisKodu;
    }
}
