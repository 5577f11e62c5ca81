namespace ALMERO.Arayuz;

/// <summary>
/// Bir seçenek kümesinin her ögesi: kaydedilen değer, gösterilen etiket,
/// isteğe bağlı renk ve açıklama.
/// </summary>
public sealed record SecimOgesi(
    string Deger,
    string Etiket,
    string? Renk = null,
    string? Aciklama = null)
{
    /// <summary>
    /// Lists and combo boxes that show the record directly display the label, not the stored value.
    /// </summary>
    public override string ToString() => Etiket;
}
