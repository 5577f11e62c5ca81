using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace ALMERO.Lisans;

/// <summary>
/// Güncelleme sunucusundan yeni sürüm denetimi ve kurulum. Sunucu her ürün için
/// <c>&lt;adres&gt;/&lt;ürün kodu&gt;.json</c> bildirimini yayımlar:
/// <c>{"surum": "1.4.0", "boyut": 52400000, "notlar": "…", "adres": "paket/kurulum-1.4.0.exe", "sha256": "…"}</c>;
/// <c>adres</c> bildirim adresine göre göreli de olabilir.
/// </summary>
public sealed class GuncellemeHizmeti
{
    // Used when the setting guncelleme_adresi is empty; a placeholder host under the reserved
    // .example domain.
    private const string VarsayilanAdres = "https://guncelleme.example/";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Güncelleme hizmetini kurar. <paramref name="adres"/> boşsa varsayılan adres kullanılır;
    /// geçersiz adres <see cref="UriFormatException"/> ya da <see cref="ArgumentException"/> fırlatır.</summary>
    public GuncellemeHizmeti(string? urunKodu, Version mevcutSurum, string? adres)
    {
        if (string.IsNullOrWhiteSpace(urunKodu)) throw new ArgumentException("Ürün kodu olmadan güncelleme denetlenemez.", nameof(urunKodu));
        ArgumentNullException.ThrowIfNull(mevcutSurum);
        var taban = new Uri(string.IsNullOrWhiteSpace(adres) ? VarsayilanAdres : adres.Trim().TrimEnd('/') + "/", UriKind.Absolute);
        if (taban.Scheme != Uri.UriSchemeHttp && taban.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("Güncelleme adresi http ya da https ile başlamalı: " + adres, nameof(adres));
        MevcutSurum = mevcutSurum;
        BildirimAdresi = new Uri(taban, Uri.EscapeDataString(urunKodu.Trim()) + ".json");
        Klasor = Path.Combine(KokKlasor, DosyaAdi(urunKodu.Trim()));
    }

    /// <summary>Çalışan sürüm.</summary>
    public Version MevcutSurum { get; }

    /// <summary>Bu ürünün bildirim adresi.</summary>
    public Uri BildirimAdresi { get; }

    /// <summary>Kurulumdan önce beklenen yedek; etiketi alır.</summary>
    public Func<string, Task>? YedekKancasi { get; set; }

    /// <summary>Son denetim gününün ve indirilen paketin tutulduğu klasör
    /// (varsayılanı yerel uygulama verisinde ürünün klasörü).</summary>
    public string Klasor { get; set; }

    /// <summary>İndirilen kurulum dosyasını başlatan adım (varsayılanı kabukla açmak).</summary>
    public Action<string> KurulumuBaslat { get; set; } =
        yol => Process.Start(new ProcessStartInfo(yol) { UseShellExecute = true })?.Dispose();

    private static string KokKlasor
    {
        get
        {
            var yerel = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(string.IsNullOrEmpty(yerel) ? Path.GetTempPath() : yerel, "ALMERO", "Guncelleme");
        }
    }

    /// <summary>Önceki güncellemeden kalan indirilmiş paketleri siler; hata fırlatmaz.</summary>
    public static void EskiSurumuSil()
    {
        try
        {
            foreach (var urun in Directory.EnumerateDirectories(KokKlasor))
            {
                var paket = Path.Combine(urun, "paket");
                if (!Directory.Exists(paket)) continue;
                foreach (var dosya in Directory.EnumerateFiles(paket))
                {
                    try { File.Delete(dosya); }
                    catch (Exception) { /* still held by the installer; removed at a later start */ }
                }
            }
        }
        catch (Exception) { /* nothing to clean or no access */ }
    }

    /// <summary>Sunucuya günde en çok bir kez sorar; yeni sürüm varsa bildirimini, yoksa ya da bugün
    /// zaten sorulduysa null döner.</summary>
    public async Task<GuncellemeBildirimi?> GunlukDenetleAsync()
    {
        var dosya = Path.Combine(Klasor, "son-denetim.txt");
        var bugun = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        try
        {
            if (File.Exists(dosya) && File.ReadAllText(dosya).Trim() == bugun) return null;
            // Recorded before asking, so an unreachable server is asked again tomorrow, not at every start.
            Directory.CreateDirectory(Klasor);
            File.WriteAllText(dosya, bugun);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* asked anyway */ }
        return await DenetleAsync().ConfigureAwait(false);
    }

    /// <summary>Sunucuya hemen sorar (ayarlar ekranındaki "Denetle"); yeni sürüm varsa bildirimini, yoksa
    /// null döner. Sunucuya ulaşılamazsa ya da bildirim bozuksa fırlatır.</summary>
    public async Task<GuncellemeBildirimi?> DenetleAsync()
    {
        using var yanit = await Http.GetAsync(BildirimAdresi).ConfigureAwait(false);
        yanit.EnsureSuccessStatusCode();
        var b = JsonSerializer.Deserialize<Bildirim>(await yanit.Content.ReadAsStringAsync().ConfigureAwait(false), Json);
        if (b?.Surum is null || b.Adres is null || string.IsNullOrWhiteSpace(b.Sha256))
            throw new InvalidDataException("Güncelleme bildirimi eksik.");
        if (Sade(Version.Parse(b.Surum)) <= Sade(MevcutSurum)) return null;
        var paket = new Uri(BildirimAdresi, b.Adres);
        if (paket.Scheme != Uri.UriSchemeHttp && paket.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("Güncelleme paketinin adresi geçersiz.");
        return new GuncellemeBildirimi(b.Surum, b.Boyut, b.Notlar, paket, b.Sha256.Trim());
    }

    /// <summary>Paketi ilerleme bildirerek indirir, SHA-256 özetini denetler, <see cref="YedekKancasi"/>
    /// yedeğini bekler ve kurulumu başlatır. Başarısızlıkta fırlatır.</summary>
    public async Task GuncelleAsync(GuncellemeBildirimi bildirim, IProgress<GuncellemeIlerlemesi> ilerleme)
    {
        ArgumentNullException.ThrowIfNull(bildirim);
        var klasor = Path.Combine(Klasor, "paket");
        Directory.CreateDirectory(klasor);
        var ad = Path.GetFileName(bildirim.PaketAdresi.LocalPath);
        if (string.IsNullOrWhiteSpace(ad) || ad.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            ad = "kurulum-" + DosyaAdi(bildirim.Surum) + ".exe";
        var hedef = Path.Combine(klasor, ad);
        var gecici = hedef + ".indiriliyor";

        ilerleme?.Report(new GuncellemeIlerlemesi("İndiriliyor…", 0));
        try
        {
            string ozet;
            using (var yanit = await Http.GetAsync(bildirim.PaketAdresi, HttpCompletionOption.ResponseHeadersRead))
            {
                yanit.EnsureSuccessStatusCode();
                var toplam = yanit.Content.Headers.ContentLength ?? bildirim.Boyut;
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                await using var kaynak = await yanit.Content.ReadAsStreamAsync();
                await using var yazilan = File.Create(gecici);
                var tampon = new byte[81920];
                long okunan = 0;
                int n;
                while ((n = await kaynak.ReadAsync(tampon)) > 0)
                {
                    await yazilan.WriteAsync(tampon.AsMemory(0, n));
                    hash.AppendData(tampon, 0, n);
                    okunan += n;
                    if (toplam > 0) ilerleme?.Report(new GuncellemeIlerlemesi("İndiriliyor…", Math.Min(1.0, (double)okunan / toplam)));
                }
                ozet = Convert.ToHexString(hash.GetHashAndReset());
            }
            ilerleme?.Report(new GuncellemeIlerlemesi("Paket doğrulanıyor…", 1));
            if (!string.Equals(ozet, bildirim.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("İndirilen paket doğrulanamadı (SHA-256 tutmuyor). Daha sonra yeniden deneyin.");
            File.Move(gecici, hedef, true);
        }
        catch (Exception)
        {
            try { File.Delete(gecici); } catch (Exception) { /* removed at a later start */ }
            throw;
        }

        if (YedekKancasi is { } yedek)
        {
            ilerleme?.Report(new GuncellemeIlerlemesi("Verilerin yedeği alınıyor…", null));
            await yedek("guncelleme");
        }
        ilerleme?.Report(new GuncellemeIlerlemesi("Kurulum başlatılıyor…", 1));
        KurulumuBaslat(hedef);
    }

    // 1.0.0 and 1.0.0.0 count as the same version.
    private static Version Sade(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    private static string DosyaAdi(string ad) => string.Concat(ad.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

    /// <summary>Sunucudaki bildirim dosyasının biçimi.</summary>
    private sealed class Bildirim
    {
        public string? Surum { get; set; }
        public long Boyut { get; set; }
        public string? Notlar { get; set; }
        public string? Adres { get; set; }
        public string? Sha256 { get; set; }
    }
}
