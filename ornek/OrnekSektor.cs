using ALMERO.Arayuz;
using ALMERO.Veri;

namespace ALMERO.Ornek;

/// <summary>Örnek sektör: küçük bir oto servis. Tanımı gömülü <c>tanim.json</c>, davranışları
/// <see cref="OrnekDavranis"/> (arayüzsüz) ve <see cref="OrnekArayuz"/>'dedir.</summary>
public sealed class OrnekSektor : ArayuzSektoru
{
    /// <inheritdoc/>
    protected override string TanimMetni() => GomuluKaynak("tanim.json");

    /// <inheritdoc/>
    public override void DavranisKur(Davranis d)
    {
        OrnekDavranis.Kur(d);
        OrnekArayuz.Kur(d);
    }

    /// <inheritdoc/>
    public override string FirmaEtiketi => "Servis adı";

    /// <inheritdoc/>
    public override string? FirmaOrnegi => "Örn. Yıldız Oto Servis";
}
