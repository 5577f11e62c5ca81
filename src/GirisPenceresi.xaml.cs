/*
 * A sign-in dialog that checks a user name and password through the sign-in service. On success it
 * records the user in GirisYapanKullanici and closes. Failures are counted, and after the third
 * one the message points to password recovery. Recovery is offered only when a license service and
 * an administrator user name are both present. It opens a password-reset dialog and pre-fills the
 * user name it returns.
 */
using System.Windows;

namespace ALMERO.Arayuz;

/// <summary>Kullanıcı adı + şifre ile kimlik doğrulama penceresi (çok kullanıcılı kurulum).</summary>
public partial class GirisPenceresi : AppPencere
{
    private readonly IGirisHizmeti _giris;
    private readonly ILisansHizmeti? _lisans;
    private readonly MarkaBilgisi _marka;
    /// <summary>
    /// Failed attempts during this window's lifetime. It is never reset, not even after a
    /// successful password reset.
    /// </summary>
    private int _hataSayisi;

    /// <summary>Başarıyla doğrulanan kullanıcı adı; iptalde null.</summary>
    public string? GirisYapanKullanici { get; private set; }

    public GirisPenceresi(IGirisHizmeti giris, ILisansHizmeti? lisans = null, MarkaBilgisi? marka = null)
    {
        _giris = giris;
        _lisans = lisans;
        _marka = marka ?? MarkaBilgisi.Etkin;
        InitializeComponent();
        Title = _marka.Ad + " — Giriş";

        MarkaAlani.Marka = _marka;
        SelamText.Text = Bicim.Selamlama();
        FirmaText.Text = string.IsNullOrWhiteSpace(giris.FirmaAdi)
            ? "Devam etmek için giriş yapın"
            : giris.FirmaAdi + "  •  devam etmek için giriş yapın";
        if (lisans == null)
        {
            LisansKutusu.Visibility = Visibility.Collapsed;
        }
        else
        {
            LisansText.Text = lisans.Durum.Ozet;
        }
        // The forgot-password link needs both the license service and a configured administrator
        // user name. Unuttum_Click also re-checks the license service.
        UnuttumDugmesi.Visibility = lisans != null && giris.YoneticiKullaniciAdi != null
            ? Visibility.Visible
            : Visibility.Collapsed;
        KullaniciKutusu.Text = giris.SonKullaniciAdi ?? string.Empty;

        Loaded += (_, _) =>
        {
            if (string.IsNullOrEmpty(KullaniciKutusu.Text))
            {
                KullaniciKutusu.Focus();
            }
            else
            {
                // When the last user name is pre-filled, the focus goes straight to the password
                // box.
                SifreKutusu.Focus();
            }
        };
    }

    public void HataGoster(string? mesaj)
    {
        HataText.Text = mesaj ?? string.Empty;
        // Null or whitespace hides the error box, so HataGoster(null) clears any earlier error.
        HataKutusu.Visibility = string.IsNullOrWhiteSpace(mesaj) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Giris_Click(object sender, RoutedEventArgs e)
    {
        string kullanici = KullaniciKutusu.Text.Trim();
        if (kullanici.Length == 0)
        {
            HataGoster("Kullanıcı adınızı yazın.");
            KullaniciKutusu.Focus();
            return;
        }

        string? hata;
        try
        {
            // GirisYap returns null on success and an error text otherwise. A thrown exception is
            // turned into the same kind of error text.
            hata = _giris.GirisYap(kullanici, SifreKutusu.Password);
        }
        catch (Exception ex)
        {
            hata = "Giriş yapılamadı: " + ex.Message;
        }
        if (hata != null)
        {
            _hataSayisi++;
            string mesaj = hata;
            // The recovery hint is added from the third failure onward, and only if the link is
            // actually visible.
            if (_hataSayisi >= 3 && UnuttumDugmesi.Visibility == Visibility.Visible)
            {
                mesaj += " Şifrenizi unuttuysanız yöneticinize başvurun veya “Şifremi unuttum” bağlantısını kullanın.";
            }
            HataGoster(mesaj);
            SifreKutusu.Clear();
            SifreKutusu.Focus();
            return;
        }

        GirisYapanKullanici = kullanici;
        Kapat(true);
    }

    private void Unuttum_Click(object sender, RoutedEventArgs e)
    {
        if (_lisans == null)
        {
            return;
        }
        SifreSifirlamaPenceresi pencere = new(_lisans, _giris, _marka) { Owner = this };
        if (pencere.ShowDialog() != true)
        {
            return;
        }
        // Keeps the typed name when the reset dialog returns no user name.
        KullaniciKutusu.Text = pencere.KullaniciAdi ?? KullaniciKutusu.Text;
        SifreKutusu.Clear();
        HataGoster(null);
        SifreKutusu.Focus();
        Bildirim.Basari("Şifre değiştirildi", "Yeni şifrenizle giriş yapabilirsiniz.", this);
    }
}
