namespace ALMERO.Lisans;

/// <summary>Güncelleme sunucusunun bir ürün için yayımladığı yeni sürüm bildirimi.</summary>
/// <param name="Surum">Yeni sürüm (ör. "1.4.0").</param>
/// <param name="Boyut">Paketin bayt cinsinden boyutu; bilinmiyorsa 0.</param>
/// <param name="Notlar">Sürüm notları.</param>
/// <param name="PaketAdresi">Kurulum paketinin adresi.</param>
/// <param name="Sha256">Paketin SHA-256 özeti (onaltılık).</param>
public sealed record GuncellemeBildirimi(string Surum, long Boyut, string? Notlar, Uri PaketAdresi, string Sha256);

/// <summary>Güncellemenin ilerleyişi: durum metni ve varsa 0..1 arası oran.</summary>
/// <param name="Durum">Kullanıcıya gösterilen durum metni.</param>
/// <param name="Oran">0..1 arası ilerleme; null yalnızca metnin değiştiğini söyler.</param>
public sealed record GuncellemeIlerlemesi(string Durum, double? Oran);
