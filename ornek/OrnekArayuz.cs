/*
 * Builds the example sector's screens as UI element trees filled by direct SQL queries: a daily
 * summary page, a customer account statement, a dashboard card, a note on customer details, and
 * the table view of the debtors report. Kur registers each builder with the Davranis chain, and
 * the engine later calls them with the Uygulama. Gun supplies invariant yyyy-MM-dd strings that
 * the queries compare against date columns. Field values go through Goster, which formats them by
 * the entity's field definition. Clicking a table row opens that row's record through Gezgin.
 */
using System.Globalization;
using System.Windows;
using ALMERO.Arayuz;
using ALMERO.Veri;

namespace ALMERO.Ornek;

/// <summary>Örnek sektörün arayüz öğesi döndüren davranışları: özel sayfalar, pano kartı, müşteri
/// detay eki ve özel raporun görünümü.</summary>
public static class OrnekArayuz
{
    /// <summary>Davranışları kaydeder; özel rapor, <see cref="OrnekDavranis"/>'in veri işlevinin yerine tabloyla gelir.</summary>
    public static void Kur(Davranis d)
    {
        d.Sayfa("gunluk_ozet", (app, _) => GunlukOzet(app))
         .Sayfa("hesap_ozeti", HesapOzeti)
         .PanoOzel(5, AtolyeDurumu)
         .DetayEk("musteri", MusteriEki)
         .Rapor("borclular", (app, _) => BorcluTablosu(app));
    }

    /// <summary>
    /// Invariant culture keeps the digits and separators fixed whatever the user's locale; Gun(0)
    /// is today and Gun(7) a week later.
    /// </summary>
    private static string Gun(int ileri) => DateTime.Today.AddDays(ileri).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static string Goster(Uygulama app, string v, Kayit k, string alan) => Alan.Goster(app.Varlik(v).Alanlar[alan], k[alan], app, k);

    private static object GunlukOzet(Uygulama app)
    {
        // Only payments dated exactly today are summed.
        var tahsilat = Cevir.Ondalik(app.Db.Deger("SELECT SUM(tutar) FROM odeme WHERE tarih = @p0", Gun(0)));
        var acik = app.Db.DegerTam("SELECT COUNT(*) FROM fatura WHERE durum = 'acik'");
        // Open invoices due before today; the count appears as the subtext of the open-invoice
        // box.
        var gecikmis = app.Db.DegerTam("SELECT COUNT(*) FROM fatura WHERE durum = 'acik' AND vade < @p0", Gun(0));
        // BETWEEN is inclusive, so this covers today through seven days ahead, eight days in all.
        // The same list feeds the count box and the table.
        var muayene = app.Db.Satirlar("SELECT * FROM arac WHERE muayene BETWEEN @p0 AND @p1 ORDER BY muayene, id", Gun(0), Gun(7));
        var kutular = Ui.Izgara(new UIElement[]
        {
            Ui.Istatistik("Bugünkü tahsilat", Tr.ParaBicim(tahsilat, "₺"), "para", "yesil"),
            Ui.Istatistik("Açık fatura", acik.ToString(Tr.Kultur), "belge", "turuncu", gecikmis + " gecikmiş",
                () => Gezgin.Liste("fatura", new Dictionary<string, string?> { ["durum"] = "acik" })),
            Ui.Istatistik("Bu hafta muayene", muayene.Count.ToString(Tr.Kultur), "ayar", "mavi"),
        }, 3, 16, 200);
        // The click handler indexes muayene by row position, so the table rows must stay in list
        // order.
        var tablo = Ui.Tablo([new TabloSutunu("Plaka"), new TabloSutunu("Müşteri"), new TabloSutunu("Muayene")],
            muayene.Select(k => (IEnumerable<object?>)[Goster(app, "arac", k, "plaka"), Goster(app, "arac", k, "musteri"), Goster(app, "arac", k, "muayene")]),
            null, i => Gezgin.Ac("arac", muayene[i].Id), "Bu hafta muayenesi olan araç yok.");
        return Ui.Dikey(16, kutular, Ui.Kart(tablo, "Bu haftaki muayeneler"));
    }

    // Opened from a customer (v=musteri) or from an invoice (v=fatura), whose customer is shown.
    private static object HesapOzeti(Uygulama app, SayfaBaglami baglam)
    {
        var id = Cevir.TamVeyaNull(baglam.Parametreler.GetValueOrDefault("id"));
        // For v=fatura&id=12 the customer of invoice 12 is used; if that invoice is missing, mid
        // is null and the empty message is shown.
        var mid = baglam.Parametreler.GetValueOrDefault("v") == "fatura" && id is { } fid ? app.Bul("fatura", fid)?.TamVeyaNull("musteri") : id;
        if (mid is null || app.Bul("musteri", mid.Value) is not { } m)
            return Ui.Bos("Hesap özeti bir müşterinin ya da faturanın kaydından açılır.", "kullanicilar");
        // In short mode each query is limited to 10, so the merged list holds at most 20 rows.
        var sinir = baglam.Parametreler.GetValueOrDefault("mod") == "kisa" ? " LIMIT 10" : "";
        // Invoices are debits and payments are credits. Because OrderByDescending is stable, an
        // invoice comes before a payment with the same date.
        var hareketler = app.Db.Satirlar("SELECT * FROM fatura WHERE musteri = @p0 AND durum <> 'iptal' ORDER BY tarih DESC, id DESC" + sinir, mid)
            .Select(f => (Tarih: Cevir.Tarih(f["tarih"]), Aciklama: "Fatura " + f.Metin("no"), Borc: Cevir.Ondalik(f["toplam"]), Alacak: 0m, V: "fatura", f.Id))
            // Payments only for a user who may read them, as the engine's own lists.
            .Concat((app.Kimlik.Izin("odeme", "oku") ? app.Db.Satirlar("SELECT * FROM odeme WHERE musteri = @p0 ORDER BY tarih DESC, id DESC" + sinir, mid) : [])
                .Select(o => (Tarih: Cevir.Tarih(o["tarih"]), Aciklama: "Tahsilat (" + Goster(app, "odeme", o, "yontem") + ")", Borc: 0m, Alacak: Cevir.Ondalik(o["tutar"]), V: "odeme", o.Id)))
            .OrderByDescending(h => h.Tarih).ToList();
        // Zero shows as blank, so each row fills only its debit or its credit column.
        string Para(decimal d) => d == 0 ? "" : Tr.ParaBicim(d, "₺");
        var tablo = Ui.Tablo([new TabloSutunu("Tarih", false, "Auto"), new TabloSutunu("Açıklama"), new TabloSutunu("Borç", true, "Auto"), new TabloSutunu("Alacak", true, "Auto")],
            hareketler.Select(h => (IEnumerable<object?>)[Tr.TarihBicim(h.Tarih), h.Aciklama, Para(h.Borc), Para(h.Alacak)]),
            null, i => Gezgin.Ac(hareketler[i].V, hareketler[i].Id), "Hareket yok.");
        var icerik = new SayfaIcerigi(Ui.Dikey(16,
            Ui.Izgara(new UIElement[]
            {
                Ui.Istatistik("Bakiye", Goster(app, "musteri", m, "bakiye") is { Length: > 0 } b ? b : Tr.ParaBicim(0, "₺"), "para",
                    Cevir.Ondalik(m["bakiye"]) > 0 ? "turuncu" : "yesil"),
                Ui.Istatistik("Kredi limiti", Tr.ParaBicim(Cevir.Ondalik(m["kredi_limiti"]), "₺"), "kilit", "mavi"),
            }, 2, 16, 200),
            Ui.Kart(tablo, sinir.Length > 0 ? "Son hareketler" : "Hareketler")))
        {
            Baslik = "Hesap özeti: " + app.GorunumAdi("musteri", m),
        };
        // Only users who may write payments get the button, which prefills the customer.
        if (app.Kimlik.Izin("odeme", "yaz"))
            icerik.Aksiyonlar.Add(Ui.Buton("Tahsilat ekle", "ana", "para",
                () => baglam.YeniKayitIslemi?.Invoke("odeme", new Dictionary<string, object?> { ["musteri"] = mid })));
        return icerik;
    }

    private static object AtolyeDurumu(Uygulama app)
    {
        var gecen = app.Db.DegerTam("SELECT COUNT(*) FROM arac WHERE muayene < @p0", Gun(0));
        // Today counts here and not in the past-inspection count, which uses a strict less-than.
        var yakin = app.Db.DegerTam("SELECT COUNT(*) FROM arac WHERE muayene BETWEEN @p0 AND @p1", Gun(0), Gun(30));
        var acik = app.Db.DegerTam("SELECT COUNT(*) FROM fatura WHERE durum = 'acik' AND vade < @p0", Gun(0));
        UIElement Satir(long sayi, string renk, string metin) => Ui.Yatay(8, Ui.Rozet(sayi.ToString(Tr.Kultur), renk, true), Ui.Yazi(metin));
        return Ui.Dikey(10,
            Satir(gecen, "kirmizi", "aracın muayenesi geçti"),
            Satir(yakin, "sari", "aracın muayenesi 30 gün içinde"),
            Satir(acik, "turuncu", "faturanın vadesi geçti"),
            Ui.Baglanti("Araçlara git →", () => Gezgin.Liste("arac")));
    }

    private static object? MusteriEki(Kayit k, Uygulama app)
    {
        var bakiye = Cevir.Ondalik(k["bakiye"]);
        var limit = Cevir.Ondalik(k["kredi_limiti"]);
        // A negative balance means the customer has credit, and that check comes first.
        if (bakiye < 0) return Ui.Uyari($"Müşterinin {Tr.ParaBicim(-bakiye, "₺")} alacağı var.", "bilgi");
        // Applies only when a limit is set; for example, a balance of 1200 against a limit of 1000
        // warns of 200 over.
        if (limit > 0 && bakiye > limit) return Ui.Uyari($"Bakiye kredi limitini {Tr.ParaBicim(bakiye - limit, "₺")} aşıyor.", "uyari", "Kredi limiti");
        // Without read permission on payments, no note is shown.
        if (!app.Kimlik.Izin("odeme", "oku")) return null;
        var son = app.Db.Satir("SELECT tarih, tutar FROM odeme WHERE musteri = @p0 ORDER BY tarih DESC LIMIT 1", k.Id);
        return Ui.Ipucu(son is null ? "Henüz tahsilat yok." : $"Son tahsilat: {Tr.TarihBicim(son["tarih"])} · {Tr.ParaBicim(Cevir.Ondalik(son["tutar"]), "₺")}");
    }

    private static object BorcluTablosu(Uygulama app)
    {
        var liste = OrnekDavranis.Borclular(app);
        // The footer totals the balance of every listed debtor.
        var tablo = Ui.Tablo([new TabloSutunu("Müşteri"), new TabloSutunu("Telefon"), new TabloSutunu("Bakiye", true, "Auto")],
            liste.Select(k => (IEnumerable<object?>)[app.GorunumAdi("musteri", k), Goster(app, "musteri", k, "telefon"), Goster(app, "musteri", k, "bakiye")]),
            ["Toplam", null, Tr.ParaBicim(liste.Sum(k => Cevir.Ondalik(k["bakiye"])), "₺")],
            i => Gezgin.Ac("musteri", liste[i].Id), "Borçlu müşteri yok.");
        return Ui.Kart(tablo, liste.Count.ToString(Tr.Kultur) + " müşteri");
    }
}
