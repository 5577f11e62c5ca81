using System.Collections;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace ALMERO.Veri;

/// <summary>Kayıt motoru: formu hazırlar ve kaydeder (doğrulama, formüller, toplamlar, otomatik numara,
/// kalemler), detayı ve dökümü kurar, ilişki seçeneklerini verir.</summary>
public sealed partial class Motor
{
    private readonly Uygulama _app;

    internal Motor(Uygulama app) => _app = app;

    // ---- form -------------------------------------------------------------------------------

    /// <summary>Kayıt formunun verisi. Yeni kayıtta varsayılanlar, sonra <paramref name="onDegerler"/>;
    /// var olan kayıtta kaydın kendisi. Yetki yoksa, kayıt yoksa ya da varlık tek başına eklenemiyorsa
    /// <see cref="Hata"/>.</summary>
    public FormVerisi FormHazirla(string v, long? id, IReadOnlyDictionary<string, object?>? onDegerler)
    {
        var t = _app.Varlik(v);
        bool yeni = id is null or <= 0;
        YazmaDenetle(t, yeni);
        Kayit k;
        if (yeni)
        {
            k = new Kayit();
            foreach (var a in t.Alanlar.Values)
                if (VarsayilanCoz(a) is { } d) k[a.Anahtar] = d;
            if (onDegerler != null)
                foreach (var (ad, d) in onDegerler)
                    if (t.Alan(ad) != null) k[ad] = d;
        }
        else k = Getir(t, id!.Value);
        return new FormVerisi
        {
            Varlik = t,
            Id = yeni ? null : id,
            Baslik = yeni ? (t.YeniMetni.Length > 0 ? t.YeniMetni : "Yeni " + Tr.TrKucuk(t.Tekil)) : _app.GorunumAdi(v, k),
            Kayit = k,
            Gruplar = Grupla(t.Alanlar.Values.Where(a => !a.Sanal || a.Formul != null), a => a),
            KalemSutunlari = t.Kalemler is { } kt ? KalemSutunlari(kt) : null,
            Kalemler = !yeni && t.Kalemler != null ? _app.Kalemler(v, id!.Value) : [],
        };
    }

    private void YazmaDenetle(VarlikTanim t, bool yeni)
    {
        if (!_app.Kimlik.Izin(t.Anahtar, "yaz")) throw new Hata(Kimlik.YetkiYok);
        if (t.SaltOkunur) throw new Hata($"{t.Tekil} kayıtları değiştirilemez.");
        if (yeni && t.KalemUst is { } ust)
            throw new Hata($"{t.Tekil} kayıtları {_app.Varlik(ust).Tekil} formundaki kalem tablosundan eklenir.");
    }

    /// <summary>Okunabilen bir kayıt; yoksa ya da erişilemiyorsa <see cref="Hata"/>.</summary>
    private Kayit Getir(VarlikTanim t, long id)
    {
        if (!_app.Kimlik.Izin(t.Anahtar, "oku")) throw new Hata(Kimlik.YetkiYok);
        var k = _app.Bul(t.Anahtar, id) ?? throw new Hata("Kayıt bulunamadı.");
        if (!ErisimVar(t.Anahtar, id)) throw new Hata(Kimlik.YetkiYok);
        return k;
    }

    /// <summary>Öğeleri alanlarının grubuna göre, ilk görünüş sırasıyla toplar.</summary>
    private static List<(string, IReadOnlyList<T>)> Grupla<T>(IEnumerable<T> ogeler, Func<T, AlanTanim> alan)
        => ogeler.GroupBy(o => alan(o).Grup ?? "").Select(g => (g.Key, (IReadOnlyList<T>)g.ToList())).ToList();

    /// <summary>Kalem ızgarasının sütunları: kalem varlığının alanları, üst kayda bağlantı alanı dışında.</summary>
    private List<AlanTanim> KalemSutunlari(KalemTanim kt)
    {
        var ct = _app.Varlik(kt.Varlik);
        return ct.Alanlar.Values.Where(a => a.Anahtar != BaglantiAlani(ct, kt) && (!a.Sanal || a.Formul != null)).ToList();
    }

    private static string BaglantiAlani(VarlikTanim ct, KalemTanim kt) => ct.KalemBaglanti ?? kt.Baglanti;

    /// <summary>Bir kaydı formdan kaydeder ve kimliğini döndürür. <paramref name="alanlar"/> yalnız formda
    /// düzenlenen alanları taşır; kullanıcının düzenleyemediği alanlar kayıtlı değerini korur.
    /// <paramref name="kalemler"/> bütün ızgara satırlarıdır (boşlar dahil, "id" null = yeni); listede
    /// olmayan kayıtlı kalemler silinir. Hatalar <see cref="DogrulamaHatasi"/> olarak, alan anahtarı,
    /// <c>kalem.&lt;n&gt;.&lt;alan&gt;</c> (n boş olmayan satırların sırası) ya da <c>_genel</c> ile.
    /// <paramref name="yaz"/> false ise yalnız doğrular, hiçbir şey yazmaz ve 0 döndürür.</summary>
    public long FormKaydet(string v, long? id, Kayit alanlar, List<Kayit>? kalemler, bool yaz = true)
    {
        var t = _app.Varlik(v);
        bool yeni = id is null or <= 0;
        YazmaDenetle(t, yeni);
        var eski = yeni ? null : Getir(t, id!.Value);
        var hatalar = new Dictionary<string, string>(StringComparer.Ordinal);
        var kayit = AlanlariAl(t, eski, alanlar, yeni, "", hatalar);

        // Line items: only non-empty rows count, and n in "kalem.<n>.<alan>" indexes them.
        List<Kayit>? satirlar = null;
        List<Kayit> eskiSatirlar = [];
        VarlikTanim? ct = null;
        if (t.Kalemler is { } kt)
        {
            ct = _app.Varlik(kt.Varlik);
            eskiSatirlar = yeni ? [] : [.. _app.Kalemler(v, id!.Value)];
            var eskiler = eskiSatirlar.ToDictionary(s => s.Id);
            var gelen = kalemler ?? eskiSatirlar;
            satirlar = [];
            foreach (var s in gelen.Where(s => !BosSatir(ct, s)))
            {
                var sid = s.TamVeyaNull("id");
                var eskiSatir = sid is { } x && eskiler.TryGetValue(x, out var es) ? es : null;
                var satir = AlanlariAl(ct, eskiSatir, s, eskiSatir is null, $"kalem.{satirlar.Count}.", hatalar);
                FormulGuvenli(ct, satir, $"kalem.{satirlar.Count}.", hatalar);
                satirlar.Add(satir);
            }
            if (kt.EnAz > 0 && satirlar.Count < kt.EnAz)
                hatalar.TryAdd("_genel", $"En az {kt.EnAz} satır girilmelidir.");
            foreach (var (alan, alt) in kt.Toplamlar)
                if (t.Alan(alan) is { } hedef)
                    kayit[alan] = TipeGoreYuvarla(hedef, satirlar.Sum(s => Cevir.Ondalik(s[alt])));
        }
        FormulGuvenli(t, kayit, "", hatalar);
        BenzersizDenetle(t, kayit, yeni ? 0 : id!.Value, hatalar);
        if (hatalar.Count > 0) throw new DogrulamaHatasi(hatalar);
        if (!yaz) return 0;

        var kullanici = _app.Kimlik.Kullanici?.Id;
        return _app.Db.Islem((b, tr) =>
        {
            var simdi = Db.Simdi();
            foreach (var a in t.Alanlar.Values)
                if (a.Tip == "otomatik_no" && !kayit.Var(a.Anahtar))
                    kayit[a.Anahtar] = SiradakiNo(b, tr, t, a);
            var degerler = Saklanan(t, kayit);
            long kid;
            if (yeni)
            {
                degerler[Sutun.Olusturma] = simdi;
                degerler[Sutun.Olusturan] = kullanici;
                degerler[Sutun.Guncelleme] = simdi;
                kid = Db.Ekle(b, tr, t.Anahtar, degerler);
            }
            else
            {
                kid = id!.Value;
                degerler[Sutun.Guncelleme] = simdi;
                Db.Guncelle(b, tr, t.Anahtar, kid, degerler);
            }
            if (ct != null && satirlar != null)
            {
                var bag = BaglantiAlani(ct, t.Kalemler!);
                var kalan = new HashSet<long>();
                foreach (var s in satirlar)
                {
                    var sd = Saklanan(ct, s);
                    sd[bag] = kid;
                    if (s.TamVeyaNull("id") is { } sid)
                    {
                        kalan.Add(sid);
                        sd[Sutun.Guncelleme] = simdi;
                        Db.Guncelle(b, tr, ct.Anahtar, sid, sd);
                    }
                    else
                    {
                        foreach (var a in ct.Alanlar.Values)
                            if (a.Tip == "otomatik_no" && !s.Var(a.Anahtar)) sd[a.Anahtar] = SiradakiNo(b, tr, ct, a);
                        sd[Sutun.Olusturma] = simdi;
                        sd[Sutun.Olusturan] = kullanici;
                        sd[Sutun.Guncelleme] = simdi;
                        Db.Ekle(b, tr, ct.Anahtar, sd);
                    }
                }
                foreach (var es in eskiSatirlar.Where(s => !kalan.Contains(s.Id)))
                    Db.Calistir(b, tr, $"DELETE FROM {Db.QAd(ct.Anahtar)} WHERE id = @p0", es.Id);
            }
            kayit["id"] = kid;
            _app.KayitEkle(b, tr, yeni ? "ekle" : "guncelle", v, kid,
                yeni ? _app.GorunumAdi(v, kayit) : DegisiklikOzeti(t, eski!, kayit, ct, eskiSatirlar, satirlar));
            return kid;
        });
    }

    /// <summary>Sistem sütunlarının adları.</summary>
    internal static class Sutun
    {
        public const string Olusturma = "olusturma", Guncelleme = "guncelleme", Olusturan = "olusturan_id";
    }

    /// <summary>Boş satır: formülsüz alanların hiçbiri dolu değil; evet/hayır yalnız işaretliyse dolu sayılır.</summary>
    private static bool BosSatir(VarlikTanim ct, Kayit s)
    {
        foreach (var (anahtar, d) in s)
        {
            if (anahtar == "id" || ct.Alan(anahtar) is not { } a || !string.IsNullOrEmpty(a.Formul)) continue;
            if (a.Tip == "evethayir" ? Cevir.Bool(d) : !BosDeger(d)) return false;
        }
        return true;
    }

    private static bool BosDeger(object? d) => Cevir.NullVeyaBos(d) || d is ICollection { Count: 0 };

    /// <summary>Kaydın son hali: kayıtlı değerler (yenide varsayılanlar), üstüne kullanıcının düzenleyebildiği
    /// gelen alanlar, türüne göre çevrilip denetlenmiş olarak.</summary>
    private Kayit AlanlariAl(VarlikTanim t, Kayit? eski, Kayit gelen, bool yeni, string onEk, Dictionary<string, string> hatalar)
    {
        var k = eski?.Kopya() ?? new Kayit();
        if (eski is null)
            foreach (var a in t.Alanlar.Values)
                if (!gelen.ContainsKey(a.Anahtar) && VarsayilanCoz(a) is { } d) k[a.Anahtar] = Donustur(a, d).Deger;
        foreach (var a in t.Alanlar.Values)
        {
            if (!gelen.ContainsKey(a.Anahtar) || !Duzenlenir(a, yeni)) continue;
            var (deger, hata, desen) = Donustur(a, gelen[a.Anahtar]);
            // Pattern checks (checksums, e-mail) run only on changed values, so an older stored value
            // does not block editing other fields.
            if (hata != null && (!desen || !Esit(deger, eski?[a.Anahtar])))
                hatalar.TryAdd(onEk + a.Anahtar, hata);
            k[a.Anahtar] = deger;
        }
        foreach (var a in t.Alanlar.Values)
            if (a.Zorunlu && a.Tip != "evethayir" && Duzenlenir(a, yeni) && BosDeger(k[a.Anahtar]) && GorunurMu(a, k))
                hatalar.TryAdd(onEk + a.Anahtar, a.Etiket + " zorunludur.");
        return k;
    }

    /// <summary>Kullanıcı bu alanı formdan değiştirebilir (KVKK kısıtı dahil).</summary>
    private bool Duzenlenir(AlanTanim a, bool yeni)
        => a.FormdaDuzenlenir && a.Tip != "otomatik_no" && (!a.RolKisitli || _app.Kimlik.AlaniDuzenler(a, yeni));

    private void FormulGuvenli(VarlikTanim t, Kayit k, string onEk, Dictionary<string, string> hatalar)
    {
        try { FormulHesapla(t, k); }
        catch (Hata h) { hatalar.TryAdd(onEk == "" ? "_genel" : onEk.TrimEnd('.'), h.Message); }
    }

    /// <summary>Saklanan sütunların değerleri (sanal alanlar dışında).</summary>
    private static Dictionary<string, object?> Saklanan(VarlikTanim t, Kayit k)
    {
        var d = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var a in t.Alanlar.Values)
            if (!a.Sanal) d[a.Anahtar] = k[a.Anahtar];
        return d;
    }

    private void BenzersizDenetle(VarlikTanim t, Kayit k, long id, Dictionary<string, string> hatalar)
    {
        foreach (var a in t.Alanlar.Values)
        {
            if (!a.Benzersiz || a.Sanal || BosDeger(k[a.Anahtar])) continue;
            var sayi = _app.Db.DegerTam($"SELECT COUNT(*) FROM {Db.QAd(t.Anahtar)} WHERE {Db.QAd(a.Anahtar)} = @p0 AND id <> @p1", k[a.Anahtar], id);
            if (sayi > 0) hatalar.TryAdd(a.Anahtar, "Bu değer başka bir kayıtta kullanılıyor.");
        }
    }

    /// <summary>Otomatik numara: <see cref="AlanTanim.NoBicimi"/> kalıbına göre ("FT-{yil}-{sira:0000}"),
    /// aynı önekli en büyük sıranın bir fazlası. Kalıp yoksa yalnız sıra.</summary>
    private static string SiradakiNo(SqliteConnection b, SqliteTransaction tr, VarlikTanim t, AlanTanim a)
    {
        var simdi = DateTime.Now;
        var kalip = string.IsNullOrEmpty(a.NoBicimi) ? "{sira}" : a.NoBicimi;
        string Tarihli(string s) => s.Replace("{yil}", simdi.ToString("yyyy", CultureInfo.InvariantCulture))
            .Replace("{ay}", simdi.ToString("MM", CultureInfo.InvariantCulture)).Replace("{gun}", simdi.ToString("dd", CultureInfo.InvariantCulture));
        int i = kalip.IndexOf("{sira", StringComparison.Ordinal);
        int j = i < 0 ? -1 : kalip.IndexOf('}', i);
        var onEk = Tarihli(i < 0 ? kalip : kalip[..i]);
        var bicim = i < 0 || j < 0 ? "" : kalip[(i + 5)..j].TrimStart(':');
        var sonEk = i < 0 || j < 0 ? "" : Tarihli(kalip[(j + 1)..]);
        var sql = $"SELECT MAX(CAST(substr({Db.QAd(a.Anahtar)}, @p1) AS INTEGER)) FROM {Db.QAd(t.Anahtar)} WHERE substr({Db.QAd(a.Anahtar)}, 1, @p2) = @p0";
        var enBuyuk = Db.Satirlar(b, tr, sql, onEk, onEk.Length + 1, onEk.Length).FirstOrDefault()?.Values.FirstOrDefault();
        var sira = Cevir.Tam(enBuyuk) + 1;
        return onEk + sira.ToString(bicim, CultureInfo.InvariantCulture) + sonEk;
    }

    /// <summary>"guncelle" kaydının özeti: değişen alanlar eski → yeni; rol kısıtlı alanın değeri, kim kaydederse
    /// kaydetsin, yazılmaz (geçmişi her okuyan görür).</summary>
    private string DegisiklikOzeti(VarlikTanim t, Kayit eski, Kayit yeni, VarlikTanim? ct, List<Kayit> eskiSatirlar, List<Kayit>? satirlar)
    {
        var parcalar = new List<string>();
        foreach (var a in t.Alanlar.Values)
        {
            if (a.Sanal || Esit(eski[a.Anahtar], yeni[a.Anahtar])) continue;
            if (a.RolKisitli) { parcalar.Add(a.Etiket + " değişti"); continue; }
            string G(object? d) => Alan.Goster(a, d, _app, yeni) is { Length: > 0 } s ? Tr.Kisalt(s, 40) : "—";
            parcalar.Add($"{a.Etiket}: {G(eski[a.Anahtar])} → {G(yeni[a.Anahtar])}");
        }
        if (ct != null && satirlar != null)
        {
            var eskiler = eskiSatirlar.ToDictionary(s => s.Id);
            int eklenen = satirlar.Count(s => s.TamVeyaNull("id") is null);
            int silinen = eskiSatirlar.Count(e => satirlar.All(s => s.TamVeyaNull("id") != e.Id));
            int degisen = satirlar.Count(s => s.TamVeyaNull("id") is { } sid && eskiler.TryGetValue(sid, out var e)
                && ct.Alanlar.Values.Any(a => !a.Sanal && !Esit(e[a.Anahtar], s[a.Anahtar])));
            var kp = new List<string>();
            if (eklenen > 0) kp.Add(eklenen + " satır eklendi");
            if (degisen > 0) kp.Add(degisen + " satır değişti");
            if (silinen > 0) kp.Add(silinen + " satır silindi");
            if (kp.Count > 0) parcalar.Add(t.Kalemler!.Baslik + ": " + string.Join(", ", kp));
        }
        return parcalar.Count > 0 ? string.Join("; ", parcalar) : "Değişiklik yok";
    }

    /// <summary>İki değer veritabanına aynı yazılır.</summary>
    private static bool Esit(object? a, object? b) => Cevir.Metin(Db.DbDegeri(a)) == Cevir.Metin(Db.DbDegeri(b));

    // ---- formüller, varsayılanlar, görünürlük -----------------------------------------------

    /// <summary>Formüllü alanları hesaplar ve <paramref name="k"/>'ya yazar (tanım sırasıyla; bir formül
    /// sonraki bir formül alanını kullanabilsin diye iki tur). Boş değer 0 sayılır.</summary>
    public void FormulHesapla(VarlikTanim t, Kayit k)
    {
        var formuller = t.Alanlar.Values.Where(a => !string.IsNullOrWhiteSpace(a.Formul)).ToList();
        for (int tur = 0; tur < Math.Min(2, formuller.Count); tur++)
            foreach (var a in formuller)
            {
                var d = Formul.Hesapla(a.Formul!, ad => t.Alan(ad) != null || k.ContainsKey(ad)
                    ? Cevir.OndalikVeyaNull(k[ad])
                    : throw new Hata($"Formülde bilinmeyen alan: {ad} ({a.Etiket})."));
                k[a.Anahtar] = d is { } m ? TipeGoreYuvarla(a, m) : null;
            }
    }

    /// <summary>Hedef alanın türüne göre yuvarlar: sayi tamsayı, para 2 basamak, ondalık/yüzde alanın basamağı.</summary>
    public object? TipeGoreYuvarla(AlanTanim a, decimal d) => a.Tip switch
    {
        "sayi" => (long)Math.Round(d, 0, MidpointRounding.AwayFromZero),
        "para" or "ondalik" or "yuzde" => Math.Round(d, a.EtkinBasamak, MidpointRounding.AwayFromZero),
        _ => d,
    };

    /// <summary>Alan bu kayıtta görünür mü (<see cref="AlanTanim.GosterEger"/>; yoksa her zaman).</summary>
    public bool GorunurMu(AlanTanim a, Kayit k) => a.GosterEger is not { } kosul || KosulTutar(kosul, k);

    /// <summary>Koşulun bütün maddeleri kayıtta tutar mı. Anahtarlar <c>alan</c>, <c>alan__bas</c>,
    /// <c>alan__bit</c>; değer <c>__bos</c> boş demek, liste değer "bunlardan biri" demektir.</summary>
    internal static bool KosulTutar(Kosul kosul, Kayit k)
    {
        foreach (var (anahtar, beklenen) in kosul)
        {
            if (anahtar.EndsWith("__bas", StringComparison.Ordinal) || anahtar.EndsWith("__bit", StringComparison.Ordinal))
            {
                var d = k[anahtar[..^5]];
                if (BosDeger(d)) return false;
                int fark = Cevir.SayisalMi(d) && Cevir.SayisalMi(beklenen)
                    ? Cevir.Ondalik(d).CompareTo(Cevir.Ondalik(beklenen))
                    : string.CompareOrdinal(Cevir.Metin(Db.DbDegeri(Cevir.Tarih(d) ?? d)), Cevir.Metin(Db.DbDegeri(Cevir.Tarih(beklenen) ?? beklenen)));
                if (anahtar.EndsWith("__bas", StringComparison.Ordinal) ? fark < 0 : fark > 0) return false;
                continue;
            }
            var deger = k[anahtar];
            bool Tutar(object? b) => b switch
            {
                "__bos" => BosDeger(deger),
                bool x => Cevir.Bool(deger) == x,
                _ when Cevir.SayisalMi(b) && Cevir.SayisalMi(deger) => Cevir.Ondalik(b) == Cevir.Ondalik(deger),
                _ => Cevir.Metin(b) == Cevir.Metin(deger),
            };
            if (beklenen is IEnumerable liste and not string ? !liste.Cast<object?>().Any(Tutar) : !Tutar(beklenen)) return false;
        }
        return true;
    }

    /// <summary>Alanın varsayılanı: düz değer, ya da <see cref="FnIsareti"/> ise <see cref="Davranis.VarsayilanFn"/>'in sonucu.
    /// "bugun"/"simdi" bugünün tarihi, kullanıcı alanında "ben" oturumdaki kullanıcıdır.</summary>
    public object? VarsayilanCoz(AlanTanim a)
    {
        if (a.Varsayilan is FnIsareti)
            return a.SahipVarlik != null && _app.Davranis.VarsayilanFn(a.SahipVarlik, a.Anahtar) is { } fn ? fn(_app, null) : null;
        return a.Varsayilan switch
        {
            "bugun" or "bugün" => DateTime.Today,
            "simdi" or "şimdi" => DateTime.Now,
            "ben" when a.Tip == "kullanici" => _app.Kimlik.Kullanici?.Id,
            _ => a.Varsayilan,
        };
    }

    /// <summary>Sütun saklanıyor mu: alanlar (sanal olmayan), <c>id</c> ve sistem sütunları, kalem bağlantısı.</summary>
    public bool KolonVar(VarlikTanim t, string kolon) => Sema.SutunVar(t, kolon);
}
