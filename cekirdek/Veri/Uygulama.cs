using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;

namespace ALMERO.Veri;

/// <summary>Çalışan programın kökü: veri, tanım, kimlik ve bunlara bağlı hizmetler. Her alan kendi
/// parçasını (<c>Uygulama.*.cs</c>) ekler.</summary>
public sealed partial class Uygulama : IDisposable
{
    private readonly Sektor _sektor;
    private readonly ConcurrentQueue<Bildirim> _bildirimler = new();

    private Uygulama(Sektor sektor, VeriYollari yollar)
    {
        _sektor = sektor;
        Yollar = yollar;
        Tanim = sektor.Tanim;
        Davranis = new Davranis();
        sektor.DavranisKur(Davranis);
        Db = new Db(yollar.VeritabaniDosyasi);
        Kimlik = new Kimlik(this);
        Notlar = new Notlar(this);
        Ekler = new Ekler(this);
        Firma = new FirmaAyarlari(this);
    }

    /// <summary>Veri kökündeki veritabanını açar (yoksa oluşturur) ve şemayı tanıma göre tamamlar.
    /// <paramref name="sifirla"/> doğruysa önce veritabanı ile medya klasörü silinir.</summary>
    public static Uygulama Ac(Sektor sektor, VeriYollari yollar, bool sifirla)
    {
        if (sifirla)
        {
            new Db(yollar.VeritabaniDosyasi).Birak();
            foreach (var ek in new[] { "", "-wal", "-shm" })
                if (File.Exists(yollar.VeritabaniDosyasi + ek)) File.Delete(yollar.VeritabaniDosyasi + ek);
            if (Directory.Exists(yollar.MedyaKlasoru)) Directory.Delete(yollar.MedyaKlasoru, true);
        }
        yollar.Olustur();
        var app = new Uygulama(sektor, yollar);
        try { Sema.Kur(app.Db, app.Tanim); }
        catch { app.Dispose(); throw; }
        return app;
    }

    /// <summary>Bağlantı havuzunu boşaltır; dosya bundan sonra silinebilir, geri yüklenebilir.</summary>
    public void Dispose() => Db.Birak();

    /// <summary>Program tanımı.</summary>
    public ProgramTanimi Tanim { get; }
    /// <summary>Sektörün markası.</summary>
    public Marka Marka => _sektor.Marka;
    /// <summary>Sektörün davranış kancaları.</summary>
    public Davranis Davranis { get; }
    public VeriYollari Yollar { get; }
    public Db Db { get; }
    public Kimlik Kimlik { get; }
    public Notlar Notlar { get; }
    public Ekler Ekler { get; }
    /// <summary>Belgelerde kullanılan firma bilgileri (ayarlardan).</summary>
    public FirmaAyarlari Firma { get; }

    // ---- Kurulum ----------------------------------------------------------

    /// <summary>İlk kurulum yapılmış.</summary>
    public bool Kurulu => Ayar("kurulum_tarihi") != null;

    /// <summary>İlk kurulum: firma adı, ilk yönetici, istenirse örnek veriler. Oturum açmaz.</summary>
    public void Kur(KurulumBilgisi b)
    {
        if (Kurulu) throw new Hata("Program zaten kurulmuş.");
        var hatalar = new Dictionary<string, string>();
        if (string.IsNullOrWhiteSpace(b.Firma)) hatalar["firma"] = "Firma adını yazın.";
        if (string.IsNullOrWhiteSpace(b.YoneticiAd)) hatalar["ad"] = "Yöneticinin adını yazın.";
        Kimlik.AdDenetle(b.KullaniciAdi, hatalar);
        Kimlik.SifreDenetle(b.Sifre, "sifre", hatalar);
        if (hatalar.Count > 0) throw new DogrulamaHatasi(hatalar);

        AyarYaz("firma_adi", b.Firma.Trim());
        if (!string.IsNullOrWhiteSpace(b.Telefon) && string.IsNullOrWhiteSpace(Ayar("firma_telefon"))) AyarYaz("firma_telefon", b.Telefon.Trim());
        long id = Kimlik.YoneticiOlustur(b.YoneticiAd.Trim(), b.KullaniciAdi, b.Sifre);
        // The install date is written before the sample data, so a failing sample run still leaves
        // a usable installation instead of a second setup that clashes with the stored admin.
        AyarYaz("kurulum_tarihi", Db.Simdi());
        if (b.Demo && Davranis.DemoFn is { } demo)
            Kimlik.Adina(id, () => demo(this));
    }

    // ---- Ayarlar ----------------------------------------------------------

    /// <summary>Ayar değeri; yoksa <c>null</c>.</summary>
    public string? Ayar(string anahtar) => Db.DegerMetin("SELECT deger FROM sistem_ayar WHERE anahtar = @p0", anahtar);

    /// <summary>Ayar değeri; yoksa ya da boşsa <paramref name="varsayilan"/>.</summary>
    public string Ayar(string anahtar, string varsayilan) => Ayar(anahtar) is { Length: > 0 } d ? d : varsayilan;

    /// <summary>Ayarı yazar (<c>null</c> siler). Oturum açıkken ayar ekranının değişiklikleri geçmişe yazılır.</summary>
    public void AyarYaz(string anahtar, string? deger)
    {
        var eski = Ayar(anahtar);
        if (eski == deger) return;
        if (deger == null) Db.Calistir("DELETE FROM sistem_ayar WHERE anahtar = @p0", anahtar);
        else Db.Calistir("INSERT INTO sistem_ayar (anahtar, deger) VALUES (@p0, @p1) ON CONFLICT(anahtar) DO UPDATE SET deger = excluded.deger", anahtar, deger);
        // The theme and "last …" bookkeeping keys (son_kullanici_adi, posta_son_…) are not user
        // setting changes. Values are not logged, as some are secrets.
        if (Kimlik.Girisli && anahtar != "tema" && !anahtar.Contains("son_", StringComparison.Ordinal))
            KayitEkle("ayar", null, null, anahtar + " değiştirildi");
    }

    /// <summary>"1", "true", "evet" doğru; yoksa <paramref name="varsayilan"/>.</summary>
    public bool AyarBool(string anahtar, bool varsayilan)
        => Ayar(anahtar) is { Length: > 0 } d ? d.Trim().ToLowerInvariant() is "1" or "true" or "evet" : varsayilan;

    /// <summary>Tamsayı ayar; yoksa ya da sayı değilse <paramref name="varsayilan"/>.</summary>
    public long AyarTam(string anahtar, long varsayilan)
        => long.TryParse(Ayar(anahtar), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : varsayilan;

    // ---- Günlük ve bildirimler -------------------------------------------

    /// <summary>Program günlüğüne yazar; hata fırlatmaz.</summary>
    public void GunlukYaz(string mesaj) => Gunluk.Yaz(Yollar.GunlukDosyasi, mesaj);

    /// <summary>Bildirim kuyruğa eklendi.</summary>
    public event EventHandler? Bildirildi;

    /// <summary>Arayüze bir bildirim gönderir; her iş parçacığından çağrılabilir.</summary>
    public void Bildir(string tur, string mesaj)
    {
        _bildirimler.Enqueue(new Bildirim(tur, mesaj));
        Bildirildi?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Kuyruktaki bildirimleri verir ve kuyruğu boşaltır.</summary>
    public IEnumerable<Bildirim> BildirimleriAl()
    {
        var liste = new List<Bildirim>();
        while (_bildirimler.TryDequeue(out var b)) liste.Add(b);
        return liste;
    }

    // ---- Dosyalar ---------------------------------------------------------

    /// <summary>Seçilen dosyayı medya klasörüne kopyalar; alana yazılacak (köke göreli) yolu döndürür.</summary>
    public string? DosyaKaydet(string secilenYol, string varlik, AlanTanim alan)
    {
        if (string.IsNullOrWhiteSpace(secilenYol)) return null;
        if (!File.Exists(secilenYol)) throw new Hata("Dosya bulunamadı: " + Path.GetFileName(secilenYol));
        var uzanti = Path.GetExtension(secilenYol).TrimStart('.').ToLowerInvariant();
        if (AlanUzantilari(alan) is { } izinli && !izinli.Contains(uzanti, StringComparer.OrdinalIgnoreCase))
            throw new Hata("Bu alana yalnız şu dosya türleri eklenebilir: " + string.Join(", ", izinli));
        return MedyayaKopyala(secilenYol, Path.Combine(varlik, alan.Anahtar));
    }

    /// <summary>Kayıtlı dosya değerinin tam yolu; dosya yoksa <c>null</c>.</summary>
    public string? DosyaYolu(string? kayitliDeger)
    {
        if (string.IsNullOrWhiteSpace(kayitliDeger)) return null;
        try
        {
            var yol = Path.IsPathRooted(kayitliDeger) ? kayitliDeger : Path.GetFullPath(Path.Combine(Yollar.MedyaKlasoru, kayitliDeger));
            return File.Exists(yol) ? yol : null;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }

    /// <summary>Dosya alanına izin verilen uzantılar (noktasız); <c>null</c> varsayılan belge süzgeci.</summary>
    public static IReadOnlyList<string>? AlanUzantilari(AlanTanim a)
        => a.Uzantilar is { Count: > 0 } u ? u.Select(x => x.Trim().TrimStart('.').ToLowerInvariant()).Where(x => x.Length > 0).ToList() : null;

    /// <summary>Dosyayı medya klasöründe <paramref name="altKlasor"/> altına benzersiz adla kopyalar; medyaya göreli yolu döndürür.</summary>
    internal string MedyayaKopyala(string kaynak, string altKlasor)
    {
        var ad = Path.GetFileName(kaynak);
        var goreli = Path.Combine(altKlasor, Guid.NewGuid().ToString("N")[..8] + "_" + ad);
        var hedef = Path.Combine(Yollar.MedyaKlasoru, goreli);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(hedef)!);
            File.Copy(kaynak, hedef);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new Hata("Dosya kopyalanamadı: " + ad + " (" + ex.Message + ")");
        }
        return goreli.Replace('\\', '/');
    }

    /// <summary>Medya klasöründeki bir dosyayı siler; hata vermez.</summary>
    internal void MedyaSil(string? goreli)
    {
        if (DosyaYolu(goreli) is not { } yol || !yol.StartsWith(Yollar.MedyaKlasoru, StringComparison.Ordinal)) return;
        try { File.Delete(yol); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { GunlukYaz("Dosya silinemedi: " + yol + " " + ex.Message); }
    }

    /// <summary>Veritabanı bağlantısı; liste aramasında kullanılan <c>trkucuk</c> işlevi tanımlı.</summary>
    internal SqliteConnection AramaBaglantisi()
    {
        var b = Db.Baglan();
        b.CreateFunction("trkucuk", (object? s) => s is null or DBNull ? null : Tr.TrKucuk(Cevir.Metin(s)), isDeterministic: true);
        return b;
    }
}
