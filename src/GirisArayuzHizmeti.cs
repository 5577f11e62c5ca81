/*
 * Connects the login and admin password-reset screens to the app's identity service; both calls
 * return null on success and an error message otherwise. A successful login also stores the
 * trimmed user name as a setting, which SonKullaniciAdi reads back.
 */
using ALMERO.Veri;

namespace ALMERO.Arayuz;

/// <summary>
/// IGirisHizmeti — giriş ve yönetici şifresi sıfırlama ekranları ile
/// ALMERO.Veri.Kimlik köprüsü.
/// </summary>
public sealed class GirisArayuzHizmeti(Uygulama app) : IGirisHizmeti
{
    public string? GirisYap(string kullaniciAdi, string sifre)
    {
        var hata = app.Kimlik.Giris(kullaniciAdi, sifre);
        if (hata == null) app.AyarYaz("son_kullanici_adi", kullaniciAdi.Trim());
        return hata;
    }

    public string? SonKullaniciAdi => app.Ayar("son_kullanici_adi");

    public string FirmaAdi => app.Ayar("firma_adi", string.Empty) ?? string.Empty;

    /// <summary>
    /// Prefers the lowest-id active admin and falls back to the lowest-id admin of any status, so a
    /// reset still finds an account when every admin is inactive.
    /// </summary>
    public string? YoneticiKullaniciAdi
        => app.Db.DegerMetin("SELECT kullanici_adi FROM sistem_kullanici WHERE rol = 'yonetici' AND aktif = 1 ORDER BY id LIMIT 1")
           ?? app.Db.DegerMetin("SELECT kullanici_adi FROM sistem_kullanici WHERE rol = 'yonetici' ORDER BY id LIMIT 1");

    public string? YoneticiSifresiniDegistir(string yeniSifre)
    {
        var ad = YoneticiKullaniciAdi;
        if (ad == null) return "Yönetici hesabı bulunamadı.";
        try
        {
            app.Kimlik.SifreSifirla(ad, yeniSifre);
            return null;
        }
        catch (DogrulamaHatasi h)
        {
            return string.Join(" ", h.Hatalar.Values);
        }
        catch (Hata h)
        {
            return h.Message;
        }
    }
}
