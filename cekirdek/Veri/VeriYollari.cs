namespace ALMERO.Veri;

/// <summary>Veri kökü ve altındaki dosya/klasör yolları.</summary>
public sealed class VeriYollari
{
    /// <summary>Verilen kökü tam yola çevirerek kullanır.</summary>
    public VeriYollari(string kok) => Kok = Path.GetFullPath(kok);

    /// <summary>Veri kökü (normalleştirilmiş tam yol).</summary>
    public string Kok { get; }

    /// <summary>SQLite veritabanı dosyası.</summary>
    public string VeritabaniDosyasi => Path.Combine(Kok, "veri.db");

    /// <summary>Ekler ile dosya/resim alanlarının kopyalandığı klasör.</summary>
    public string MedyaKlasoru => Path.Combine(Kok, "medya");

    /// <summary>Yedeklerin yazıldığı klasör.</summary>
    public string YedekKlasoru => Path.Combine(Kok, "yedekler");

    /// <summary>Üretilen PDF belgelerinin klasörü (çağıran oluşturur).</summary>
    public string BelgelerKlasoru => Path.Combine(Kok, "belgeler");

    /// <summary>Ekran görüntüsü kipinin çıktı klasörü.</summary>
    public string EkranGoruntuleriKlasoru => Path.Combine(Kok, "ekran-goruntuleri");

    /// <summary>Program günlüğü.</summary>
    public string GunlukDosyasi => Path.Combine(Kok, "gunluk.txt");

    /// <summary>Kök ile medya klasörünü oluşturur.</summary>
    public VeriYollari Olustur()
    {
        Directory.CreateDirectory(Kok);
        Directory.CreateDirectory(MedyaKlasoru);
        return this;
    }

    /// <summary><c>--veri &lt;dizin&gt;</c> ya da <c>--veri=&lt;dizin&gt;</c>; yoksa <c>null</c>.</summary>
    public static string? VeriArgumani(string[]? args)
    {
        if (args == null) return null;
        for (int i = 0; i < args.Length; i++)
        {
            var a = args[i];
            if (a.StartsWith("--veri=", StringComparison.OrdinalIgnoreCase))
                return a[7..].Trim().Trim('"') is { Length: > 0 } d ? d : null;
            if (a.Equals("--veri", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                return args[i + 1].Trim().Trim('"') is { Length: > 0 } d ? d : null;
        }
        return null;
    }

    /// <summary>Argümandaki kök, yoksa yerel uygulama verisi altında <paramref name="asciiAd"/>.</summary>
    public static VeriYollari Coz(string asciiAd, string[]? args)
        => new(VeriArgumani(args) ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), asciiAd));
}
