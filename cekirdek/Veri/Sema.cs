/*
 * Builds or extends the SQLite schema in one transaction: five fixed system tables with (varlik,
 * kayit_id) indexes, then one table per entity in the definition. Tablo creates a table when it
 * has no columns yet; otherwise it adds only the missing columns, so running Kur again on a grown
 * definition is a migration. SutunVar and SutunTipi apply the same stored-column and type rules
 * that Kur uses.
 */
using Microsoft.Data.Sqlite;

namespace ALMERO.Veri;

/// <summary>Veritabanı şeması: sistem tabloları ve her varlık için bir tablo. Açılışta kurulur, tanım
/// büyüdükçe eksik sütunlar eklenir; hiçbir sütun silinmez.</summary>
internal static class Sema
{
    /// <summary>Her varlık tablosunda alanlardan önce gelen sütunlar.</summary>
    public static readonly string[] SistemSutunlari = ["id", "olusturma", "guncelleme", "olusturan_id"];

    public static void Kur(Db db, ProgramTanimi tanim)
    {
        using var b = db.Baglan();
        // Every statement shares this transaction; if any throws, the transaction is disposed
        // without Commit and none of the changes are kept.
        using var t = b.BeginTransaction();
        Tablo(b, t, "sistem_ayar", [("anahtar", "TEXT PRIMARY KEY"), ("deger", "TEXT")]);
        Tablo(b, t, "sistem_kullanici", [("id", "INTEGER PRIMARY KEY AUTOINCREMENT"), ("kullanici_adi", "TEXT NOT NULL UNIQUE"),
            ("ad", "TEXT"), ("eposta", "TEXT"), ("telefon", "TEXT"), ("rol", "TEXT"), ("aktif", "INTEGER NOT NULL DEFAULT 1"),
            ("sifre", "TEXT"), ("son_giris", "TEXT"), ("olusturma", "TEXT")]);
        Tablo(b, t, "sistem_islem", [("id", "INTEGER PRIMARY KEY AUTOINCREMENT"), ("tarih", "TEXT"), ("kullanici_id", "INTEGER"),
            ("kullanici_ad", "TEXT"), ("islem", "TEXT"), ("varlik", "TEXT"), ("kayit_id", "INTEGER"), ("kayit_ad", "TEXT"), ("ozet", "TEXT")]);
        Tablo(b, t, "sistem_not", [("id", "INTEGER PRIMARY KEY AUTOINCREMENT"), ("varlik", "TEXT"), ("kayit_id", "INTEGER"),
            ("metin", "TEXT"), ("tarih", "TEXT"), ("kullanici_id", "INTEGER"), ("kullanici_ad", "TEXT")]);
        Tablo(b, t, "sistem_ek", [("id", "INTEGER PRIMARY KEY AUTOINCREMENT"), ("varlik", "TEXT"), ("kayit_id", "INTEGER"),
            ("ad", "TEXT"), ("yol", "TEXT"), ("boyut", "INTEGER"), ("tarih", "TEXT"), ("kullanici_id", "INTEGER"), ("kullanici_ad", "TEXT")]);
        Db.Calistir(b, t, "CREATE INDEX IF NOT EXISTS ix_sistem_islem_kayit ON sistem_islem (varlik, kayit_id)");
        Db.Calistir(b, t, "CREATE INDEX IF NOT EXISTS ix_sistem_not_kayit ON sistem_not (varlik, kayit_id)");
        Db.Calistir(b, t, "CREATE INDEX IF NOT EXISTS ix_sistem_ek_kayit ON sistem_ek (varlik, kayit_id)");

        // Entity keys become table names and field keys become column names, so both go through
        // Db.QAd when placed in SQL.
        foreach (var v in tanim.Varliklar.Values)
        {
            // These four columns match SistemSutunlari in order and always come before the
            // definition's fields.
            var sutunlar = new List<(string, string)>
            {
                ("id", "INTEGER PRIMARY KEY AUTOINCREMENT"), ("olusturma", "TEXT"), ("guncelleme", "TEXT"), ("olusturan_id", "INTEGER"),
            };
            // Virtual fields have no column, and a field named like a system column is skipped so
            // the CREATE never lists a name twice.
            foreach (var a in v.Alanlar.Values)
                if (!a.Sanal && !SistemSutunlari.Contains(a.Anahtar)) sutunlar.Add((a.Anahtar, SutunTipi(a.Tip)));
            // The line-item link column is added as INTEGER only when no field of that name
            // already supplies it.
            if (v.KalemBaglanti is { } bag && !v.Alanlar.ContainsKey(bag)) sutunlar.Add((bag, "INTEGER"));
            Tablo(b, t, v.Anahtar, sutunlar);
            // The link column gets an index, named for example ix_kalem_fatura_id for table kalem
            // and link fatura_id.
            if (v.KalemBaglanti is { } k)
                Db.Calistir(b, t, $"CREATE INDEX IF NOT EXISTS {Db.QAd("ix_" + v.Anahtar + "_" + k)} ON {Db.QAd(v.Anahtar)} ({Db.QAd(k)})");
        }
        // Commit runs only after every table and index statement has succeeded.
        t.Commit();
    }

    /// <summary>Varlık tablosunda saklanan bir sütun: sanal olmayan alan, sistem sütunu ya da kalem bağlantısı.</summary>
    public static bool SutunVar(VarlikTanim t, string kolon)
        => SistemSutunlari.Contains(kolon) || kolon == t.KalemBaglanti || t.Alan(kolon) is { Sanal: false };

    /// <summary>Alan tipinin SQLite sütun tipi; sayısal sütunlar doğru sıralansın diye.</summary>
    public static string SutunTipi(string tip) => tip switch
    {
        "sayi" or "evethayir" or "kullanici" or "iliski" => "INTEGER",
        "para" or "ondalik" or "yuzde" => "REAL",
        _ => "TEXT",
    };

    private static void Tablo(SqliteConnection b, SqliteTransaction t, string ad, List<(string Ad, string Tip)> sutunlar)
    {
        // Compared without case because SQLite treats column names that way; an existing "Ad"
        // counts as "ad".
        var mevcut = Db.Satirlar(b, t, $"PRAGMA table_info({Db.QAd(ad)})").Select(r => r.Metin("name")).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (mevcut.Count == 0)
        {
            // A new table gets the full type text, for example INTEGER NOT NULL DEFAULT 1 for
            // aktif.
            Db.Calistir(b, t, $"CREATE TABLE {Db.QAd(ad)} ({string.Join(", ", sutunlar.Select(s => Db.QAd(s.Ad) + " " + s.Tip))})");
            return;
        }
        // ALTER TABLE cannot add PRIMARY KEY or UNIQUE columns; only the plain type is kept.
        foreach (var (sad, tip) in sutunlar.Where(s => !mevcut.Contains(s.Ad)))
            Db.Calistir(b, t, $"ALTER TABLE {Db.QAd(ad)} ADD COLUMN {Db.QAd(sad)} {tip.Split(' ')[0]}");
    }
}
