using ALMERO.Lisans;
using ALMERO.Veri;

namespace ALMERO.Arayuz;

/// <summary>
/// Ayar ekranlarına gereken hizmetleri ve geri çağrıları taşıyan nesne.
/// </summary>
public sealed class AyarBaglami {
    /// <summary>Verilmezse <see cref="MarkaBilgisi.Etkin"/> kullanılır.</summary>
    public MarkaBilgisi Marka { get; init; } = MarkaBilgisi.Etkin;

    /// <summary>
    /// Required, so every object initializer must set it; the optional services and callbacks below
    /// may stay null.
    /// </summary>
    public required Uygulama App { get; init; }
    public LisansHizmeti? Lisans { get; init; }
    public OtomatikYedekleyici? Yedekleyici { get; init; }
    public GuncellemeHizmeti? Guncelleme { get; init; }

    /// <summary>
    /// Each callback is optional and null when not supplied, so callers must test for null before
    /// invoking.
    /// </summary>
    public System.Action? YenidenBaslat { get; init; }
    public System.Action? LisansDegisti { get; init; }
    public System.Action? YedekAlindi { get; init; }

    public System.Action<ALMERO.Lisans.GuncellemeBildirimi>? GuncellemeGoster { get; init; }
}
