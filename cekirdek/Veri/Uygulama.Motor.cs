namespace ALMERO.Veri;

public sealed partial class Uygulama
{
    private Motor? _motor;

    /// <summary>Kayıt motoru: form, kaydetme, detay, döküm, ilişkiler.</summary>
    public Motor Motor => _motor ??= new(this);
}
