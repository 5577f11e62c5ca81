namespace ALMERO.Arayuz
{
    /// <summary>Grafiklerde gösterilen tek bir veri noktası: etiket, değer, isteğe bağlı tema
    /// renk anahtarı ve fare üstünde gösterilecek tam ipucu metni.</summary>
    public sealed record GrafikNoktasi(string Etiket, double Deger, string? Renk = null, string? Ipucu = null);
}
