/*
 * Holds the brand texts and options as init-only values with defaults, plus two derived views for
 * display. The settable static Etkin is the shared fallback used when a window or panel is given
 * no brand. Windows and panels read it when they are built, so replacing it later does not change
 * views that already exist.
 */
namespace ALMERO.Arayuz;

/// <summary>
/// Giriş ve kurulum ekranlarının tek seferlik kimlik bilgileri.
/// </summary>
public sealed class MarkaBilgisi
{
    public string Ad { get; init; } = "ALMERO Program";
    public string Sektor { get; init; } = "Yönetim Programı";
    public string Baslik { get; init; } = "Tüm kayıtlarınız tek yerde, düzenli ve güvende.";
    public string Renk { get; init; } = "#2563EB";
    public string Simge { get; init; } = "kutu";
    public string Surum { get; init; } = "1.0.0";
    public IReadOnlyList<MarkaMaddesi> Maddeler { get; init; } = [];

    // Kurulum formu
    public string FirmaEtiketi { get; init; } = "Firma";
    public string FirmaOrnegi { get; init; } = "Örn. Yıldız Ticaret";

    // Lisans ekranı
    public string? Slogan { get; init; }
    public string? UrunKodu { get; init; }
    public string? DestekTelefonu { get; init; }
    public string? DestekEposta { get; init; }
    public string DestekAdresi { get; init; } = "https://denizbilisim.example";

    public string Gelistirici => "Deniz Bilişim";

    /// <summary>
    /// Returns at most the first five custom items, e.g. seven become five. With none given, it
    /// returns five built-in items.
    /// </summary>
    public IReadOnlyList<MarkaMaddesi> GosterilecekMaddeler =>
        Maddeler.Count > 0
            ? Maddeler.Take(5).ToList()
            : new[]
            {
                new MarkaMaddesi("liste", "Kayıtlar, arama ve filtreler"),
                new MarkaMaddesi("zil", "Hatırlatmalar ve vade takibi"),
                new MarkaMaddesi("belge", "PDF belgeler ve Excel aktarımı"),
                new MarkaMaddesi("kullanicilar", "Çok kullanıcı ve yetkiler"),
                new MarkaMaddesi("bulut", "Otomatik günlük yedekleme"),
            };

    /// <summary>
    /// Joins whichever of phone and email are not blank: only a phone gives just the phone, both
    /// give "phone  ·  email", and neither gives null.
    /// </summary>
    public string? DestekSatiri
    {
        get
        {
            var parcalar = new[] { DestekTelefonu, DestekEposta }
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .ToList();
            return parcalar.Count == 0 ? null : string.Join("  ·  ", parcalar);
        }
    }

    public static MarkaBilgisi Etkin { get; set; } = new();
}
