/*
 * Writes and reads the operation history in sistem_islem. Both KayitEkle overloads build their row
 * through IslemSatiri, which stamps the time and the signed-in user and stores the record's
 * display name as it reads at write time. The first overload writes on its own and sends SQLite
 * failures to the log; the second reads and writes inside the caller's connection and transaction.
 * IslemGecmisi turns a filter into a parameterised WHERE, counts, pages and returns rows by
 * descending id, and IslemAdi turns operation codes into Turkish labels.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace ALMERO.Veri;

public sealed partial class Uygulama
{
    /// <summary>İşlem geçmişine oturumdaki kullanıcı adına bir satır yazar. Yazılamazsa günlüğe not düşer.</summary>
    public void KayitEkle(string islem, string? varlik, long? kayitId, string? ozet)
    {
        // Only SqliteException is caught; a Hata or any other exception from the name lookup still
        // reaches the caller.
        try
        {
            // The name is looked up only for a defined entity and a positive id; otherwise
            // kayit_ad is stored as null.
            var ad = varlik != null && kayitId is > 0 && VarlikVar(varlik) ? GorunumAdi(varlik, kayitId.Value) : null;
            Db.Ekle("sistem_islem", IslemSatiri(islem, varlik, kayitId, ozet, ad));
        }
        catch (SqliteException ex) { GunlukYaz("İşlem geçmişine yazılamadı (" + islem + "): " + ex.Message); }
    }

    /// <summary>Açık bir transaction içinde geçmiş satırı yazar (kaydı yazan transaction'ın kilidini beklememek için).</summary>
    public void KayitEkle(SqliteConnection b, SqliteTransaction t, string islem, string? varlik, long? kayitId, string? ozet)
    {
        string? ad = null;
        // The row is read through the caller's transaction, so changes made earlier in it are
        // visible; a missing row leaves the name null rather than "Tekil #id".
        if (varlik != null && kayitId is > 0 && VarlikVar(varlik)
            && Db.Satirlar(b, t, $"SELECT * FROM {Db.QAd(varlik)} WHERE id = @p0", kayitId.Value).FirstOrDefault() is { } k)
            ad = GorunumAdi(varlik, k);
        Db.Ekle(b, t, "sistem_islem", IslemSatiri(islem, varlik, kayitId, ozet, ad));
    }

    /// <summary>
    /// With nobody signed in the user name is ""; KullaniciAdi skips such rows when it falls back
    /// to this table.
    /// </summary>
    internal Dictionary<string, object?> IslemSatiri(string islem, string? varlik, long? kayitId, string? ozet, string? kayitAd) => new()
    {
        ["tarih"] = Db.Simdi(),
        ["kullanici_id"] = Kimlik.KullaniciId,
        ["kullanici_ad"] = Kimlik.Kullanici is { } k ? k.MetinVeyaNull("ad") ?? k.Metin("kullanici_adi") : "",
        ["islem"] = islem, ["varlik"] = varlik, ["kayit_id"] = kayitId, ["kayit_ad"] = kayitAd, ["ozet"] = ozet,
    };

    /// <summary>Süzülmüş, en yeni önce, sayfalanmış işlem geçmişi.</summary>
    public ListeSonucu IslemGecmisi(IslemGecmisiFiltresi f)
    {
        var kosul = new List<string>();
        var p = new List<object?>();
        // Each call appends the value and returns its zero-based placeholder (first @p0, then
        // @p1); the same list feeds both the count and the page query.
        string P(object? d) { p.Add(d); return "@p" + (p.Count - 1).ToString(CultureInfo.InvariantCulture); }
        if (!string.IsNullOrEmpty(f.Islem)) kosul.Add("islem = " + P(f.Islem));
        if (!string.IsNullOrEmpty(f.Varlik)) kosul.Add("varlik = " + P(f.Varlik));
        if (f.KullaniciId is { } kid) kosul.Add("kullanici_id = " + P(kid));
        // Dates are compared as the first ten characters of text, so both bounds are whole
        // inclusive days.
        if (!string.IsNullOrEmpty(f.Bas)) kosul.Add("substr(tarih, 1, 10) >= " + P(f.Bas));
        if (!string.IsNullOrEmpty(f.Bit)) kosul.Add("substr(tarih, 1, 10) <= " + P(f.Bit));
        if (!string.IsNullOrWhiteSpace(f.Arama))
        {
            var s = f.Arama.Trim();
            // One pattern parameter serves both LIKE clauses; the text is Turkish-lowercased and
            // escaped, so "%50" searches for the literal "%50".
            var desen = P("%" + ListeSorgusu.Kacir(Tr.TrKucuk(s)) + "%");
            var veya = $"trkucuk(ozet) LIKE {desen} ESCAPE '\\' OR trkucuk(kayit_ad) LIKE {desen} ESCAPE '\\'";
            // "#42" or "42" also matches kayit_id 42; the '#' is dropped only for this numeric
            // test.
            if (long.TryParse(s.TrimStart('#'), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) veya += " OR kayit_id = " + P(n);
            kosul.Add("(" + veya + ")");
        }
        var where = kosul.Count == 0 ? "" : " WHERE " + string.Join(" AND ", kosul);
        // The LIKE clauses call trkucuk, which exists only on this kind of connection.
        using var b = AramaBaglantisi();
        // The total is counted over the same WHERE before paging, so Sayfala can clamp the
        // requested page.
        int toplam = (int)Cevir.Tam(Db.Satirlar(b, null, "SELECT COUNT(*) AS n FROM sistem_islem" + where, p.ToArray())[0]["n"]);
        var (sayfa, sayfaSayisi, limit) = Sayfala(toplam, f.Adet, f.Sayfa);
        var sql = "SELECT * FROM sistem_islem" + where + " ORDER BY id DESC" + limit;
        return new ListeSonucu { Satirlar = Db.Satirlar(b, null, sql, p.ToArray()), Toplam = toplam, Sayfa = sayfa, SayfaSayisi = sayfaSayisi };
    }

    /// <summary>İşlem kodunun Türkçe adı; varlık verilirse o varlığın tekil adıyla ("Müşteri eklendi").</summary>
    public string IslemAdi(string islem, string? varlik = null)
    {
        var tekil = varlik != null && VarlikVar(varlik) ? Varlik(varlik).Tekil : null;
        // With a known entity, other codes reuse the generic table without the entity, e.g.
        // "yedek" gives "<Tekil>: Yedekleme".
        if (tekil != null)
            return islem switch
            {
                "ekle" => tekil + " eklendi",
                "guncelle" => tekil + " güncellendi",
                "sil" => tekil + " silindi",
                "not" => tekil + " notu",
                "ek" => tekil + " dosya eki",
                "ice" => tekil + " içe aktarıldı",
                "disa" => tekil + " dışa aktarıldı",
                _ => tekil + ": " + IslemAdi(islem),
            };
        // Codes missing here are returned unchanged.
        return islem switch
        {
            "ekle" => "Ekleme",
            "guncelle" => "Güncelleme",
            "sil" => "Silme",
            "giris" => "Giriş",
            "cikis" => "Çıkış",
            "ayar" => "Ayar değişikliği",
            "ice" => "İçe aktarma",
            "disa" => "Dışa aktarma",
            "yedek" => "Yedekleme",
            "geri_yukle" => "Geri yükleme",
            "ek" => "Dosya eki",
            "not" => "Not",
            _ => islem,
        };
    }
}
