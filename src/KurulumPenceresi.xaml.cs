/*
 * Runs first-time setup: it collects company details and an administrator account, then passes
 * them to the setup service. The constructor labels the form from the brand and pre-fills any
 * details the service already holds. It locks the sample-data option when data exists and shows
 * the cloud card only when the service offers a folder. Tamamla_Click checks the fields top to
 * bottom and stops at the first failure, focusing that control. It then calls the service
 * synchronously and sets Bilgi and closes only when the service returns no message. A returned
 * message or an exception keeps the window open with the error shown.
 */
using System.Windows;
using System.Windows.Input;
using ALMERO.Veri.Servisler;

namespace ALMERO.Arayuz;

/// <summary>İlk kurulum: firma bilgileri ve yönetici şifresi. async void kullanılmaz.</summary>
public partial class KurulumPenceresi : AppPencere
{
    /// <summary>
    /// Supplies the existing details, the data-present flag and the cloud folder, and performs the
    /// setup itself.
    /// </summary>
    private readonly IKurulumHizmeti _hizmet;
    private readonly MarkaBilgisi _marka;
    /// <summary>
    /// Null when the service offers no cloud folder; then the cloud card stays hidden and both
    /// cloud fields in the record stay false or null.
    /// </summary>
    private readonly BulutKlasoru? _bulut;

    /// <summary>Kurulum başarıyla tamamlandıysa doldurulan bilgiler.</summary>
    public KurulumBilgisi? Bilgi { get; private set; }

    public KurulumPenceresi(IKurulumHizmeti hizmet, MarkaBilgisi? marka = null)
    {
        _hizmet = hizmet;
        _marka = marka ?? MarkaBilgisi.Etkin;

        // Must run before any named control is touched, because WPF creates those controls inside
        // InitializeComponent.
        InitializeComponent();

        Title = $"{_marka.Ad} — İlk Kurulum";
        MarkaAlani.Marka = _marka;

        // Vurgu biçimi başa büyük / içinde küçük: "FİRMA" → "firma".
        var firmaEtiketi = _marka.FirmaEtiketi;
        var firmaKucuk = Bicim.Kucuk(firmaEtiketi);
        AciklamaText.Text = $"Programı kullanmaya başlamak için {firmaKucuk} bilgilerinizi ve yönetici hesabınızı oluşturun.";
        FirmaBaslikText.Text = $"{Bicim.Buyuk(firmaEtiketi)} BİLGİLERİ";
        FirmaAdiEtiketi.Text = $"{firmaEtiketi} adı *";
        TelefonEtiketi.Text = $"{firmaEtiketi} telefonu";
        YerTutucu.SetMetin(FirmaKutusu, _marka.FirmaOrnegi);

        // Yeniden kurulum: varsa eski bilgileri getir, kullanıcı düzeltebilsin.
        var mevcut = hizmet.MevcutBilgiler;
        // Null on a first setup. The password boxes are never pre-filled, so a repeat setup always
        // asks for the password again.
        if (mevcut is not null)
        {
            FirmaKutusu.Text = mevcut.FirmaAdi;
            TelefonKutusu.Text = mevcut.Telefon ?? string.Empty;
            IlKutusu.Text = mevcut.Il ?? string.Empty;
            AdSoyadKutusu.Text = mevcut.YoneticiAdi;
            // A blank stored user name leaves the box's current text in place instead of clearing
            // it.
            if (!string.IsNullOrWhiteSpace(mevcut.KullaniciAdi))
            {
                KullaniciKutusu.Text = mevcut.KullaniciAdi;
            }
        }

        // Existing data unticks and disables the option, and Tamamla_Click also requires
        // IsEnabled, so sample data can never be requested over existing records.
        OrnekVeriKutusu.IsChecked = !hizmet.VeriVar;
        OrnekVeriKutusu.IsEnabled = !hizmet.VeriVar;
        if (hizmet.VeriVar)
        {
            OrnekVeriAciklama.Text = "Programda kayıtlı veriler bulunduğu için örnek veri eklenmez.";
        }

        _bulut = hizmet.BulutKlasoru;
        if (_bulut is not null)
        {
            BulutKutusu.Content = $"Yedekleri {_bulut.Ad} klasörüne de kopyala (önerilir)";
            BulutAciklama.Text = $"Bilgisayar bozulsa bile verileriniz bulutta güvende olur: {_bulut.Yol}";
            BulutKarti.Visibility = Visibility.Visible;
        }

        // Focuses the first box still to fill: the company box when it is empty, otherwise the
        // name box after a pre-fill.
        Loaded += (_, _) => (string.IsNullOrEmpty(FirmaKutusu.Text) ? FirmaKutusu : AdSoyadKutusu).Focus();
    }

    /// <summary>
    /// Null or whitespace hides the error box, so HataGoster(null) clears a previous error.
    /// </summary>
    public void HataGoster(string? mesaj)
    {
        HataText.Text = mesaj ?? string.Empty;
        HataKutusu.Visibility = string.IsNullOrWhiteSpace(mesaj) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Hata(string mesaj, System.Windows.Controls.Control odak)
    {
        HataGoster(mesaj);
        odak.Focus();
    }

    private void Tamamla_Click(object sender, RoutedEventArgs e)
    {
        var firmaAdi = FirmaKutusu.Text.Trim();
        var yoneticiAdi = AdSoyadKutusu.Text.Trim();
        var kullaniciAdi = KullaniciKutusu.Text.Trim();

        // Lengths are measured after trimming, e.g. " A " becomes "A" (length 1) and is rejected.
        if (firmaAdi.Length < 2)
        {
            Hata($"{_marka.FirmaEtiketi} adını yazın.", FirmaKutusu);
            return;
        }

        if (yoneticiAdi.Length < 3)
        {
            Hata("Adınızı ve soyadınızı yazın.", AdSoyadKutusu);
            return;
        }

        // Only the space character is rejected here; other whitespace inside the name is accepted.
        if (kullaniciAdi.Length < 3 || kullaniciAdi.Contains(' '))
        {
            Hata("Kullanıcı adı en az 3 karakter olmalı ve boşluk içermemelidir.", KullaniciKutusu);
            return;
        }

        // The password is not trimmed. For example, "abcdefgh" fails for lack of a digit and
        // "abcdefg1" passes.
        if (SifreGecersiz(SifreKutusu.Password))
        {
            Hata("Şifre en az 8 karakter olmalı ve en az bir harf ile bir rakam içermelidir.", SifreKutusu);
            return;
        }

        // Runs after the strength check, so two matching weak passwords report the strength
        // message.
        if (SifreKutusu.Password != Sifre2Kutusu.Password)
        {
            Hata("Şifreler birbiriyle aynı değil.", Sifre2Kutusu);
            return;
        }

        // Blank phone and province fields become null, otherwise they are trimmed. Both cloud
        // fields use the same availability-and-ticked condition.
        var bilgi = new KurulumBilgisi
        {
            FirmaAdi = firmaAdi,
            Telefon = string.IsNullOrWhiteSpace(TelefonKutusu.Text) ? null : TelefonKutusu.Text.Trim(),
            Il = string.IsNullOrWhiteSpace(IlKutusu.Text) ? null : IlKutusu.Text.Trim(),
            YoneticiAdi = yoneticiAdi,
            KullaniciAdi = kullaniciAdi,
            Sifre = SifreKutusu.Password,
            OrnekVeri = OrnekVeriKutusu.IsChecked == true && OrnekVeriKutusu.IsEnabled,
            BulutYedegi = _bulut is not null && BulutKutusu.IsChecked == true,
            BulutKlasoru = _bulut is not null && BulutKutusu.IsChecked == true ? _bulut.Yol : null
        };

        // The button stays off during the synchronous service call. The finally block turns it
        // back on for every path, including success and exception.
        TamamlaDugmesi.IsEnabled = false;
        Mouse_Bekle(true);
        try
        {
            // A null result means success; any other string is the message to show.
            var hata = _hizmet.Tamamla(bilgi);
            if (hata is not null)
            {
                HataGoster(hata);
                return;
            }

            Bilgi = bilgi;
            Kapat(true);
        }
        catch (Exception ex)
        {
            HataGoster($"Kurulum tamamlanamadı: {ex.Message}");
        }
        finally
        {
            Mouse_Bekle(false);
            TamamlaDugmesi.IsEnabled = true;
        }
    }

    /// <summary>
    /// Setting the cursor to null drops the local value, so the window's normal cursor returns.
    /// </summary>
    private void Mouse_Bekle(bool bekle) => Cursor = bekle ? Cursors.Wait : null;

    /// <summary>Şifre en az 8 karakter, en az bir harf ve bir rakam içermeli.</summary>
    private static bool SifreGecersiz(string sifre) =>
        sifre.Length < 8 || !sifre.Any(char.IsDigit) || !sifre.Any(char.IsLetter);
}
