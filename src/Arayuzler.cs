/*
 * Declares the contracts the interface layer uses to reach its services and screens: search,
 * navigation and record actions, login and administrator password change, updating with progress,
 * first-run setup, report opening and refresh. Only signatures are defined here, with no shared
 * state or call order between them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ALMERO.Arayuz;

public interface IAramaHedefi
{
    void AramaUygula(string metin);
}

public interface IAramaHizmeti
{
    IReadOnlyList<AramaSonucu> Ara(string sorgu);
}

public interface IGezginHedefi
{
    void Ac(string varlik, long id);
    void Liste(string varlik, IReadOnlyDictionary<string, string> filtre);
    void Sayfa(string sayfa, IReadOnlyDictionary<string, string> parametreler);
    /// <summary>
    /// The nullable id lets the caller tell whether creating the record produced a key.
    /// </summary>
    long? YeniKayit(string varlik, IReadOnlyDictionary<string, object> onDegerler);
    bool Duzenle(string varlik, long id);
    void Yazdir(string varlik, long id, string belge, bool yaziciya);
    void Rapor(string rapor);
    void Bildir(string tur, string mesaj);
    void Yenile();
}

public interface IGezinmeHedefi
{
    void Gezinildi(object parametre);
}

public interface IGirisHizmeti
{
    string? GirisYap(string kullaniciAdi, string sifre);
    string? SonKullaniciAdi { get; }
    string FirmaAdi { get; }
    string? YoneticiKullaniciAdi { get; }
    string? YoneticiSifresiniDegistir(string yeniSifre);
}

public interface IGuncellemeHizmeti
{
    /// <summary>
    /// Progress is reported on two separate channels: a numeric value and a textual status line.
    /// </summary>
    Task Guncelle(GuncellemeBilgisi bilgi, IProgress<double> ilerleme, IProgress<string> durum);
}

public interface IKurulumHizmeti
{
    bool VeriVar { get; }
    KurulumBilgisi? MevcutBilgiler { get; }
    BulutKlasoru? BulutKlasoru { get; }
    string? Tamamla(KurulumBilgisi bilgi);
}

public interface IRaporGezginHedefi
{
    void Rapor(string rapor, IReadOnlyDictionary<string, string> parametreler);
}

public interface IYenilenebilir
{
    void Yenile();
}
