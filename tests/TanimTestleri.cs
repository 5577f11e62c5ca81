/*
 * Tests reading the sector definition: the sample tanim.json loads with its derived values,
 * behaviours are found by key, broken patches report their JSON path, comments and trailing commas
 * are accepted, fields display and parse by type, copies stay independent and masking works, and
 * the sample data gives every screen content. MetinSektoru feeds any text as the definition, and
 * Yamala merges a patch into the sample.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ALMERO.Belge;
using ALMERO.Ornek;
using ALMERO.Veri;
using Xunit;

namespace ALMERO.Testler;

public class TanimTestleri
{
    /// <summary>
    /// A Sektor whose definition text is the constructor argument.
    /// </summary>
    private sealed class MetinSektoru(string metin) : Sektor
    {
        protected override string TanimMetni() => metin;
    }

    private static string OrnekMetin()
    {
        // The sample definition is read from the test assembly's "tanim.json" resource.
        using var akis = typeof(TestSektoru).Assembly.GetManifestResourceStream("tanim.json")!;
        return new StreamReader(akis).ReadToEnd();
    }

    [Fact]
    public void OrnekTanimOkunurVeTuretilenlerDolar()
    {
        var sektor = new TestSektoru();
        var t = sektor.Tanim;
        Assert.Equal("AtolyeDefteri", sektor.Marka.AsciiAd);
        Assert.Equal("yonetici", t.Roller.Keys.First());
        // Entities keep definition order.
        Assert.Equal(["musteri", "arac", "urun", "fatura", "fatura_kalem", "odeme", "doviz_kuru"], t.Varliklar.Keys);

        var musteri = t.Varliklar["musteri"];
        // The plain entity carries every field type, in definition order.
        Assert.Equal(TanimOkuyucu.AlanTurleri.Order(), musteri.Alanlar.Values.Select(a => a.Tip).Distinct().Order());
        Assert.Equal("no", musteri.Alanlar.Keys.First());
        // Each field knows the entity that owns it.
        Assert.All(musteri.Alanlar.Values, a => Assert.Equal("musteri", a.SahipVarlik));
        Assert.Equal(["aktif", "pasif", "kara_liste"], musteri.Alan("durum")!.Secenekler!.Keys);
        Assert.True(musteri.Alan("tckn")!.RolKisitli);

        var fatura = t.Varliklar["fatura"];
        var kalem = t.Varliklar["fatura_kalem"];
        // The line-item entity points to its parent fatura through the fatura field.
        Assert.Equal(("fatura", "fatura"), (kalem.KalemUst, kalem.KalemBaglanti));
        Assert.Null(fatura.KalemUst);
        Assert.Equal("tutar", fatura.Alan("ara_toplam")!.ToplamKaynak);
        Assert.True(fatura.Alan("ara_toplam")!.FormdaSaltOkunur);
        // Assert.Same: the default is the FnIsareti.Ornek marker object, not a value.
        Assert.Same(FnIsareti.Ornek, kalem.Alan("garanti")!.Varsayilan);
        // A JSON integer default is read as long.
        Assert.Equal(1L, kalem.Alan("miktar")!.Varsayilan);
        // Decimal places per field: miktar 0, toplam 2, iskonto 1.
        Assert.Equal((0, 2, 1), (kalem.Alan("miktar")!.EtkinBasamak, fatura.Alan("toplam")!.EtkinBasamak, musteri.Alan("iskonto")!.EtkinBasamak));

        Assert.Equal([0, 1, 2, 3, 4, 5], t.Pano.Select(p => p.Sira));
        Assert.NotNull(t.Pano[5].Fn);
        // Menu items without a title take the target's title and icon.
        var ilk = t.Menu[0].Ogeler.First();
        Assert.Equal(("Müşteriler", "kullanicilar"), (ilk.Baslik, ilk.Ikon));
        Assert.Equal("kisa", musteri.Islemler[0].Parametre!["mod"]);
    }

    [Fact]
    public void OrnekDavranislarAnahtariylaBulunur()
    {
        var d = new Davranis();
        new TestSektoru().DavranisKur(d);
        Assert.NotNull(d.DemoFn);
        Assert.NotNull(d.RaporFn("borclular"));
        Assert.Null(d.RaporFn("ciro"));
        var kosul = d.BelgeKosuluFn("fatura")!;
        Assert.True(kosul(new Kayit { ["durum"] = "acik" }, null!));
        Assert.False(kosul(new Kayit { ["durum"] = "iptal" }, null!));
        Assert.Equal(DateTime.Today.AddYears(1), d.VarsayilanFn("fatura_kalem", "garanti")!(null!, null));
        Assert.Null(d.VarsayilanFn("fatura_kalem", "miktar"));
    }

    /// <summary>
    /// Each case pairs the expected path prefix with a patch: a misspelled type, page, target
    /// entity, total source, list field, property or date field, an unknown role, or a role set to
    /// null.
    /// </summary>
    public static TheoryData<string, string> BozukTanimlar => new()
    {
        { "varliklar.musteri.alanlar.ad.tip", "{\"varliklar\":{\"musteri\":{\"alanlar\":{\"ad\":{\"tip\":\"yazi\"}}}}}" },
        { "menu.2.ogeler.0.anahtar", "{\"menu\":{\"2\":{\"ogeler\":{\"0\":{\"anahtar\":\"yok_sayfa\"}}}}}" },
        { "varliklar.arac.alanlar.musteri.varlik", "{\"varliklar\":{\"arac\":{\"alanlar\":{\"musteri\":{\"varlik\":\"musteriler\"}}}}}" },
        { "varliklar.fatura.kalemler.toplamlar.ara_toplam", "{\"varliklar\":{\"fatura\":{\"kalemler\":{\"toplamlar\":{\"ara_toplam\":\"tutarr\"}}}}}" },
        { "varliklar.urun.liste", "{\"varliklar\":{\"urun\":{\"liste\":[\"kod\",\"fiat\"]}}}" },
        { "varliklar.urun.alanlar.kod.zorunl", "{\"varliklar\":{\"urun\":{\"alanlar\":{\"kod\":{\"zorunl\":true}}}}}" },
        { "raporlar.ciro.tarih_alani", "{\"raporlar\":{\"ciro\":{\"tarih_alani\":\"gun\"}}}" },
        { "varliklar.musteri.yetkiler.stajyer", "{\"varliklar\":{\"musteri\":{\"yetkiler\":{\"stajyer\":\"oku\"}}}}" },
        { "roller", "{\"roller\":{\"yonetici\":null}}" },
    };

    /// <summary>Örnek tanıma bir yama uygulanır; hata Marka ilk okunurken yerinin JSON yoluyla gelir.</summary>
    [Theory, MemberData(nameof(BozukTanimlar))]
    public void BozukTanimJsonYoluylaBildirilir(string yol, string yama)
    {
        var kok = JsonNode.Parse(OrnekMetin(), documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip })!;
        Yamala(kok, JsonNode.Parse(yama)!.AsObject());
        var sektor = new MetinSektoru(kok.ToJsonString());
        var h = Assert.Throws<Hata>(() => sektor.Marka);
        Assert.StartsWith(yol + ":", h.Message);
    }

    // Merges the patch into the node; numeric keys index arrays, a null value removes the key.
    private static void Yamala(JsonNode hedef, JsonObject yama)
    {
        foreach (var (k, v) in yama.ToList())
        {
            if (hedef is JsonArray dizi)
            {
                // Inside an array the key is parsed as an index, and the value must be an object
                // to patch that element.
                Yamala(dizi[int.Parse(k)]!, v!.AsObject());
                continue;
            }
            var nesne = hedef.AsObject();
            if (v is null) nesne.Remove(k);
            else if (v is JsonObject alt && nesne[k] is { } mevcut && mevcut is not JsonValue) Yamala(mevcut, alt);
            else nesne[k] = v.DeepClone();
        }
    }

    [Fact]
    public void GecersizJsonVeYorumlar()
    {
        // Truncated JSON is reported as "geçerli JSON değil".
        Assert.Contains("geçerli JSON değil", Assert.Throws<Hata>(() => new MetinSektoru("{ \"marka\": ").Marka).Message);
        // Comments and trailing commas are allowed.
        var t = new MetinSektoru("""
            // yorum
            { "marka": { "ad": "A", "ascii_ad": "A", "urun_kodu": "A", }, "roller": { "yonetici": "Y" }, }
            """).Tanim;
        // With no varliklar key the entity map is empty.
        Assert.Empty(t.Varliklar);
    }

    [Fact]
    public void GosterVeGirdidenAlTureGore()
    {
        var t = new TestSektoru().Tanim;
        var f = t.Varliklar["fatura"];
        var m = t.Varliklar["musteri"];
        Uygulama app = null!;   // only relation and user fields need the app

        var toplam = f.Alan("toplam")!;
        // The currency sign follows the record's doviz field, USD giving "$" and the default "₺";
        // thousands take a dot, decimals a comma.
        Assert.Equal("1.234,50 $", Alan.Goster(toplam, 1234.5, app, new Kayit { ["doviz"] = "USD" }));
        Assert.Equal("-12,00 ₺", Alan.Goster(toplam, -12m, app));
        // Parsing accepts thousands dots and drops the currency sign.
        Assert.Equal(1234.56m, Alan.GirdidenAl(toplam, "1.234,56"));
        Assert.Equal(12.5m, Alan.GirdidenAl(toplam, "12,5 ₺"));

        var tarih = f.Alan("tarih")!;
        // A stored ISO date is shown as dd.MM.yyyy.
        Assert.Equal("14.05.2025", Alan.Goster(tarih, "2025-05-14", app));
        Assert.Equal(new DateTime(2025, 5, 14), Alan.GirdidenAl(tarih, "14.05.2025"));

        var durum = m.Alan("durum")!;
        Assert.Equal("Kara liste", Alan.Goster(durum, "kara_liste", app));
        Assert.Equal("Periyodik bakım, Lastik", Alan.Goster(m.Alan("ilgi")!, "bakim,lastik", app));
        Assert.Equal("bakim,kaporta", Alan.GirdidenAl(m.Alan("ilgi")!, new List<string> { "bakim", "kaporta" }));

        // Booleans show as Evet or Hayır from 1L or "0"; "evet" parses to true.
        Assert.Equal(("Evet", "Hayır"), (Alan.Goster(m.Alan("ebulten")!, 1L, app), Alan.Goster(m.Alan("ebulten")!, "0", app)));
        Assert.Equal(true, Alan.GirdidenAl(m.Alan("ebulten")!, "evet"));
        Assert.Equal(7L, Alan.GirdidenAl(m.Alan("referans")!, "7"));
        // Whitespace input parses to null.
        Assert.Null(Alan.GirdidenAl(m.Alan("referans")!, " "));

        // IBAN is shown in groups of four and stored without spaces, upper-case.
        Assert.Equal("TR12 0006 2000 0000 0000 0000 01", Alan.Goster(m.Alan("iban")!, "tr120006200000000000000001", app));
        Assert.Equal("TR120006200000000000000001", Alan.GirdidenAl(m.Alan("iban")!, "TR12 0006 2000 0000 0000 0000 01"));
        Assert.Equal("05321234567", Alan.GirdidenAl(m.Alan("telefon")!, "+90 (532) 123 45 67"));
        Assert.Equal("0532 123 45 67", Alan.Goster(m.Alan("telefon")!, "05321234567", app));
        Assert.Equal("34 ABC 123", Alan.GirdidenAl(m.Alan("plaka")!, " 34  abc 123"));
        Assert.Equal("%7,5", Alan.Goster(m.Alan("iskonto")!, 7.5, app));
        Assert.Equal("12 puan", Alan.Goster(m.Alan("puan")!, 12L, app));
        // A file field shows only the file name from a backslash path.
        Assert.Equal("sozlesme.pdf", Alan.Goster(m.Alan("sozlesme")!, @"medya\musteri\sozlesme.pdf", app));
    }

    [Fact]
    public void KopyaKisitlamasiVeMaske()
    {
        var a = new TestSektoru().Tanim.Varliklar["musteri"].Alan("tckn")!;
        Assert.True(a.FormdaDuzenlenir);
        // Changing the copy leaves the original untouched.
        var kopya = a.Kopya();
        kopya.SaltOkunur = true;
        kopya.Tip = "metin";
        Assert.True(kopya.FormdaSaltOkunur);
        Assert.False(kopya.FormdaDuzenlenir);
        Assert.Equal(("tckn", false), (a.Tip, a.SaltOkunur));

        // An 11-character value keeps its first and last characters; "ab" is fully masked; empty
        // gives null.
        Assert.Equal("1********9", Alan.Maskele(a, "12345678909"));
        Assert.Equal("**", Alan.Maskele(a, "ab"));
        Assert.Null(Alan.Maskele(a, ""));
    }

    [Fact]
    public void OrnekVeriHerEkranaIcerikVerir()
    {
        using var o = new TestOrtami();
        var app = o.App;
        foreach (var v in app.Tanim.Varliklar.Keys)
            Assert.True(app.Db.DegerTam($"SELECT COUNT(*) FROM {Db.QAd(v)}") > 0, v);
        Assert.True(app.Db.DegerTam("SELECT COUNT(*) FROM musteri") > 50);   // the list runs to several pages

        // Reminders overdue, today, this week, this month and later.
        var gunler = app.Hatirlatmalar(365).Select(h => h.Gun).ToList();
        // Reminders within 365 days fall in all five bands: overdue, today, this week, this month
        // and later.
        Assert.All(new Func<int, bool>[] { g => g < 0, g => g == 0, g => g is > 0 and <= 7, g => g is > 7 and <= 30, g => g > 30 },
            bant => Assert.Contains(gunler, g => bant(g)));
        // Paid invoices span at least six months, counted by their yyyy-MM prefix.
        Assert.True(app.Db.DegerTam("SELECT COUNT(DISTINCT substr(tarih, 1, 7)) FROM fatura WHERE durum = 'odendi'") >= 6);
        // Exactly one customer has a negative balance, and Borclular returns only positive
        // balances.
        Assert.Equal(1, app.Db.DegerTam("SELECT COUNT(*) FROM musteri WHERE bakiye < 0"));
        Assert.All(OrnekDavranis.Borclular(app), k => Assert.True(Cevir.Ondalik(k["bakiye"]) > 0));

        // Stored totals agree with the line items and with the definition's formulas.
        var t = app.Varlik("fatura");
        // Stored ara_toplam must match the sum of its line tutar within 0.001.
        Assert.Equal(0, app.Db.DegerTam("SELECT COUNT(*) FROM fatura f WHERE abs(ara_toplam - (SELECT SUM(tutar) FROM fatura_kalem k WHERE k.fatura = f.id)) > 0.001"));
        var f = app.Listele("fatura", limit: 1).First();
        // Evaluating the toplam formula over the stored field values gives the stored total.
        Assert.Equal(Cevir.Ondalik(f["toplam"]), Formul.Hesapla(t.Alan("toplam")!.Formul!, a => Cevir.OndalikVeyaNull(f[a])));
        Assert.Equal("Test Yönetici", Alan.Goster(app.Varlik("musteri").Alan("temsilci")!, o.App.Kimlik.KullaniciId, app));

        var kosul = app.Davranis.BelgeKosuluFn("fatura")!;
        // At least one of the first 200 invoices meets the document condition.
        Assert.Contains(app.Listele("fatura", limit: 200), k => kosul(k, app));
        foreach (var b in app.Tanim.Belgeler.Values)
        {
            // Each document gets a fresh BelgeYazici, and its output must begin with the "%PDF"
            // header.
            var y = new BelgeYazici(new FirmaBilgisi { Ad = "Test Ltd." }, app.Marka.Ad);
            app.Davranis.BelgeFn(b.Anahtar)!(y, app.Listele(b.Varlik, limit: 1).First(), app);
            Assert.StartsWith("%PDF", Encoding.ASCII.GetString(y.PdfBaytlari(), 0, 4));
        }
    }
}
