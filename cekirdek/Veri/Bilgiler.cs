namespace ALMERO.Veri;

/// <summary>Kuyruktaki bir bildirim. <see cref="Tur"/>: "hata", "uyari", "bilgi"; diğerleri başarı sayılır.</summary>
public sealed record Bildirim(string Tur, string Mesaj);

/// <summary>İlk kurulumun bilgileri (<see cref="Uygulama.Kur"/>).</summary>
public sealed class KurulumBilgisi
{
    public string Firma { get; init; } = "";
    public string YoneticiAd { get; init; } = "";
    public string KullaniciAdi { get; init; } = "";
    public string Sifre { get; init; } = "";
    public string? Telefon { get; init; }
    /// <summary>Örnek veriler yüklensin.</summary>
    public bool Demo { get; init; }
}

/// <summary>Kullanıcı formundan gelen bilgiler (<see cref="Kimlik.KullaniciKaydet"/>).</summary>
public sealed class KullaniciBilgisi
{
    public string Ad { get; init; } = "";
    public string KullaniciAdi { get; init; } = "";
    public string Eposta { get; init; } = "";
    public string Telefon { get; init; } = "";
    /// <summary>Rol anahtarı; boş olabilir.</summary>
    public string Rol { get; init; } = "";
    public bool Aktif { get; init; } = true;
    /// <summary>Yeni şifre; güncellemede boşsa değişmez.</summary>
    public string Sifre { get; init; } = "";
}

/// <summary>Özel sayfa ve özel raporun bağlamı: parametreler ve arayüze geri dönüş işlemleri.</summary>
public sealed class SayfaBaglami
{
    public SayfaBaglami(IReadOnlyDictionary<string, string?>? parametreler = null)
    {
        if (parametreler != null)
            foreach (var (a, d) in parametreler) Parametreler[a] = d;
    }

    /// <summary>Sayfa parametreleri ("k", "v", "id", "bas", "bit" …).</summary>
    public Dictionary<string, string?> Parametreler { get; } = new(StringComparer.Ordinal);

    /// <summary>Sayfayı yeniden çizer.</summary>
    public Action? YenileIslemi { get; set; }
    /// <summary>Bir kaydı açar: varlık, id.</summary>
    public Action<string, long>? AcIslemi { get; set; }
    /// <summary>Bildirim gösterir: tür, ileti.</summary>
    public Action<string, string>? BildirIslemi { get; set; }
    /// <summary>Yeni kayıt formu açar: varlık, ön değerler.</summary>
    public Action<string, IReadOnlyDictionary<string, object?>?>? YeniKayitIslemi { get; set; }
    /// <summary>Sayfayı barındıran denetim.</summary>
    public object? Ek { get; set; }
}

/// <summary>Varlık listesi isteği: arama, süzgeçler, sıralama, sayfa.</summary>
public sealed class ListeIstegi
{
    /// <summary>Arama alanlarında (yoksa kayıt no'da) aranan metin.</summary>
    public string? Arama { get; set; }
    /// <summary>"alan" artan, "-alan" azalan; <c>null</c> varsayılan sıra.</summary>
    public string? Siralama { get; set; }
    /// <summary>1'den başlayan sayfa.</summary>
    public int Sayfa { get; set; } = 1;
    /// <summary>Sayfa boyu; 0 tüm satırlar.</summary>
    public int Adet { get; set; }
    /// <summary>alan → değer; <c>alan__bas</c>/<c>alan__bit</c> tarih aralığı; değer <c>__bos</c> boş demektir.</summary>
    public Dictionary<string, string> Filtreler { get; } = new(StringComparer.Ordinal);
    /// <summary>Ek VE koşulu (eşitlik).</summary>
    public Kosul? EkKosul { get; set; }
}

/// <summary>Sayfalanmış liste sonucu (varlık listesi ve işlem geçmişi).</summary>
public sealed class ListeSonucu
{
    public List<Kayit> Satirlar { get; init; } = [];
    /// <summary>Süzülmüş toplam satır sayısı.</summary>
    public int Toplam { get; init; }
    /// <summary>Aralığa çekilmiş sayfa.</summary>
    public int Sayfa { get; init; } = 1;
    /// <summary>En az 1.</summary>
    public int SayfaSayisi { get; init; } = 1;
    /// <summary>id → satır zemin rengi (palet adı).</summary>
    public IReadOnlyDictionary<long, string> SatirRenkleri { get; init; } = new Dictionary<long, string>();
    /// <summary>Alan → süzülmüş tüm kayıtlar üzerinden toplam; satırları farklı para birimli alanın toplamı yoktur.</summary>
    public IReadOnlyDictionary<string, decimal> Toplamlar { get; init; } = new Dictionary<string, decimal>();
    /// <summary>Alan → döviz alanlı para toplamının, satırların ortak para biriminden simgesi.</summary>
    public IReadOnlyDictionary<string, string> ToplamSimgeleri { get; init; } = new Dictionary<string, string>();
    /// <summary>Listelenen varlık; işlem geçmişinde <c>null</c>.</summary>
    public string? Varlik { get; init; }

    /// <summary>Alan toplamının biçimli metni ("1.234,56 ₺").</summary>
    public string ToplamMetni(string alan, Uygulama app)
    {
        if (!Toplamlar.TryGetValue(alan, out var d)) return "";
        var a = Varlik == null ? null : app.Varlik(Varlik).Alan(alan);
        return a?.Tip == "para" ? Tr.ParaBicim(d, ToplamSimgeleri.GetValueOrDefault(alan) ?? a.Simge ?? "₺") : Tr.SayiBicim(d, a?.EtkinBasamak ?? 0);
    }
}

/// <summary>İşlem geçmişi süzgeci.</summary>
public sealed class IslemGecmisiFiltresi
{
    /// <summary>Özet, kayıt adı ya da kayıt no'da aranır.</summary>
    public string? Arama { get; set; }
    public string? Islem { get; set; }
    public string? Varlik { get; set; }
    public long? KullaniciId { get; set; }
    /// <summary>"yyyy-MM-dd", dahil.</summary>
    public string? Bas { get; set; }
    /// <summary>"yyyy-MM-dd", dahil.</summary>
    public string? Bit { get; set; }
    public int Sayfa { get; set; } = 1;
    public int Adet { get; set; } = 100;
}
