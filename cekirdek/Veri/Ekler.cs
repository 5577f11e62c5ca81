using System.Globalization;

namespace ALMERO.Veri;

/// <summary>Kayıtlara eklenen dosyalar; dosyalar medya klasörüne kopyalanır.</summary>
public sealed class Ekler
{
    private readonly Uygulama _app;
    internal Ekler(Uygulama app) => _app = app;

    /// <summary>Dosyayı kayda ekler; ekin id'sini döndürür. Kayda yazma yetkisi gerekir.</summary>
    public long Ekle(string v, long id, string dosyaYolu)
    {
        if (!_app.Kimlik.Izin(v, "yaz")) throw new Hata(Kimlik.YetkiYok);
        if (_app.Bul(v, id) == null) throw new Hata("Kayıt bulunamadı.");
        if (!File.Exists(dosyaYolu)) throw new Hata("Dosya bulunamadı.");
        var ad = Path.GetFileName(dosyaYolu);
        var goreli = _app.MedyayaKopyala(dosyaYolu, Path.Combine("ekler", v, id.ToString(CultureInfo.InvariantCulture)));
        var k = _app.Kimlik.Kullanici!;
        var eid = _app.Db.Ekle("sistem_ek", new Dictionary<string, object?>
        {
            ["varlik"] = v, ["kayit_id"] = id, ["ad"] = ad, ["yol"] = goreli, ["boyut"] = new FileInfo(dosyaYolu).Length,
            ["tarih"] = Db.Simdi(), ["kullanici_id"] = k.Id,
            ["kullanici_ad"] = k.MetinVeyaNull("ad") ?? k.Metin("kullanici_adi"),
        });
        _app.KayitEkle("ek", v, id, ad + " eklendi");
        return eid;
    }

    /// <summary>Eki ve dosyasını siler; kayda yazma yetkisi gerekir.</summary>
    public void Sil(long ekId)
    {
        var e = _app.Db.Satir("SELECT * FROM sistem_ek WHERE id = @p0", ekId) ?? throw new Hata("Ek bulunamadı.");
        if (!_app.Kimlik.Izin(e.Metin("varlik"), "yaz")) throw new Hata(Kimlik.YetkiYok);
        _app.Db.Calistir("DELETE FROM sistem_ek WHERE id = @p0", ekId);
        _app.MedyaSil(e.Metin("yol"));
        _app.KayitEkle("ek", e.Metin("varlik"), e.TamVeyaNull("kayit_id"), e.Metin("ad") + " silindi");
    }
}
