using System.Windows;
using ALMERO.Veri;

namespace ALMERO.Arayuz;

/// <summary>
/// Sayfaların kullandığı kayıt işlemleri: yeni, düzenle, sil, yazdır. Yeni ve Düzenle
/// ortak kayıt formunu (KayitFormu) açar; başarılı her işlemden sonra Degisti olayı
/// tetiklenir ve dinleyenler kendilerini yeniler.
/// </summary>
public static class KayitIslemleri
{
    /// <summary>Bir kayıt eklendi/güncellendi/silindi; dinleyenler yerini bulur.</summary>
    public static event EventHandler<(string Varlik, long Id)>? Degisti;

    /// <summary>Açıkken yeni, düzenle, sil ve yazdır işlemleri hiçbir şey yapmaz.</summary>
    public static bool Sessiz { get; set; }

    public static void Duyur(string varlik, long id = 0) => Degisti?.Invoke(null, (varlik, id));

    /// <summary>Kayıt formunun sahibi olacak etkin pencere; yoksa null.</summary>
    private static Window? Sahip() => AppPencere.EtkinPencere();

    /// <summary>Yeni kayıt — kayıt formu açılır; kaydedilirse kaydın Id'si, iptalde null döner.
    /// Kalemli varlıkların kayıtları üst kaydın formundan eklenir.
    /// <paramref name="onDegerler"/> form açılırken alanlara ön-doldurulur.</summary>
    public static long? Yeni(Uygulama app, string v, IReadOnlyDictionary<string, object?>? onDegerler = null)
    {
        if (Sessiz) return null;
        var t = app.Varlik(v);
        // Line-item entities cannot be created on their own; they are added from the parent
        // record's form.
        if (t.KalemUst != null)
        {
            Ileti.Bilgi($"{t.Tekil} kayıtları {app.Varlik(t.KalemUst).Tekil} formundaki kalem tablosundan eklenir.");
            return null;
        }
        KayitFormu kf;
        try { kf = KayitFormu.Olustur(app, v, null, onDegerler); }
        catch (Hata h) { Ileti.Uyari(h.Message); return null; }
        // The window is owned only by a visible active window; a hidden owner could hide the
        // dialog.
        if (Sahip() is { IsVisible: true } sahip) kf.Owner = sahip;
        kf.ShowDialog();
        // Closing the form without saving, or without an id, counts as cancel.
        if (kf.KaydedilenSayisi == 0 || kf.KayitId == null) return null;
        Bildirim.Basari(t.Tekil + (kf.KaydedilenSayisi > 1 ? $" kayıtları kaydedildi ({kf.KaydedilenSayisi})" : " kaydedildi"), app.GorunumAdi(v, kf.KayitId.Value));
        Degisti?.Invoke(null, (v, kf.KayitId.Value));
        return kf.KayitId;
    }

    /// <summary>Düzenleme — kalem kaydında üst kayıt açılır.</summary>
    public static bool Duzenle(Uygulama app, string v, long id)
    {
        if (Sessiz) return false;
        var t = app.Varlik(v);
        // A line item is edited through its parent; if the link field is empty, the item's own
        // form opens.
        if (t.KalemUst != null && t.KalemBaglanti is { } baglanti)
        {
            var kayit = app.Bul(v, id);
            if (kayit?.TamVeyaNull(baglanti) is { } ust) return Duzenle(app, t.KalemUst, ust);
        }
        KayitFormu kf;
        try { kf = KayitFormu.Olustur(app, v, id); }
        catch (Hata h) { Ileti.Uyari(h.Message); return false; }
        if (Sahip() is { IsVisible: true } sahip) kf.Owner = sahip;
        kf.ShowDialog();
        if (kf.KaydedilenSayisi == 0) return false;
        Bildirim.Basari(t.Tekil + " güncellendi", app.GorunumAdi(v, id));
        Degisti?.Invoke(null, (v, id));
        return true;
    }

    /// <summary>Silme — yetki denetlenir ve kullanıcıdan onay alınır.</summary>
    public static bool Sil(Uygulama app, string v, long id)
    {
        if (Sessiz) return false;
        var t = app.Varlik(v);
        // Permission is checked before the confirmation, so a user without rights is never asked.
        if (!app.Kimlik.Izin(v, "sil") || t.Silinemez)
        {
            Ileti.Uyari(t.Silinemez ? $"{t.Tekil} kayıtları silinemez." : "Bu işlem için yetkiniz yok. Yöneticinizle görüşün.");
            return false;
        }
        var ad = app.GorunumAdi(v, id);
        if (!Ileti.SilmeOnayi(ad)) return false;
        try { app.Sil(v, id); }
        catch (Hata h) { Ileti.Uyari(h.Message, "Silinemedi"); return false; }
        Bildirim.Basari(t.Tekil + " silindi", ad);
        Degisti?.Invoke(null, (v, id));
        return true;
    }

    /// <summary>Belge üretip önizle/yazdır (örn. belge: "teklif").</summary>
    public static void Yazdir(Uygulama app, string v, long id, string? belge = null, bool yaziciya = false)
    {
        if (Sessiz) return;
        try
        {
            Mouse.Bekle(true);
            if (yaziciya) BelgeServisi.YaziciyaGonder(app, v, id, belge);
            else BelgeServisi.PdfAc(app, v, id, belge);
        }
        catch (Hata h)
        {
            Ileti.Uyari(h.Message);
        }
        catch (Exception e)
        {
            app.GunlukYaz($"Belge üretilemedi ({v} #{id}, {belge ?? "döküm"}): {e}");
            Ileti.Hata(e, "Belge oluşturulamadı.");
        }
        finally
        {
            Mouse.Bekle(false);
        }
    }

    /// <summary>
    /// Bir işlemi korumalı çalıştırır: doğrulama ya da iş hatası bildirim olarak gösterilir
    /// ve <c>false</c> döner. Kullanım: <c>if (!KayitIslemleri.Dene(app, () =>...)) return;</c>
    /// </summary>
    public static bool Dene(Uygulama app, Action islem)
    {
        try { islem(); return true; }
        catch (DogrulamaHatasi h) { app.Bildir("hata", string.Join(" ", h.Hatalar.Values)); }
        catch (Hata h) { app.Bildir("hata", h.Message); }
        // Errors other than validation and domain errors are not caught and propagate to the
        // caller.
        return false;
    }

    /// <summary>Bekleme imlecini açar/kapatır.</summary>
    private static class Mouse
    {
        public static void Bekle(bool bekle) =>
            System.Windows.Input.Mouse.OverrideCursor = bekle ? System.Windows.Input.Cursors.Wait : null;
    }
}
