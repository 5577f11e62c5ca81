/*
 * Builds the calendar, dashboard, report and search views on first read, passing this instance,
 * and reuses the cached instance on later reads.
 */
namespace ALMERO.Veri;

public sealed partial class Uygulama
{
    private Takvim? _takvim;
    private Pano? _pano;
    private Raporlar? _raporlar;
    private Arama? _arama;

    /// <summary>Ajanda (aylık takvim).</summary>
    public Takvim Takvim => _takvim ??= new(this);
    /// <summary>Ana panelin verisi.</summary>
    public Pano Pano => _pano ??= new(this);
    /// <summary>Tanımlı raporlar.</summary>
    public Raporlar Raporlar => _raporlar ??= new(this);
    /// <summary>Genel arama.</summary>
    public Arama Arama => _arama ??= new(this);
}
