/*
 * Shared enumerations for form field spans, notification and message kinds, license state and
 * backup level.
 */
namespace ALMERO.Arayuz;

/// <summary>
/// Values are column counts out of the 12 used by FormIzgarasi.
/// </summary>
public enum AlanGenisligi
{
    Ceyrek = 3,
    Ucte = 4,
    Yarim = 6,
    IkiUcte = 8,
    Tam = 12,
}

/// <summary>
/// Basari and Bilgi are numbered differently than in IletiTuru, so numeric casts between the two
/// enums swap them.
/// </summary>
public enum BildirimTuru
{
    Basari = 0,
    Bilgi = 1,
    Uyari = 2,
    Hata = 3,
}

public enum IletiTuru
{
    Bilgi = 0,
    Basari = 1,
    Uyari = 2,
    Hata = 3,
    Soru = 4,
}

public enum LisansDurumTuru
{
    Deneme = 0,
    Lisansli = 1,
    DenemeBitti = 2,
    LisansBitti = 3,
    Gecersiz = 4,
}

public enum YedekSeviyesi
{
    Iyi = 0,
    Uyari = 1,
    Hata = 2,
    Calisiyor = 3,
}
