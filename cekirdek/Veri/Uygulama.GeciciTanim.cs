namespace ALMERO.Veri;

// Temporary stand-ins so the definition model compiles before the core area lands its own
// members; this file is deleted as soon as main has them.
public sealed partial class Uygulama
{
    /// <summary>Geçici.</summary>
    public string GorunumAdi(string v, long id) => throw new NotImplementedException();
    /// <summary>Geçici.</summary>
    public string KullaniciAdi(long? id) => throw new NotImplementedException();
}

/// <summary>Geçici.</summary>
public sealed class SayfaBaglami
{
}
