namespace ALMERO.Lisans;

/// <summary>Lisansın o anki durumu.</summary>
public enum LisansDurumu
{
    Deneme,
    Lisansli,
    DenemeBitti,
    LisansBitti,
    Gecersiz,
}

/// <summary><see cref="LisansHizmeti.Durum"/> sonucunun bir anlık görüntüsü.</summary>
public sealed class LisansBilgisi
{
    /// <summary>Durumun türü.</summary>
    public LisansDurumu Durum { get; init; }

    /// <summary>Program açılabilir mi: süren deneme ya da geçerli lisans.</summary>
    public bool Kullanilabilir => Durum is LisansDurumu.Deneme or LisansDurumu.Lisansli;

    /// <summary>Kısa durum metni.</summary>
    public string Ozet { get; init; } = string.Empty;

    /// <summary>Denemenin kalan günü (deneme dışında 0).</summary>
    public int DenemeKalanGun { get; init; }

    /// <summary>Süreli lisansın kalan günü; süresiz lisansta ve lisans yokken null.</summary>
    public int? LisansKalanGun { get; init; }

    /// <summary>Lisans sahibi.</summary>
    public string? Sahip { get; init; }

    /// <summary>Lisans numarası.</summary>
    public string? LisansNo { get; init; }

    /// <summary>Lisansın bitiş günü; null süresiz demektir.</summary>
    public DateTime? Bitis { get; init; }
}
