using ALMERO.Ornek;
using ALMERO.Veri;

namespace ALMERO.Testler;

/// <summary>Testlerin sektörü: örnek sektörün tanımı (bağlı <c>ornek/tanim.json</c>) ve arayüzsüz davranışları.</summary>
public sealed class TestSektoru : Sektor
{
    /// <inheritdoc/>
    protected override string TanimMetni() => GomuluKaynak("tanim.json");

    /// <inheritdoc/>
    public override void DavranisKur(Davranis d) => OrnekDavranis.Kur(d);
}
