/*
 * Builds the read-side views of a single record and the option lists for its relation fields.
 * Detay and Dokum both load the record through Getir and turn its fields into display rows with
 * AlanSatirlari. They also reuse KalemTablosuKur for the line-item table. Detay adds the allowed
 * actions, sub-lists from other entities that point at the record, notes, attachments and history.
 * The relation helpers read the target entity through _app.Listele with at most IliskiSiniri rows,
 * and switch to search mode or return null when more records exist. Every permission and
 * field-visibility check goes through _app.Kimlik.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ALMERO.Veri;

public sealed partial class Motor
{
    /// <summary>İlişki seçenekleri bundan çoksa liste yerine yazarak aranır.</summary>
    private const int IliskiSiniri = 200;
    /// <summary>Detaydaki alt listelerde gösterilen kayıt sayısı.</summary>
    private const int AltListeAdedi = 5;

    // ---- detay ------------------------------------------------------------------------------

    /// <summary>Kaydın detayı. Kayıt yoksa ya da kullanıcı okuyamıyorsa <see cref="Hata"/>.</summary>
    public KayitDetayi Detay(string v, long id)
    {
        var t = _app.Varlik(v);
        var k = Getir(t, id);
        // Yazabilir and Silebilir need both the role permission and the entity flag to allow it.
        // Notes and attachments come newest first, and history keeps only the latest 50 entries.
        // Olusturan is an empty string when the record has no creator id.
        return new KayitDetayi
        {
            Varlik = t,
            Kayit = k,
            Ad = _app.GorunumAdi(v, k),
            Yazabilir = _app.Kimlik.Izin(v, "yaz") && !t.SaltOkunur,
            Silebilir = _app.Kimlik.Izin(v, "sil") && !t.Silinemez,
            Islemler = Islemler(t, k),
            Bolumler = Grupla(AlanSatirlari(t, k), s => s.Alan),
            Kalemler = t.Kalemler is { } kt ? KalemTablosuKur(t, kt, k) : null,
            DetayEkVar = _app.Davranis.DetayEkFn(v) != null,
            AltListeler = AltListeler(t, id),
            Notlar = _app.Db.Satirlar("SELECT * FROM sistem_not WHERE varlik = @p0 AND kayit_id = @p1 ORDER BY id DESC", v, id),
            Ekler = Ekler(v, id),
            Gecmis = _app.Db.Satirlar("SELECT * FROM sistem_islem WHERE varlik = @p0 AND kayit_id = @p1 ORDER BY id DESC LIMIT 50", v, id),
            Olusturma = Tr.TarihSaatBicim(k[Sutun.Olusturma]),
            Olusturan = k.TamVeyaNull(Sutun.Olusturan) is { } u ? _app.KullaniciAdi(u) : "",
            Guncelleme = Tr.TarihSaatBicim(k[Sutun.Guncelleme]),
        };
    }

    /// <summary>Görünür alanların satırları; görme yetkisi olmayan KVKK alanı maskelenir. Sanal formül
    /// alanları kaydın bir kopyasında hesaplanır.</summary>
    private List<AlanSatiri> AlanSatirlari(VarlikTanim t, Kayit k)
    {
        // hesap starts as the original record, so rows use stored values when there is no virtual
        // formula or when the calculation throws Hata. Working on a copy keeps formula results out
        // of k, which Detay and Dokum also return as Kayit.
        var hesap = k;
        if (t.Alanlar.Values.Any(a => a.Sanal && a.Formul != null))
        {
            hesap = k.Kopya();
            try { FormulHesapla(t, hesap); } catch (Hata) { hesap = k; }
        }
        // Visibility through GorunurMu is judged on the computed copy. For a field the user may
        // not see, Maskeli replaces both the display text and the raw value, so the raw row value
        // carries only the masked value.
        return t.Alanlar.Values.Where(a => GorunurMu(a, hesap))
            .Select(a => _app.Kimlik.AlaniGorur(a) ? new AlanSatiri(a, a.Etiket, Alan.Goster(a, hesap[a.Anahtar], _app, hesap), hesap[a.Anahtar])
                                  : Maskeli(a, hesap[a.Anahtar]))
            .ToList();
    }

    /// <summary>
    /// The value from Alan.Maskele becomes the row's raw value, and its Cevir.Metin form becomes
    /// the row's text.
    /// </summary>
    private static AlanSatiri Maskeli(AlanTanim a, object? deger)
    {
        var m = Alan.Maskele(a, deger);
        return new AlanSatiri(a, a.Etiket, Cevir.Metin(m), m);
    }

    /// <summary>Hücrede gösterilen metin; görme yetkisi olmayan KVKK alanı maskelenir.</summary>
    internal string HucreMetni(AlanTanim a, Kayit satir) => _app.Kimlik.AlaniGorur(a) ? Alan.Goster(a, satir[a.Anahtar], _app, satir) : Maskeli(a, satir[a.Anahtar]).Metin;

    /// <summary>Kalemlerin tablosu: kalem sütunları, biçimli hücreler ve toplanan sütunların toplamı.</summary>
    private KalemTablosu KalemTablosuKur(VarlikTanim t, KalemTanim kt, Kayit k)
    {
        var sutunlar = KalemSutunlari(kt);
        var kayitlar = _app.Kalemler(t.Anahtar, k.Id);
        // A column is summed only if it is numeric, listed among kt.Toplamlar values, and visible
        // to the user, so a masked column gets null in the total row.
        var toplanan = kt.Toplamlar.Values.ToHashSet(StringComparer.Ordinal);
        bool Toplanir(AlanTanim a) => a.Sayisal && toplanan.Contains(a.Anahtar) && _app.Kimlik.AlaniGorur(a);
        // ToplamSatiri lines up position by position with Sutunlar and has null for columns that
        // are not summed. Each sum adds Cevir.Ondalik of every line, is rounded with
        // TipeGoreYuvarla and is formatted against the parent record k. ToplamSatiri is null when
        // no column qualifies.
        return new KalemTablosu
        {
            Tanim = kt,
            Sutunlar = sutunlar,
            Kayitlar = kayitlar,
            Satirlar = kayitlar.Select(r => (IReadOnlyList<string?>)sutunlar.Select(a => HucreMetni(a, r)).ToList()).ToList(),
            ToplamSatiri = sutunlar.Any(Toplanir)
                ? sutunlar.Select(a => Toplanir(a) ? Alan.Goster(a, TipeGoreYuvarla(a, kayitlar.Sum(r => Cevir.Ondalik(r[a.Anahtar]))), _app, k) : null).ToList()
                : null,
        };
    }

    /// <summary>Başka varlıkların bu kayda işaret eden ilişki alanlarından alt listeler (kalem varlıkları hariç).</summary>
    private List<AltListe> AltListeler(VarlikTanim t, long id)
    {
        var sonuc = new List<AltListe>();
        foreach (var e in _app.Tanim.Varliklar.Values)
        {
            // Line-item entities (those with KalemUst set) and entities the user cannot read give
            // no sub-list.
            if (e.KalemUst != null || !_app.Kimlik.Izin(e.Anahtar, "oku")) continue;
            // Any entity, including t itself, may link to t through more than one non-virtual
            // relation field, and each such field gets its own list.
            var baglar = e.Alanlar.Values.Where(a => a.Tip == "iliski" && a.Varlik == t.Anahtar && !a.Sanal).ToList();
            foreach (var bag in baglar)
            {
                // Only the first AltListeAdedi rows are loaded, filtered on the relation field
                // equal to this id. s.Toplam still carries the full match count.
                var istek = new ListeIstegi { Sayfa = 1, Adet = AltListeAdedi };
                istek.Filtreler[bag.Anahtar] = id.ToString(CultureInfo.InvariantCulture);
                var s = _app.Listele(e.Anahtar, istek);
                // When there are several links or a self-link, the field label is added to the
                // title so the lists can be told apart. The link column is dropped from Sutunlar
                // because it always points at this record.
                sonuc.Add(new AltListe
                {
                    Baslik = baglar.Count > 1 || e == t ? $"{e.Baslik} ({bag.Etiket})" : e.Baslik,
                    Varlik = e,
                    BaglantiAlani = bag,
                    Sutunlar = e.ListeAlanlari.Where(x => x != bag.Anahtar).Select(x => e.Alanlar[x]).ToList(),
                    Kayitlar = s.Satirlar,
                    Toplam = s.Toplam,
                    Ekleyebilir = _app.Kimlik.Izin(e.Anahtar, "yaz") && !e.SaltOkunur,
                });
            }
        }
        return sonuc;
    }

    /// <summary>Bu kayıtta ve bu kullanıcıya görünen işlemler; adresteki "{alan}" kayıttan doldurulur.</summary>
    private List<IslemTanim> Islemler(VarlikTanim t, Kayit k)
        => t.Islemler.Where(i => _app.Kimlik.RolIzinli(i.Roller) && (i.Kosul is null || KosulTutar(i.Kosul, k)))
            .Select(i => i.Url is { } u && u.Contains('{') ? new IslemTanim
            {
                Etiket = i.Etiket, Ikon = i.Ikon, Tur = i.Tur, Sayfa = i.Sayfa, Parametre = i.Parametre, Kosul = i.Kosul, Roller = i.Roller,
                Url = AlanYeri().Replace(u, m => Uri.EscapeDataString(k.Metin(m.Groups[1].Value))),
            } : i)
            .ToList();

    /// <summary>
    /// Matches "{word}" placeholders. Islemler replaces each one with that field's text,
    /// URL-escaped, in a new IslemTanim so the shared definition stays unchanged; for example,
    /// "/yazdir/{no}" with no = "A 1" becomes "/yazdir/A%201".
    /// </summary>
    [GeneratedRegex(@"\{(\w+)\}")]
    private static partial Regex AlanYeri();

    /// <summary>Kaydın ekleri, en yeni önce; <c>tam_yol</c> (dosya yoksa null) ve <c>boyut_metni</c> ile.</summary>
    private List<Kayit> Ekler(string v, long id)
    {
        var ekler = _app.Db.Satirlar("SELECT * FROM sistem_ek WHERE varlik = @p0 AND kayit_id = @p1 ORDER BY id DESC", v, id);
        foreach (var e in ekler)
        {
            // DosyaYolu turns the stored relative "yol" into a full path.
            e["tam_yol"] = _app.DosyaYolu(e.MetinVeyaNull("yol"));
            var bayt = e.Tam("boyut");
            // Thresholds are 1024-based and use one optional decimal in Tr.Kultur: 500 gives "500
            // B", 1536 gives 1.5 KB with the culture's separator, and 2048 gives "2 KB".
            e["boyut_metni"] = bayt < 1024 ? bayt + " B"
                : bayt < 1024 * 1024 ? (bayt / 1024m).ToString("0.#", Tr.Kultur) + " KB"
                : (bayt / (1024m * 1024m)).ToString("0.#", Tr.Kultur) + " MB";
        }
        return ekler;
    }

    /// <summary>Kaydın dökümü: bilgi çiftleri, kalem tablosu, toplamlar (kalemli varlıkta formüllü ya da
    /// kalemden beslenen sayısal alanlar) ve uzun metinler.</summary>
    public Dokum Dokum(string v, long id)
    {
        var t = _app.Varlik(v);
        var k = Getir(t, id);
        var satirlar = AlanSatirlari(t, k);
        // Only entities with line items have totals. A numeric field fed from lines or computed by
        // a formula goes to Toplamlar instead of Ciftler. Long-text fields go only to
        // UzunMetinler, and only when their text is not empty.
        bool ToplamMi(AlanSatiri s) => t.Kalemler != null && s.Alan.Sayisal && (s.Alan.ToplamKaynak != null || s.Alan.Formul != null);
        return new Dokum
        {
            Baslik = t.Tekil,
            Ad = _app.GorunumAdi(v, k),
            Kayit = k,
            Ciftler = satirlar.Where(s => s.Alan.Tip != "uzunmetin" && !ToplamMi(s)).Select(s => (s.Etiket, s.Metin)).ToList(),
            Kalemler = t.Kalemler is { } kt ? KalemTablosuKur(t, kt, k) : null,
            Toplamlar = satirlar.Where(ToplamMi).Select(s => (s.Etiket, s.Metin)).ToList(),
            UzunMetinler = satirlar.Where(s => s.Alan.Tip == "uzunmetin" && s.Metin.Length > 0).Select(s => (s.Etiket, s.Metin)).ToList(),
        };
    }

    /// <summary>Kayıt düzeyinde erişim. Tanımda kayıt başına kural yok: varlığı (kalemse üst varlığı) okuma izni.</summary>
    public bool ErisimVar(string v, long id) => _app.Kimlik.Izin(v, "oku");

    /// <summary>Bu kayıt için bu kullanıcıya görünen belgeler (roller ve belge koşulu).</summary>
    public IEnumerable<BelgeTanim> GorunurBelgeler(string v, Kayit kayit)
        => _app.Tanim.Belgeler.Values.Where(b => b.Varlik == v && _app.Kimlik.RolIzinli(b.Roller)
            && (_app.Davranis.BelgeKosuluFn(b.Anahtar) is not { } kosul || kosul(kayit, _app))).ToList();

    /// <summary>Satırın zemin rengi: varlığın satır rengi alanının değerine karşılık gelen renk.</summary>
    public string? SatirRengi(string v, Kayit k)
        => _app.Varlik(v) is { SatirRengiAlani: { } f } t && t.Alan(f) is { Renkler: { } r } a && _app.Kimlik.AlaniGorur(a)
           && r.TryGetValue(k.Metin(f), out var renk) ? renk : null;

    // ---- ilişkiler --------------------------------------------------------------------------

    /// <summary>İlişki süzgecinin seçenekleri; hedef kayıtlar çoksa (ya da okunamıyorsa) null.</summary>
    public List<IliskiSecenegi>? IliskiFiltreSecenekleri(AlanTanim a)
    {
        // Returns null when the field has no target entity or the user cannot read it. When more
        // than IliskiSiniri records exist it also returns null; exactly IliskiSiniri records still
        // gives a list.
        if (a.Varlik is not { } h || !_app.Kimlik.Izin(h, "oku")) return null;
        var s = _app.Listele(h, new ListeIstegi { Sayfa = 1, Adet = IliskiSiniri });
        return s.Toplam > IliskiSiniri ? null : Secenekler(h, s.Satirlar);
    }

    /// <summary>Form ilişki alanının seçenekleri, <see cref="AlanTanim.IliskiKosul"/> uygulanmış ve mevcut
    /// değer dahil. Çoksa arama kipine geçer (yalnız mevcut değer).</summary>
    public IliskiListesi FormIliskiSecenekleri(AlanTanim a, object? mevcut)
    {
        var h = a.Varlik ?? throw new Hata($"{a.Etiket} alanının hedef varlığı tanımlı değil.");
        var s = _app.Listele(h, new ListeIstegi { Sayfa = 1, Adet = IliskiSiniri, EkKosul = a.IliskiKosul });
        // In search mode the list starts empty and the user types to find records through
        // IliskiAra.
        bool arama = s.Toplam > IliskiSiniri;
        var liste = arama ? [] : Secenekler(h, s.Satirlar);
        // A positive current id that is missing from the list, for example because IliskiKosul
        // filters it out or search mode is on, is put first if _app.Bul still finds it, so the
        // saved choice stays selectable.
        if (Cevir.TamVeyaNull(mevcut) is { } mid and > 0 && liste.All(x => x.Id != mid) && _app.Bul(h, mid) is { } mk)
            liste.Insert(0, new IliskiSecenegi(mid, _app.GorunumAdi(h, mk), mk));
        return new IliskiListesi(arama, liste);
    }

    /// <summary>Yazarken arama: hedef varlığın aramasıyla en çok <paramref name="enFazla"/> kayıt (0 ise hepsi), koşul uygulanmış.</summary>
    public List<IliskiSecenegi> IliskiAra(string varlik, string metin, int enFazla, Kosul? kosul)
        => _app.Listele(varlik, new ListeIstegi { Arama = metin, Sayfa = 1, Adet = Math.Max(0, enFazla), EkKosul = kosul })
            .Satirlar.Select(k => new IliskiSecenegi(k.Id, _app.GorunumAdi(varlik, k), k)).ToList();

    /// <summary>
    /// Options are sorted by display name with a case-insensitive Tr.Kultur comparer.
    /// </summary>
    private List<IliskiSecenegi> Secenekler(string h, IEnumerable<Kayit> satirlar)
        => satirlar.Select(k => new IliskiSecenegi(k.Id, _app.GorunumAdi(h, k), k))
            .OrderBy(s => s.Ad, StringComparer.Create(Tr.Kultur, true)).ToList();
}
