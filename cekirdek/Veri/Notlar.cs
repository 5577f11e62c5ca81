/*
 * Stores notes on a record in the sistem_not table and logs each add or delete through KayitEkle.
 * Adding a note needs read permission on the entity and an existing record. Only the note's author
 * or an administrator may delete it.
 */
namespace ALMERO.Veri;

/// <summary>Kayıtlara yazılan notlar.</summary>
public sealed class Notlar
{
    private readonly Uygulama _app;
    internal Notlar(Uygulama app) => _app = app;

    /// <summary>Not ekler, id'sini döndürür; boş metin için 0. Kaydı görebilen herkes not yazabilir.</summary>
    public long Ekle(string v, long id, string metin)
    {
        // Blank or whitespace text returns 0 before any permission or record check, so 0 means
        // nothing was written.
        if (string.IsNullOrWhiteSpace(metin)) return 0;
        if (!_app.Kimlik.Izin(v, "oku")) throw new Hata(Kimlik.YetkiYok);
        if (_app.Bul(v, id) == null) throw new Hata("Kayıt bulunamadı.");
        var k = _app.Kimlik.Kullanici!;
        var nid = _app.Db.Ekle("sistem_not", new Dictionary<string, object?>
        {
            ["varlik"] = v, ["kayit_id"] = id, ["metin"] = metin.Trim(), ["tarih"] = Db.Simdi(),
            ["kullanici_id"] = k.Id, ["kullanici_ad"] = k.MetinVeyaNull("ad") ?? k.Metin("kullanici_adi"),
        });
        // The log line holds the trimmed text cut to 120 characters, while sistem_not keeps the
        // full trimmed text.
        _app.KayitEkle("not", v, id, Tr.Kisalt(metin.Trim(), 120));
        return nid;
    }

    /// <summary>Kendi notu ya da yönetici.</summary>
    public bool Silebilir(Kayit not) => _app.Kimlik.Yonetici || (_app.Kimlik.KullaniciId is { } id && not.Tam("kullanici_id") == id);

    /// <summary>Notu siler.</summary>
    public void Sil(long notId)
    {
        var not = _app.Db.Satir("SELECT * FROM sistem_not WHERE id = @p0", notId) ?? throw new Hata("Not bulunamadı.");
        if (!Silebilir(not)) throw new Hata("Yalnız kendi notlarınızı silebilirsiniz.");
        _app.Db.Calistir("DELETE FROM sistem_not WHERE id = @p0", notId);
        _app.KayitEkle("not", not.MetinVeyaNull("varlik"), not.TamVeyaNull("kayit_id"), "Not silindi: " + Tr.Kisalt(not.Metin("metin"), 100));
    }
}
