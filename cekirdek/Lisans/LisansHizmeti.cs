using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace ALMERO.Lisans;

/// <summary>
/// Deneme süresi, lisans anahtarı ve şifre sıfırlama kodları. Durum veri kökündeki
/// <c>lisans.json</c> dosyasında tutulur. Anahtar ve kodlar <c>CY1.&lt;içerik&gt;.&lt;imza&gt;</c>
/// biçimindedir: içerik base64url JSON, imza ECDSA P-256 (SHA-256) ve yalnızca programa gömülü
/// açık anahtarla doğrulanır; bunları yalnızca programı satan firma üretebilir.
/// </summary>
public sealed class LisansHizmeti
{
    /// <summary>Deneme süresi (gün).</summary>
    public const int DenemeGunu = 30;

    private const int SifirlamaGunu = 3;
    private const string Onek = "CY1";
    private const string TurLisans = "lisans";
    private const string TurSifirlama = "sifirlama";

    // The vendor's P-256 public key (SubjectPublicKeyInfo, DER). The private half is kept by the
    // vendor only; nothing in the project can sign.
    private const string AcikAnahtar =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEb5Mw6J8Do1Kz11T4cd2MYPd0WMn1C5GdkZdc86ctYI9W4K5/vnSKLL+j2gAvXsAiR6G4h6zc7BamNVkaQodGxg==";

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true,
    };

    private readonly string? _urunKodu;
    private readonly string? _dosya;
    private string? _bilgisayarKodu;

    /// <summary>Veri kökü <paramref name="kok"/> için hizmeti kurar; kök ilk kez açılıyorsa deneme
    /// burada başlar. Hata fırlatmaz: okunamayan durum <see cref="LisansDurumu.Gecersiz"/> olur.</summary>
    public LisansHizmeti(string? urunKodu, string kok)
    {
        _urunKodu = string.IsNullOrWhiteSpace(urunKodu) ? null : urunKodu.Trim();
        try { _dosya = Path.Combine(Path.GetFullPath(kok), "lisans.json"); }
        catch (Exception) { _dosya = null; }
        Durum();
    }

    /// <summary>Satıcıya iletilen kısa bilgisayar kodu (XXXX-XXXX-XXXX); bu bilgisayarda hep aynıdır.</summary>
    public string BilgisayarKodu => _bilgisayarKodu ??= KodHesapla();

    /// <summary>Durumu her çağrıda dosyadan yeniden okur; hata fırlatmaz.</summary>
    public LisansBilgisi Durum()
    {
        try
        {
            var k = Oku();
            if (k?.DenemeBaslangic is not { } baslangic) return Gecersiz();
            if (k.Anahtar is not null)
            {
                var l = Dogrula(k.Anahtar, TurLisans, out _);
                if (l is null) return Gecersiz();
                int? kalan = l.Bitis is { } b ? (b.Date - DateTime.Today).Days : null;
                var bitti = kalan < 0;
                return new LisansBilgisi
                {
                    Durum = bitti ? LisansDurumu.LisansBitti : LisansDurumu.Lisansli,
                    Ozet = bitti ? "Lisans süresi doldu"
                        : l.Bitis is { } son ? $"Lisanslı: {l.Sahip} ({son:dd.MM.yyyy} tarihine kadar)" : $"Lisanslı: {l.Sahip}",
                    LisansKalanGun = kalan is { } g ? Math.Max(g, 0) : null,
                    Sahip = l.Sahip,
                    LisansNo = l.No,
                    Bitis = l.Bitis?.Date,
                };
            }
            var gecen = (DateTime.Today - baslangic.ToLocalTime().Date).Days;
            // A start after today (the clock set back, or the state file edited) leaves no trial days.
            var denemeKalan = gecen < 0 ? 0 : Math.Max(DenemeGunu - gecen, 0);
            return denemeKalan > 0
                ? new LisansBilgisi { Durum = LisansDurumu.Deneme, DenemeKalanGun = denemeKalan, Ozet = $"Deneme sürümü: {denemeKalan} gün kaldı" }
                : new LisansBilgisi { Durum = LisansDurumu.DenemeBitti, Ozet = "Deneme süresi doldu" };
        }
        catch (Exception) { return Gecersiz(); }
    }

    /// <summary>Lisans anahtarını doğrulayıp kaydeder. Başarıda null, yoksa Türkçe hata metni döner;
    /// reddedilen anahtar hiçbir şeyi değiştirmez.</summary>
    public string? Etkinlestir(string anahtar)
    {
        try
        {
            var temiz = Temizle(anahtar);
            var l = Dogrula(temiz, TurLisans, out var hata);
            if (l is null) return hata;
            if (l.Bitis is { } b && b.Date < DateTime.Today) return "Bu anahtarın süresi dolmuş.";
            // An unreadable state file is replaced, since a valid key is enough on its own.
            var k = Oku() is { DenemeBaslangic: not null } eski ? eski : new Kayitli { DenemeBaslangic = DateTime.UtcNow };
            k.Anahtar = temiz;
            Yaz(k);
            return null;
        }
        catch (Exception ex) { return "Anahtar doğrulanamadı: " + ex.Message; }
    }

    /// <summary>Yönetici şifresi sıfırlama kodunu doğrular: satıcı imzalı, bu bilgisayara verilmiş,
    /// en çok 3 günlük ve daha önce kullanılmamış olmalıdır. Geçerli kod kullanılmış sayılır.</summary>
    public bool SifirlamaKoduGecerli(string kod)
    {
        try
        {
            var temiz = Temizle(kod);
            if (Dogrula(temiz, TurSifirlama, out _)?.Tarih is not { } tarih) return false;
            var gecen = DateTime.UtcNow - tarih.ToUniversalTime();
            // A little slack for a clock that runs behind the vendor's.
            if (gecen < TimeSpan.FromHours(-12) || gecen > TimeSpan.FromDays(SifirlamaGunu)) return false;
            var k = Oku();
            if (k?.DenemeBaslangic is null) return false;
            // Recorded by the signed content: an ECDSA signature can be altered without the key.
            var iz = Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(temiz.Split('.')[1])));
            if (k.KullanilanKodlar.Contains(iz)) return false;
            k.KullanilanKodlar.Add(iz);
            Yaz(k);
            return true;
        }
        catch (Exception) { return false; }
    }

    private static LisansBilgisi Gecersiz() => new() { Durum = LisansDurumu.Gecersiz, Ozet = "Lisans bilgisi geçersiz" };

    private static string Temizle(string metin) => string.Concat((metin ?? string.Empty).Where(c => !char.IsWhiteSpace(c)));

    /// <summary>İmzayı, türü, ürünü ve bilgisayarı denetler; geçmezse null ve hata metni.</summary>
    private Icerik? Dogrula(string metin, string tur, out string hata)
    {
        hata = "Anahtar biçimi tanınmadı. Size gönderilen anahtarın tamamını yapıştırın.";
        var p = metin.Split('.');
        if (p.Length != 3 || p[0] != Onek || p[1].Length == 0) return null;
        byte[] veri, imza;
        try { veri = Base64Url.DecodeFromChars(p[1]); imza = Base64Url.DecodeFromChars(p[2]); }
        catch (FormatException) { return null; }
        hata = "Anahtar doğrulanamadı: imza geçersiz.";
        if (imza.Length != 64) return null;
        using (var ec = ECDsa.Create())
        {
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(AcikAnahtar), out _);
            if (!ec.VerifyData(Encoding.ASCII.GetBytes(p[0] + "." + p[1]), imza, HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) return null;
        }
        var ic = JsonSerializer.Deserialize<Icerik>(veri, Json);
        if (ic is null || ic.Tur != tur) { hata = "Bu bir lisans anahtarı değil."; return null; }
        if (!string.Equals(ic.Urun ?? string.Empty, _urunKodu ?? string.Empty, StringComparison.OrdinalIgnoreCase))
        { hata = "Bu anahtar başka bir ürün için verilmiş."; return null; }
        if (Sade(ic.Bilgisayar) != Sade(BilgisayarKodu))
        { hata = "Bu anahtar başka bir bilgisayar için verilmiş. Bilgisayar kodunuzu iletip yeni anahtar isteyin."; return null; }
        return ic;
    }

    private static string Sade(string? kod) => string.Concat((kod ?? string.Empty).Where(char.IsLetterOrDigit)).ToUpperInvariant();

    /// <summary>Durum dosyasını okur; yoksa denemeyi bugünden başlatıp yazar. Bozuksa null.</summary>
    private Kayitli? Oku()
    {
        if (_dosya is null) return null;
        if (!File.Exists(_dosya))
        {
            var yeni = new Kayitli { DenemeBaslangic = DateTime.UtcNow };
            Yaz(yeni);
            return yeni;
        }
        try { return JsonSerializer.Deserialize<Kayitli>(File.ReadAllText(_dosya), Json); }
        catch (JsonException) { return null; }
    }

    private void Yaz(Kayitli k)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_dosya!)!);
        var gecici = _dosya + ".tmp";
        File.WriteAllText(gecici, JsonSerializer.Serialize(k, Json));
        File.Move(gecici, _dosya!, true);
    }

    private static string KodHesapla()
    {
        var ad = Guvenli(() => Environment.MachineName);
        var kimlik = OperatingSystem.IsWindows() ? Guvenli(MakineGuid) : Guvenli(() => File.ReadAllText("/etc/machine-id"));
        var ozet = SHA256.HashData(Encoding.UTF8.GetBytes((ad + "|" + kimlik.Trim()).ToUpperInvariant()));
        // Crockford base32: no I, L, O or U, so the code reads well over the phone.
        const string Alfabe = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        var sayi = BitConverter.ToUInt64(ozet, 0);
        var sb = new StringBuilder(14);
        for (var i = 0; i < 12; i++)
        {
            if (i is 4 or 8) sb.Append('-');
            sb.Append(Alfabe[(int)(sayi & 31)]);
            sayi >>= 5;
        }
        return sb.ToString();
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string MakineGuid()
    {
        // The 64-bit view, so a 32-bit process reads the same value.
        using var taban = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var k = taban.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return k?.GetValue("MachineGuid") as string ?? string.Empty;
    }

    private static string Guvenli(Func<string> oku)
    {
        try { return oku() ?? string.Empty; }
        catch (Exception) { return string.Empty; }
    }

    /// <summary>lisans.json içeriği.</summary>
    private sealed class Kayitli
    {
        public DateTime? DenemeBaslangic { get; set; }
        public string? Anahtar { get; set; }
        public List<string> KullanilanKodlar { get; set; } = [];
    }

    /// <summary>İmzalı anahtar ya da sıfırlama kodunun içeriği.</summary>
    private sealed class Icerik
    {
        public string? Tur { get; set; }
        public string? Urun { get; set; }
        public string? Bilgisayar { get; set; }
        public string? Sahip { get; set; }
        public string? No { get; set; }
        public DateTime? Bitis { get; set; }
        public DateTime? Tarih { get; set; }
    }
}
