using System.Globalization;

namespace ALMERO.Veri;

/// <summary>Kayıtlara eklenen dosyalar; dosyalar medya klasörüne kopyalanır.</summary>
public sealed class Ekler
{
    private readonly Uygulama _app;
    internal Ekler(Uygulama app) => _app = app;

    /// <summary>Kaydın ekleri, en yeni önce; her satırda <c>tam_yol</c> ve <c>boyut_metni</c> de var.</summary>
    public List<Kayit> Listele(string v, long id)
    {
        var liste = _app.Db.Satirlar("SELECT * FROM sistem_ek WHERE varlik = @p0 AND kayit_id = @p1 ORDER BY id DESC", v, id);
        foreach (var e in liste)
        {
            e["tam_yol"] = Path.GetFullPath(Path.Combine(_app.Yollar.MedyaKlasoru, e.Metin("yol")));
            e["boyut_metni"] = BoyutMetni(e.Tam("boyut"));
        }
        return liste;
    }

    /// <summary>Dosyayı kayda ekler; ekin id'sini döndürür. Kayda yazma yetkisi gerekir.</summary>
    public long Ekle(string v, long id, string dosyaYolu)
    {
        if (!_app.Kimlik.Izin(v, "yaz")) throw new Hata("Bu işlem için yetkiniz yok. Yöneticinizle görüşün.");
        if (_app.Bul(v, id) == null) throw new Hata("Kayıt bulunamadı.");
        if (!File.Exists(dosyaYolu)) throw new Hata("Dosya bulunamadı.");
        var ad = Path.GetFileName(dosyaYolu);
        var goreli = _app.MedyayaKopyala(dosyaYolu, Path.Combine("ekler", v, id.ToString(CultureInfo.InvariantCulture)));
        var k = _app.Kimlik.Kullanici!;
        var eid = _app.Db.Ekle("sistem_ek", new Dictionary<string, object?>
        {
            ["varlik"] = v, ["kayit_id"] = id, ["ad"] = ad, ["yol"] = goreli, ["boyut"] = new FileInfo(dosyaYolu).Length,
            ["tarih"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), ["kullanici_id"] = k.Id,
            ["kullanici_ad"] = k.MetinVeyaNull("ad") ?? k.Metin("kullanici_adi"),
        });
        _app.KayitEkle("ek", v, id, ad + " eklendi");
        return eid;
    }

    /// <summary>Eki ve dosyasını siler; kayda yazma yetkisi gerekir.</summary>
    public void Sil(long ekId)
    {
        var e = _app.Db.Satir("SELECT * FROM sistem_ek WHERE id = @p0", ekId) ?? throw new Hata("Ek bulunamadı.");
        if (!_app.Kimlik.Izin(e.Metin("varlik"), "yaz")) throw new Hata("Bu işlem için yetkiniz yok. Yöneticinizle görüşün.");
        _app.Db.Calistir("DELETE FROM sistem_ek WHERE id = @p0", ekId);
        _app.MedyaSil(e.Metin("yol"));
        _app.KayitEkle("ek", e.Metin("varlik"), e.TamVeyaNull("kayit_id"), e.Metin("ad") + " silindi");
    }

    /// <summary>"12 bayt", "3,4 KB", "1,2 MB".</summary>
    internal static string BoyutMetni(long bayt) => bayt switch
    {
        < 1024 => bayt.ToString(Tr.Kultur) + " bayt",
        < 1024 * 1024 => (bayt / 1024m).ToString("0.#", Tr.Kultur) + " KB",
        _ => (bayt / (1024m * 1024m)).ToString("0.#", Tr.Kultur) + " MB",
    };
}
