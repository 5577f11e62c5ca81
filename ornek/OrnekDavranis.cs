/*
 * Fills in the sample auto-service sector's non-UI behaviour. Kur registers five things: a
 * demo-data loader, two printable documents, a condition on the invoice document, a warranty
 * default for invoice lines and a debtor report. The document methods receive an untyped writer
 * and cast it to BelgeYazici. They send field values through Deger, so empty values print as a
 * dash. OrnekVeri inserts every row inside one Db.Islem call, deriving names, dates and amounts
 * from loop counters and a fixed-seed Random. It keeps a running balance per customer and writes
 * it back at the end.
 */
using ALMERO.Belge;
using ALMERO.Veri;

namespace ALMERO.Ornek;

/// <summary>Örnek sektörün arayüzsüz davranışları: örnek veri, belgeler, belge koşulu, hesaplanan
/// varsayılan ve özel raporun verisi. Yalnız çekirdek türlerini kullanır; testler de bu dosyayı derler.</summary>
public static class OrnekDavranis
{
    /// <summary>Davranışları kaydeder.</summary>
    public static void Kur(Davranis d)
    {
        // The invoice document's condition fails only when the status text is "iptal". The
        // warranty default is computed when a line is created, one year from that day.
        d.Demo(OrnekVeri)
         .Belge("fatura", FaturaBelgesi)
         .Belge("makbuz", MakbuzBelgesi)
         .BelgeKosulu("fatura", (k, _) => k.Metin("durum") != "iptal")
         .Varsayilan("fatura_kalem", "garanti", (_, _) => DateTime.Today.AddYears(1))
         .Rapor("borclular", (app, _) => Borclular(app));
    }

    /// <summary>Bakiyesi artıda olan müşteriler, en borçlu önce.</summary>
    public static List<Kayit> Borclular(Uygulama app)
        => app.Db.Satirlar("SELECT * FROM musteri WHERE bakiye > 0 ORDER BY bakiye DESC, id");

    /// <summary>Fatura: müşteri ve fatura kutuları, kalem tablosu, toplamlar, imzalar.</summary>
    public static void FaturaBelgesi(object yazici, Kayit f, Uygulama app)
    {
        // The writer arrives as object, so anything other than a BelgeYazici throws an
        // InvalidCastException here.
        var b = (BelgeYazici)yazici;
        var t = app.Varlik("fatura");
        string G(string alan) => Deger(t, f, alan, app);
        // The currency symbol comes from the total field's definition and is reused below for the
        // hand-formatted line prices.
        var simge = Alan.ParaSimgesi(t.Alanlar["toplam"], f);

        var kutular = b.Kutular("Sayın", "Fatura bilgileri");
        // The customer box is filled only when the referenced customer row exists; otherwise it
        // keeps just its heading.
        if (app.Bul("musteri", f.Tam("musteri")) is { } m)
        {
            var mt = app.Varlik("musteri");
            kutular[0].Paragraf("**" + Deger(mt, m, "ad", app) + "**");
            kutular[0].Paragraf(Deger(mt, m, "adres", app));
            // Corporate customers show their vkn and everyone else their tckn, under the one
            // combined label.
            kutular[0].TanimTablosu([("VKN/TCKN", Deger(mt, m, m.Metin("tur") == "kurumsal" ? "vkn" : "tckn", app)), ("Telefon", Deger(mt, m, "telefon", app))], 1);
        }
        kutular[1].TanimTablosu([("Fatura No", G("no")), ("Tarih", G("tarih")), ("Vade", G("vade")), ("Durum", G("durum"))], 1);

        var kt = app.Varlik("fatura_kalem");
        // Unit price and amount skip Deger and are formatted from the raw values with the
        // invoice's currency symbol.
        var satirlar = app.Kalemler("fatura", f.Id).Select(k => (IReadOnlyList<string?>)
        [
            Deger(kt, k, "urun", app), Deger(kt, k, "miktar", app),
            Tr.ParaBicim(Cevir.Ondalik(k["birim_fiyat"]), simge), Tr.ParaBicim(Cevir.Ondalik(k["tutar"]), simge),
        ]);
        b.Bolum("Kalemler");
        b.Tablo(["Ürün / hizmet", "Miktar", "Birim fiyat", "Tutar"], satirlar, [1, 2, 3], null, [4f, 1.2f, 1.6f, 1.6f]);
        b.Toplamlar([("Ara toplam", G("ara_toplam")), ("KDV " + G("kdv_orani"), G("kdv")), ("Genel toplam", G("toplam"))]);
        // The raw value decides whether the note block appears, so an invoice without a
        // description gets no empty heading.
        if (f.MetinVeyaNull("aciklama") is not null) b.UzunMetin("Açıklama", G("aciklama"));
        b.Imzalar("Teslim eden", "Teslim alan");
    }

    /// <summary>Tahsilat makbuzu.</summary>
    public static void MakbuzBelgesi(object yazici, Kayit o, Uygulama app)
    {
        var b = (BelgeYazici)yazici;
        var t = app.Varlik("odeme");
        // Six payment fields in a fixed order, each labelled by its definition's Etiket; a key
        // absent from Alanlar throws KeyNotFoundException.
        b.TanimTablosu(new[] { "musteri", "tarih", "tutar", "yontem", "fatura", "aciklama" }.Select(a => (t.Alanlar[a].Etiket, Deger(t, o, a, app))), 2);
        b.Paragraf($"Yukarıda yazılı **{Deger(t, o, "tutar", app)}** tutarındaki ödeme tahsil edilmiştir.");
        b.Imzalar("Ödeyen", "Tahsil eden");
    }

    /// <summary>
    /// The display text is passed through BelgeBicim.Kacis before it goes into strings that also
    /// carry markup, such as the bold customer name; a null or empty result becomes an em dash.
    /// </summary>
    private static string Deger(VarlikTanim t, Kayit k, string alan, Uygulama app)
        => Alan.Goster(t.Alanlar[alan], k[alan], app, k) is { Length: > 0 } s ? BelgeBicim.Kacis(s) : "—";

    /// <summary>
    /// These name pools are indexed by the loop counter modulo their length in OrnekVeri.
    /// </summary>
    private static readonly string[] Adlar = ["Ayşe", "Mehmet", "Zeynep", "Ali", "Elif", "Mustafa", "Fatma", "Emre", "Selin", "Burak", "Deniz", "Hakan"];
    private static readonly string[] Soyadlar = ["Yılmaz", "Kaya", "Demir", "Şahin", "Çelik", "Öztürk", "Aydın", "Arslan", "Doğan", "Kılıç"];
    private static readonly string[] Firmalar = ["Güneş Lojistik", "Mavi Taksi", "Kuzey İnşaat", "Ege Turizm", "Anka Gıda"];
    private static readonly string[] Iller = ["İstanbul", "Ankara", "İzmir", "Bursa", "Antalya"];
    private static readonly (string Marka, string Model)[] Araclar = [("Fiat", "Egea"), ("Renault", "Clio"), ("Ford", "Focus"), ("Toyota", "Corolla"), ("Volkswagen", "Passat")];
    /// <summary>
    /// Product tuples hold code, name, unit and price; AKU-60 is inserted as inactive.
    /// </summary>
    private static readonly (string Kod, string Ad, string Birim, decimal Fiyat)[] Urunler =
    [
        ("BKM-01", "Periyodik bakım", "saat", 1500m), ("YAG-5W30", "Motor yağı 5W-30", "lt", 420m), ("FLT-Y", "Yağ filtresi", "adet", 350m),
        ("FLT-H", "Hava filtresi", "adet", 300m), ("FRN-B", "Fren balatası", "adet", 1250m), ("LST-D", "Lastik değişimi", "adet", 200m),
        ("AKU-60", "Akü 60 Ah", "adet", 2900m), ("EKS-01", "Ekspertiz", "saat", 2500m),
    ];

    /// <summary>Örnek veri: geçmiş, bugün ve ileri tarihli kayıtlar; sekiz aylık faturalar; bir eksi bakiye.</summary>
    public static void OrnekVeri(Uygulama app)
    {
        // With the fixed seed 7, phone, tax, IBAN and score values repeat on every run, while
        // dates still move with today.
        var r = new Random(7);
        var bugun = DateTime.Today;
        var kullanici = app.Kimlik.KullaniciId;
        // usta stays null if the first user can't be saved, and customers' temsilci then falls
        // back to the current user.
        long? usta = null;
        try
        {
            // User creation runs outside the transaction below, so a failure is only logged and
            // the demo data still loads.
            usta = app.Kimlik.KullaniciKaydet(new KullaniciBilgisi { Ad = "Kemal Usta", KullaniciAdi = "usta", Rol = "personel", Sifre = "Demo1234" }, null);
            app.Kimlik.KullaniciKaydet(new KullaniciBilgisi { Ad = "Sevgi Muhasebe", KullaniciAdi = "muhasebe", Rol = "muhasebe", Sifre = "Demo1234" }, null);
        }
        catch (Hata h) { app.GunlukYaz("Örnek kullanıcılar eklenemedi: " + h.Message); }

        app.Db.Islem((b, t) =>
        {
            // Ekle writes the stamp fields into the caller's dictionary, then returns the id from
            // Db.Ekle.
            long Ekle(string tablo, DateTime olusturma, Dictionary<string, object?> d)
            {
                // A time keeps the stored value a full timestamp, like the engine's own.
                if (olusturma.TimeOfDay == TimeSpan.Zero) olusturma = olusturma.AddHours(9);
                d["olusturma"] = olusturma;
                d["guncelleme"] = olusturma;
                d["olusturan_id"] = kullanici;
                return Db.Ekle(b, t, tablo, d);
            }

            // Products are dated a year back, and each keeps its new Id next to its price for the
            // invoice totals.
            var urunler = Urunler.Select(u => (Id: Ekle("urun", bugun.AddYears(-1), new()
            {
                ["kod"] = u.Kod, ["ad"] = u.Ad, ["birim"] = u.Birim, ["fiyat"] = u.Fiyat, ["aktif"] = u.Kod != "AKU-60",
            }), u.Fiyat)).ToList();

            // Follow-up dates: overdue, today, this week, this month and later, then none.
            int[] takip = [-6, -1, 0, 0, 2, 5, 12, 24, 45, 120];
            var musteriler = new List<long>();
            for (var i = 0; i < 60; i++)
            {
                var kurumsal = i % 5 == 3;
                // For i = 3, 3 % 5 == 3 makes the customer corporate and gives Firmalar[0]. For i
                // = 28 it gives Firmalar[5 % 5] with the suffix " 2", because 28 / 25 + 1 = 2, so
                // repeated firms get distinct names.
                var ad = kurumsal ? Firmalar[i / 5 % Firmalar.Length] + (i >= 25 ? " " + (i / 25 + 1) : "")
                    : Adlar[i % Adlar.Length] + " " + Soyadlar[i * 7 % Soyadlar.Length];
                // Registration dates are 11 days apart: i = 0 gives today − 700 and i = 59 gives
                // today − 51.
                var kayit = bugun.AddDays(-700 + i * 11);
                var id = Ekle("musteri", kayit, new()
                {
                    ["no"] = $"M-{i + 1:0000}", ["ad"] = ad, ["tur"] = kurumsal ? "kurumsal" : "bireysel",
                    ["durum"] = i % 17 == 9 ? "kara_liste" : i % 7 == 6 ? "pasif" : "aktif",
                    ["telefon"] = $"05{r.Next(30, 56)}{r.Next(1000000, 9999999)}",
                    ["eposta"] = Tr.KisaAdYap(ad, ".") + "@ornek.example",
                    ["web"] = kurumsal ? "https://" + Tr.KisaAdYap(ad, "-") + ".example" : null,
                    ["il"] = Iller[i % Iller.Length], ["adres"] = $"Atatürk Cad. No: {i + 3}\n{Iller[i % Iller.Length]}",
                    ["plaka"] = $"{34 + i % 5 * 2} {(char)('A' + i % 20)}{(char)('B' + i % 9)} {100 + i * 7}",
                    ["tckn"] = kurumsal ? null : Tckn(r), ["vkn"] = kurumsal ? $"{r.Next(100000, 999999)}{r.Next(1000, 9999)}" : null,
                    ["iban"] = $"TR{r.Next(10, 99)}00062{r.Next(10000000, 99999999)}{r.Next(10000000, 99999999)}0",
                    ["kredi_limiti"] = kurumsal ? 50000m : 5000m, ["iskonto"] = kurumsal ? 7.5m : 0m, ["puan"] = r.Next(0, 500),
                    ["ortalama_km"] = Math.Round((decimal)r.NextDouble() * 30 + 5, 1), ["kayit_tarihi"] = kayit,
                    ["son_gorusme"] = bugun.AddDays(-r.Next(0, 60)).AddHours(9 + r.Next(0, 8)).AddMinutes(r.Next(0, 4) * 15),
                    ["uygun_saat"] = $"{10 + i % 7:00}:00",
                    ["takip_tarihi"] = i < takip.Length ? bugun.AddDays(takip[i]) : null,
                    ["ebulten"] = i % 3 != 0, ["ilgi"] = (i % 4) switch { 0 => "bakim", 1 => "bakim,lastik", 2 => "kaporta", _ => "ekspertiz,bakim" },
                    ["temsilci"] = i % 2 == 0 ? kullanici : usta ?? kullanici,
                    ["referans"] = i > 5 && i % 6 == 0 ? musteriler[i / 6] : null,
                    ["renk"] = i % 3 == 0 ? "#2563eb" : null, ["bakiye"] = 0m,
                });
                // The id is added only after the insert, so the referans index i / 6 always points
                // to an earlier customer; for example, i = 12 refers to musteriler[2].
                musteriler.Add(id);
            }

            // The first customer has a fleet, more cars than a detail sub-list shows.
            int[] muayene = [-20, -3, 0, 1, 4, 6, 10, 18, 29, 60, 200];
            // aracNo counts vehicles across all customers and drives the plate, brand, year, km
            // and inspection date.
            var aracNo = 0;
            // Customer 0 gets 14 cars and every third customer none; the rest get 1 + i % 2 cars,
            // so i = 1 gets 2 and i = 2 gets 1.
            foreach (var (mid, i) in musteriler.Select((m, i) => (m, i)))
                for (var k = 0; k < (i == 0 ? 14 : i % 3 == 0 ? 0 : 1 + i % 2); k++, aracNo++)
                {
                    var (marka, model) = Araclar[aracNo % Araclar.Length];
                    Ekle("arac", bugun.AddDays(-400 + aracNo), new()
                    {
                        ["plaka"] = $"{6 + aracNo % 75:00} {(char)('A' + aracNo % 23)}{(char)('C' + aracNo % 17)} {1000 + aracNo * 13}",
                        ["musteri"] = mid, ["marka"] = marka, ["model"] = model, ["yil"] = 2010 + aracNo % 15,
                        ["km"] = 20000 + aracNo * 3731 % 180000,
                        ["muayene"] = bugun.AddDays(aracNo < muayene.Length ? muayene[aracNo] : 30 + aracNo * 9 % 700),
                    });
                }

            // Eight months of invoices; the older ones are paid, the recent ones open.
            var bakiye = musteriler.ToDictionary(m => m, _ => 0m);
            // sira counts invoices per year, so invoice numbers restart at 0001 when the invoice
            // date crosses into a new year.
            var sira = new Dictionary<int, int>();
            // Only the first eight open invoices use these due-date offsets, with acik recording
            // how many are used; later open ones fall due 30 days after issue.
            int[] vadeler = [-12, -2, 0, 3, 6, 15, 27, 75];
            var acik = 0;
            // There are 120 invoices, one every two days: f = 0 is dated today − 240 and f = 119
            // today − 2.
            for (var f = 0; f < 120; f++)
            {
                var tarih = bugun.AddDays(-240 + f * 2);
                var mid = musteriler[(f * 7 + f / 10) % musteriler.Count];
                // The cancellation test comes first, so f = 5 is "iptal" even though 5 is not a
                // multiple of 3; then invoices older than 45 days, or with f % 3 == 0, count as
                // paid.
                var durum = f % 23 == 5 ? "iptal" : tarih < bugun.AddDays(-45) || f % 3 == 0 ? "odendi" : "acik";
                var vade = durum == "acik" && acik < vadeler.Length ? bugun.AddDays(vadeler[acik++]) : tarih.AddDays(30);
                sira[tarih.Year] = sira.GetValueOrDefault(tarih.Year) + 1;
                var doviz = f % 19 == 4 ? "EUR" : "TRY";
                // Each invoice has 1 + f % 4 lines. For f = 1 the lines are urunler[1] × 2 and
                // urunler[4] × 3, giving 840 + 3750 = 4590, VAT 918 and a total of 5508.
                var kalemler = Enumerable.Range(0, 1 + f % 4).Select(k => (Urun: urunler[(f + k * 3) % urunler.Count], Miktar: 1 + (f + k) % 3)).ToList();
                var araToplam = kalemler.Sum(k => k.Urun.Fiyat * k.Miktar);
                var kdv = Math.Round(araToplam * 0.20m, 2);
                var fid = Ekle("fatura", tarih.AddHours(10), new()
                {
                    ["no"] = $"FT-{tarih.Year}-{sira[tarih.Year]:0000}", ["musteri"] = mid, ["tarih"] = tarih, ["vade"] = vade, ["doviz"] = doviz,
                    ["iskonto"] = 0m, ["ara_toplam"] = araToplam, ["kdv_orani"] = 20m, ["kdv"] = kdv, ["toplam"] = araToplam + kdv, ["durum"] = durum,
                    ["aciklama"] = f % 5 == 0 ? "Servis kabulünde müşteri onayı alındı." : null,
                });
                foreach (var (urun, miktar) in kalemler)
                    Ekle("fatura_kalem", tarih.AddHours(10), new()
                    {
                        ["fatura"] = fid, ["urun"] = urun.Id, ["miktar"] = miktar, ["birim_fiyat"] = urun.Fiyat,
                        ["tutar"] = urun.Fiyat * miktar, ["garanti"] = tarih.AddYears(1),
                    });
                // Cancelled invoices keep their rows but never touch the balance.
                if (durum == "iptal") continue;
                bakiye[mid] += araToplam + kdv;
                if (durum != "odendi") continue;
                // Payment is dated 3 to 22 days after the invoice.
                var odeme = tarih.AddDays(3 + f % 20);
                Ekle("odeme", odeme.AddHours(14), new()
                {
                    ["musteri"] = mid, ["fatura"] = fid, ["tarih"] = odeme, ["tutar"] = araToplam + kdv,
                    ["yontem"] = (f % 3) switch { 0 => "nakit", 1 => "kart", _ => "havale" }, ["aciklama"] = "Fatura ödemesi",
                });
                // Because paid invoices are added and then subtracted, each balance ends as the
                // sum of that customer's open invoices.
                bakiye[mid] -= araToplam + kdv;
            }

            // An advance payment leaves one customer owed money: a negative balance.
            var avans = musteriler[1];
            // The advance equals the current balance plus 2500, so customer 1 ends at exactly
            // −2500.
            var avansTutari = bakiye[avans] + 2500m;
            Ekle("odeme", bugun.AddDays(-4), new()
            {
                ["musteri"] = avans, ["tarih"] = bugun.AddDays(-4), ["tutar"] = avansTutari, ["yontem"] = "havale", ["aciklama"] = "Avans",
            });
            bakiye[avans] -= avansTutari;
            // Balances are written in one pass after all invoices and the advance have been
            // counted.
            foreach (var (mid, tutar) in bakiye)
                Db.Guncelle(b, t, "musteri", mid, new Dictionary<string, object?> { ["bakiye"] = tutar });

            // g counts down from 30, giving 31 days × 2 currencies = 62 rows, oldest first. Each
            // rate is the base plus a sine of g / 4, scaled by 0.35 and rounded to 4 decimals.
            for (var g = 30; g >= 0; g--)
                foreach (var (doviz, taban) in new[] { ("USD", 41.2m), ("EUR", 47.9m) })
                    Ekle("doviz_kuru", bugun.AddDays(-g), new()
                    {
                        ["tarih"] = bugun.AddDays(-g), ["doviz"] = doviz, ["kur"] = taban + Math.Round((decimal)Math.Sin(g / 4.0) * 0.35m, 4),
                    });
            // The lambda must return a value for Db.Islem.
            return 0;
        });
    }

    // A number that passes the T.C. identity checksum.
    private static string Tckn(Random r)
    {
        // The first digit is 1 to 9 and the next eight are 0 to 9. For 1,2,…,9 the tenth digit is
        // (25 × 7 − 20) % 10 = 5; the correction two steps below covers C#'s % returning a
        // negative. The eleventh is (45 + 5) % 10 = 0, giving "12345678950".
        var d = new int[11];
        d[0] = r.Next(1, 10);
        for (var i = 1; i < 9; i++) d[i] = r.Next(0, 10);
        d[9] = ((d[0] + d[2] + d[4] + d[6] + d[8]) * 7 - (d[1] + d[3] + d[5] + d[7])) % 10;
        if (d[9] < 0) d[9] += 10;
        d[10] = d.Take(10).Sum() % 10;
        return string.Concat(d);
    }
}
