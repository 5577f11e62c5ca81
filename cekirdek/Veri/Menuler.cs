namespace ALMERO.Veri;

/// <summary>Hızlı oluşturma öğesi ("Yeni müşteri"): kabuğun Yeni menüsü ve panonun üst düğmeleri.</summary>
public sealed class HizliOge
{
    /// <summary>"Yeni …" ile başlayan etiket.</summary>
    public string Etiket { get; init; } = "";
    public string? Ikon { get; init; }
    /// <summary>Oluşturulacak kaydın varlığı.</summary>
    public string Varlik { get; init; } = "";
}

public sealed partial class Uygulama
{
    /// <summary>Kullanıcının yeni kayıt ekleyebildiği, hızlı oluşturmaya işaretli üst düzey varlıklar.</summary>
    public IEnumerable<HizliOge> HizliOgeler()
        => Tanim.Varliklar.Values
            .Where(t => t.Hizli && t.KalemUst == null && !t.SaltOkunur && Kimlik.Izin(t.Anahtar, "yaz"))
            .Select(t => new HizliOge { Etiket = t.YeniMetni.Length > 0 ? t.YeniMetni : "Yeni " + Tr.TrKucuk(t.Tekil), Ikon = t.Ikon, Varlik = t.Anahtar })
            .ToList();

    /// <summary>Tanımın menüsü, kullanıcının açamadığı öğeler, kalem varlıkları, tanımsız anahtarlar ve
    /// adresi olmayan bağlantılar çıkarılmış; boş kalan grup da çıkar.</summary>
    public IEnumerable<MenuGrubu> MenuGruplari()
    {
        var gruplar = new List<MenuGrubu>();
        foreach (var g in Tanim.Menu)
        {
            var ogeler = g.Ogeler.Where(o => o.Tur switch
            {
                "varlik" => VarlikVar(o.Anahtar) && Varlik(o.Anahtar).KalemUst == null && Kimlik.Izin(o.Anahtar, "oku"),
                "sayfa" => Tanim.Sayfalar.TryGetValue(o.Anahtar, out var s) && Kimlik.RolIzinli(s.Roller),
                "rapor" => Tanim.Raporlar.TryGetValue(o.Anahtar, out var r) && Raporlar.Erisebilir(r),
                "baglanti" => !string.IsNullOrWhiteSpace(o.Url),
                _ => false,
            }).ToList();
            if (ogeler.Count > 0) gruplar.Add(new MenuGrubu { Grup = g.Grup, Ogeler = ogeler });
        }
        return gruplar;
    }
}
