namespace ALMERO.Veri;

/// <summary>Kayıt formunu kurmak için hazırlanmış veri: başlık, gruplar, ilk değerler ve kalemler.</summary>
public sealed class FormVerisi
{
    public required VarlikTanim Varlik { get; init; }
    /// <summary>Düzenlenen kaydın kimliği; yeni kayıtta null.</summary>
    public long? Id { get; init; }
    /// <summary>Pencere başlığı.</summary>
    public required string Baslik { get; init; }
    /// <summary>İlk değerler (yeni kayıtta varsayılanlar ve ön değerler).</summary>
    public required Kayit Kayit { get; init; }
    /// <summary>Alan grupları, tanım sırasıyla; "" başlıksız gruptur.</summary>
    public required IReadOnlyList<(string Baslik, IReadOnlyList<AlanTanim> Alanlar)> Gruplar { get; init; }
    /// <summary>Kalem ızgarasının sütunları; varlığın kalemi yoksa null.</summary>
    public IReadOnlyList<AlanTanim>? KalemSutunlari { get; init; }
    /// <summary>Kayıtlı kalem satırları ("id" ile).</summary>
    public IEnumerable<Kayit> Kalemler { get; init; } = [];
}

/// <summary>Detay bölmesinin gösterdiği her şey.</summary>
public sealed class KayitDetayi
{
    public required VarlikTanim Varlik { get; init; }
    public required Kayit Kayit { get; init; }
    /// <summary>Görünen ad.</summary>
    public required string Ad { get; init; }
    /// <summary>Düzenleyebilir, dosya ekleyip silebilir.</summary>
    public bool Yazabilir { get; init; }
    public bool Silebilir { get; init; }
    /// <summary>Bu kayıtta ve bu kullanıcıya görünen işlemler.</summary>
    public IReadOnlyList<IslemTanim> Islemler { get; init; } = [];
    /// <summary>Alan bölümleri; "" başlık "&lt;Tekil&gt; bilgileri" olarak gösterilir.</summary>
    public IReadOnlyList<(string Baslik, IReadOnlyList<AlanSatiri> Alanlar)> Bolumler { get; init; } = [];
    public KalemTablosu? Kalemler { get; init; }
    /// <summary>Varlığın detay eki işlevi var.</summary>
    public bool DetayEkVar { get; init; }
    /// <summary>Bu kayda bağlı başka varlıkların kayıtları.</summary>
    public IReadOnlyList<AltListe> AltListeler { get; init; } = [];
    public List<Kayit> Notlar { get; init; } = [];
    /// <summary>Bağlı dosyalar; satırlarda <c>tam_yol</c> ve <c>boyut_metni</c> de vardır.</summary>
    public List<Kayit> Ekler { get; init; } = [];
    /// <summary>Kaydın işlem geçmişi, yeniden eskiye.</summary>
    public IReadOnlyList<Kayit> Gecmis { get; init; } = [];
    public string Olusturma { get; init; } = "";
    public string Olusturan { get; init; } = "";
    public string Guncelleme { get; init; } = "";
}

/// <summary>Detayda bir alanın satırı; KVKK maskesi uygulanmış olarak.</summary>
public sealed record AlanSatiri(AlanTanim Alan, string Etiket, string Metin, object? Deger);

/// <summary>Kalemlerin gösterilecek tablosu (detay ve döküm).</summary>
public sealed class KalemTablosu
{
    public required KalemTanim Tanim { get; init; }
    public required List<AlanTanim> Sutunlar { get; init; }
    public required IReadOnlyList<Kayit> Kayitlar { get; init; }
    /// <summary>Biçimlenmiş hücreler, <see cref="Sutunlar"/> ile hizalı.</summary>
    public required IReadOnlyList<IReadOnlyList<string?>> Satirlar { get; init; }
    /// <summary>Sütun başına toplam metni (toplanmayan sütunda null); hiç toplam yoksa null.</summary>
    public List<string?>? ToplamSatiri { get; init; }
}

/// <summary>Detaydaki bağlı kayıtlar bölümü: başka bir varlığın bu kayda işaret eden kayıtları.</summary>
public sealed class AltListe
{
    public required string Baslik { get; init; }
    /// <summary>Bağlı (alt) varlık.</summary>
    public required VarlikTanim Varlik { get; init; }
    /// <summary>Alt varlığın bu kayda işaret eden ilişki alanı.</summary>
    public required AlanTanim BaglantiAlani { get; init; }
    public required IReadOnlyList<AlanTanim> Sutunlar { get; init; }
    /// <summary>İlk kayıtlar.</summary>
    public required IReadOnlyList<Kayit> Kayitlar { get; init; }
    /// <summary>Bağlı kayıtların tümünün sayısı.</summary>
    public int Toplam { get; init; }
    public bool Ekleyebilir { get; init; }
}

/// <summary>İlişki alanının bir seçeneği.</summary>
public sealed record IliskiSecenegi(long Id, string Ad, Kayit? Kayit = null);

/// <summary>İlişki alanının seçenekleri; <see cref="AramaKipi"/> seçenekler çok olduğunda yazarak aranır demektir.</summary>
public sealed record IliskiListesi(bool AramaKipi, IReadOnlyList<IliskiSecenegi> Secenekler);

/// <summary>Kayıt dökümü (yazdırılan kayıt): bilgi çiftleri, kalemler, toplamlar, uzun metinler.</summary>
public sealed class Dokum
{
    /// <summary>Belge başlığı (varlığın tekil adı).</summary>
    public required string Baslik { get; init; }
    /// <summary>Kaydın görünen adı.</summary>
    public required string Ad { get; init; }
    public required Kayit Kayit { get; init; }
    public IReadOnlyList<(string Etiket, string Metin)> Ciftler { get; init; } = [];
    public KalemTablosu? Kalemler { get; init; }
    /// <summary>Toplam alanları (kalem toplamları ve formüllü para alanları).</summary>
    public IReadOnlyList<(string Etiket, string Metin)> Toplamlar { get; init; } = [];
    public IReadOnlyList<(string Etiket, string Metin)> UzunMetinler { get; init; } = [];
}
