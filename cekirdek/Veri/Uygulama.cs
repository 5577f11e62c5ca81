namespace ALMERO.Veri;

/// <summary>Çalışan programın kökü: veri, tanım, kimlik ve bunlara bağlı hizmetler. Her alan kendi
/// parçasını (<c>Uygulama.*.cs</c>) ekler.</summary>
public sealed partial class Uygulama
{
}
