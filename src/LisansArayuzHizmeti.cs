/*
 * Adapts the licensing service to the UI contract. It maps the service's state into the UI's
 * LisansDurumu and passes machine code, activation and reset-code checks straight through.
 */
using System.Globalization;
using Lh = ALMERO.Lisans.LisansHizmeti;
using Ld = ALMERO.Lisans.LisansDurumu;

namespace ALMERO.Arayuz;

/// <summary>
/// ILisansHizmeti — ALMERO.Lisans.LisansHizmeti'ni arayüze bağlayan uygulayıcı.
/// </summary>
public sealed class LisansArayuzHizmeti(Lh lisans) : ILisansHizmeti
{
    public Lh Lisans { get; } = lisans;

    public LisansDurumu Durum
    {
        get
        {
            var b = Lisans.Durum();
            // Any state other than licensed, trial or trial-ended becomes LisansBitti; remaining
            // days come from the trial count during a trial and from the license count otherwise.
            return new LisansDurumu
            {
                Tur = b.Durum switch
                {
                    Ld.Lisansli => LisansDurumTuru.Lisansli,
                    Ld.Deneme => LisansDurumTuru.Deneme,
                    Ld.DenemeBitti => LisansDurumTuru.DenemeBitti,
                    _ => LisansDurumTuru.LisansBitti,
                },
                KullanilabilirMi = b.Kullanilabilir,
                Ozet = b.Ozet,
                KalanGun = b.Durum == Ld.Deneme ? b.DenemeKalanGun : b.LisansKalanGun,
                Sahip = b.Sahip,
                LisansNo = b.LisansNo,
                BitisTarihi = b.Bitis,
            };
        }
    }

    public string BilgisayarKodu => Lisans.BilgisayarKodu;

    public string Etkinlestir(string anahtar) => Lisans.Etkinlestir(anahtar);

    public bool SifirlamaKoduDogrula(string kod) => Lisans.SifirlamaKoduGecerli(kod);

    public string? AfisMetni()
    {
        var b = Lisans.Durum();
        // A banner appears for every trial and for a license with 0 to 30 days left: 12 gives
        // "Lisans: 12 gün kaldı", while 45 or a null count gives null.
        return b.Durum switch
        {
            Ld.Deneme => $"Deneme: {b.DenemeKalanGun.ToString(CultureInfo.InvariantCulture)} gün kaldı",
            Ld.Lisansli when b.LisansKalanGun is { } kalan and >= 0 and <= 30
                => $"Lisans: {kalan.ToString()} gün kaldı",
            _ => null,
        };
    }
}
