/*
 * A two-step dialog for resetting the administrator password. The first Ileri click checks the
 * entered reset code through the license service, and only on success does _dogrulandi switch the
 * same button to validating and saving the new password through the login service. It closes true
 * with the admin user name in KullaniciAdi, or false on cancel.
 */
using System.Windows;
using System.Windows.Controls;
using ALMERO.Veri;

namespace ALMERO.Arayuz;

/// <summary>Yönetici şifresini unutanın iki adımlı ekranı: önce programı veren firmanın ürettiği tek
/// kullanımlık sıfırlama kodu doğrulanır, ardından yeni şifre belirlenir.</summary>
public partial class SifreSifirlamaPenceresi : AppPencere
{
    private readonly ILisansHizmeti _lisans;
    private readonly IGirisHizmeti _giris;
    /// <summary>
    /// Decides which step Ileri_Click runs; once set, it is not cleared again in this window.
    /// </summary>
    private bool _dogrulandi;

    /// <summary>Başarıyla değiştirilmişse yöneticinin kullanıcı adı; aksi halde null.</summary>
    public string? KullaniciAdi { get; private set; }

    public SifreSifirlamaPenceresi(ILisansHizmeti lisans, IGirisHizmeti giris, MarkaBilgisi? marka = null)
    {
        _lisans = lisans;
        _giris = giris;
        var m = marka ?? MarkaBilgisi.Etkin;
        InitializeComponent();
        EscIleKapat = true;
        Title = m.Ad + " — Şifre Sıfırlama";
        KodText.Text = lisans.BilgisayarKodu;
        AciklamaText.Text = "Güvenliğiniz için şifre sıfırlama, programı aldığınız firmanın vereceği tek kullanımlık kodla yapılır. Kod 3 gün geçerlidir.";
        if (m.DestekSatiri is { } destek) { DestekText.Text = "Destek: " + destek; DestekText.Visibility = Visibility.Visible; }
        // Falls back to "yonetici" when the login service reports no admin user name.
        YeniSifreEtiketi.Text = "“" + (giris.YoneticiKullaniciAdi ?? "yonetici") + "” kullanıcısı için yeni şifre";
        AdimText.Text = "Adım 1 / 2";
        Loaded += (_, _) => KodKutusu.Focus();
    }

    /// <summary>Sıfırlama kodu doğrulandıktan sonra ikinci (yeni şifre) adımını gösterir.</summary>
    public void IkinciAdimiGoster()
    {
        _dogrulandi = true;
        Adim1.Visibility = Visibility.Collapsed;
        Adim2.Visibility = Visibility.Visible;
        IleriDugmesi.Content = "Şifreyi Değiştir";
        SimgeEki.SetAd(IleriDugmesi, "kaydet");
        AdimText.Text = "Adım 2 / 2";
        HataGoster(null);
        YeniSifreKutusu.Focus();
    }

    public void HataGoster(string? mesaj)
    {
        HataText.Text = mesaj ?? string.Empty;
        HataKutusu.Visibility = string.IsNullOrWhiteSpace(mesaj) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Kopyala_Click(object sender, RoutedEventArgs e)
    {
        try { System.Windows.Clipboard.SetText(KodText.Text); Bildirim.Basari("Bilgisayar kodu kopyalandı", null, this); }
        catch (Exception) { }
    }

    private void Ileri_Click(object sender, RoutedEventArgs e)
    {
        if (!_dogrulandi)
        {
            var kod = KodKutusu.Text.Trim();
            if (kod.Length == 0) { HataGoster("Size verilen sıfırlama kodunu yapıştırın."); KodKutusu.Focus(); return; }
            bool gecerli;
            // A throwing validator counts as an invalid code, so the user sees the same message
            // and stays on step one.
            try { gecerli = _lisans.SifirlamaKoduDogrula(kod); }
            catch (Exception) { gecerli = false; }
            if (!gecerli) { HataGoster("Sıfırlama kodu geçersiz veya süresi dolmuş."); return; }
            IkinciAdimiGoster();
            return;
        }

        // Rule check, then match check, then the change itself; each failure focuses the box at
        // fault and stops.
        if (SifreGecersiz(YeniSifreKutusu.Password))
        {
            HataGoster("Şifre en az 8 karakter olmalı ve en az bir harf ile bir rakam içermelidir.");
            YeniSifreKutusu.Focus();
            return;
        }
        if (YeniSifreKutusu.Password != YeniSifre2Kutusu.Password)
        {
            HataGoster("Şifreler birbiriyle aynı değil.");
            YeniSifre2Kutusu.Focus();
            return;
        }
        string? hata;
        // A null result means success; a returned text, or an exception turned into text, is shown
        // and keeps the dialog open.
        try { hata = _giris.YoneticiSifresiniDegistir(YeniSifreKutusu.Password); }
        catch (Exception ex) { hata = "Şifre değiştirilemedi: " + ex.Message; }
        if (hata is not null) { HataGoster(hata); return; }
        KullaniciAdi = _giris.YoneticiKullaniciAdi;
        Kapat(true);
    }

    private void Vazgec_Click(object sender, RoutedEventArgs e) => Kapat(false);

    /// <summary>
    /// "abcdefg1" passes, "abcdefgh" fails for lacking a digit, and "ab1" fails on length;
    /// char.IsLetter accepts letters from any alphabet.
    /// </summary>
    private static bool SifreGecersiz(string sifre) => sifre.Length < 8 || !sifre.Any(char.IsDigit) || !sifre.Any(char.IsLetter);
}
