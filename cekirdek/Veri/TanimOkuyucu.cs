/*
 * Turns the text of tanim.json into a ProgramTanimi, then checks that every name pointing to
 * another part of the definition exists. Oku parses the text and wraps the root in a Dugum.
 * ProgramOku reads each section, using VarlikOku, AlanOku, IslemOku and MenuTamamla along the way.
 * Denetle then checks references between sections, and through KalemBagla it also writes line-item
 * links onto the entity and field objects it has just built. Every Dugum records which keys were
 * asked for, so each reader must read all keys it accepts before calling Bitir, which rejects
 * whatever is left over as a typo.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ALMERO.Veri;

/// <summary><c>tanim.json</c> okuyucusu: JSON'u tanım nesnelerine çevirir, türetilen üyeleri doldurur ve
/// çapraz başvuruları denetler. Her hata, yerinin JSON yolunu ("varliklar.fatura.alanlar.musteri.varlik")
/// taşıyan bir <see cref="Hata"/>'dır.</summary>
public static partial class TanimOkuyucu
{
    /// <summary>Bilinen alan türleri.</summary>
    public static readonly IReadOnlySet<string> AlanTurleri = new HashSet<string>(StringComparer.Ordinal)
    {
        "metin", "uzunmetin", "sayi", "para", "ondalik", "yuzde", "tarih", "tarihsaat", "saat", "evethayir",
        "secim", "coklusecim", "kullanici", "iliski", "dosya", "resim", "renk", "telefon", "eposta", "url",
        "iban", "tckn", "vkn", "vkn_tckn", "plaka", "otomatik_no",
    };

    // Columns every table gets from the engine; a field may not take these names.
    private static readonly string[] AyrilmisAlanlar = ["id", "olusturma", "guncelleme", "olusturan_id"];
    /// <summary>
    /// Allowed permission levels for the values of an entity's "yetkiler" map; Denetle checks them
    /// after reading.
    /// </summary>
    private static readonly string[] Seviyeler = ["tam", "yaz", "oku", "yok"];
    /// <summary>
    /// Allowed dashboard item kinds, checked in Denetle. A missing "tip" defaults to "ozel" when
    /// "fn" is true and to "sayi" otherwise.
    /// </summary>
    private static readonly string[] PanoTipleri = ["sayi", "grafik", "liste", "ozel"];
    /// <summary>
    /// Used only to list the allowed kinds in an error message; the switch in MenuTamamla decides
    /// which kinds are accepted.
    /// </summary>
    private static readonly string[] MenuTurleri = ["varlik", "sayfa", "rapor", "baglanti"];

    /// <summary>
    /// A key must start with a lowercase ASCII letter, followed by lowercase letters, digits or
    /// '_'. For example "fatura_2" matches, while "2fatura" and "Fatura" do not.
    /// </summary>
    [GeneratedRegex("^[a-z][a-z0-9_]*$")]
    private static partial Regex AnahtarDeseni();

    /// <summary>
    /// Matches "{name}" or "{name:format}" in a view template, with no nested braces. Group 1 is
    /// the field name; for "{tutar:N2}" it is "tutar".
    /// </summary>
    [GeneratedRegex(@"\{([^{}:]+)(:[^{}]*)?\}")]
    private static partial Regex SablonDeseni();

    /// <summary>Tanım metnini okur ve denetler.</summary>
    public static ProgramTanimi Oku(string json)
    {
        JsonDocument belge;
        try
        {
            // Trailing commas and JSON comments are accepted rather than rejected.
            belge = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
        }
        catch (JsonException ex)
        {
            // JsonException.LineNumber counts from zero, so one is added to show the line number a
            // person would see.
            throw new Hata($"tanim.json geçerli JSON değil (satır {ex.LineNumber + 1}): {ex.Message}");
        }
        // Disposing the document invalidates every JsonElement held by the Dugum nodes. For that
        // reason all values are copied out as strings, numbers and materialized lists before this
        // block ends.
        using (belge)
        {
            // An empty path marks the root; HataVer writes "tanim.json" in its place.
            var kok = new Dugum(belge.RootElement, "");
            var t = ProgramOku(kok);
            // Runs only after every section has been read, so a reference can name something
            // defined later in the file.
            Denetle(t);
            return t;
        }
    }

    private static ProgramTanimi ProgramOku(Dugum d)
    {
        d.NesneOlmali();
        // Read as a Sozluk, so an array such as ["yonetici","satis"] maps each name to itself. A
        // missing "roller" becomes empty and fails the first-role check.
        var roller = d.Sozluk("roller") ?? [];
        if (roller.Count == 0 || roller.GetAt(0).Key != "yonetici")
            throw d.Alt("roller").HataVer("ilk rol \"yonetici\" olmalı");

        // Entities, pages and reports are read before the menu because MenuTamamla looks them up.
        // A repeated JSON key overwrites the earlier entry.
        var varliklar = new OrderedDictionary<string, VarlikTanim>(StringComparer.Ordinal);
        foreach (var (k, v) in d.Nesne("varliklar")) varliklar[k] = VarlikOku(k, v);
        var sayfalar = new OrderedDictionary<string, SayfaTanim>(StringComparer.Ordinal);
        foreach (var (k, s) in d.Nesne("sayfalar"))
        {
            // Page keys starting with "__" are refused so they cannot collide with the built-in
            // pages.
            if (k.StartsWith("__", StringComparison.Ordinal)) throw s.HataVer("\"__\" ile başlayan anahtarlar yerleşik sayfalarındır");
            // Read only so that Bitir accepts the key and its type is checked as a boolean; the
            // value is not stored.
            s.Bool("fn", true);
            sayfalar[k] = new SayfaTanim { Anahtar = k, Baslik = s.Metin("baslik") ?? k, Aciklama = s.Metin("aciklama") ?? "", Ikon = s.Metin("ikon") ?? "belge", Roller = s.Liste("roller") };
            s.Bitir();
        }
        var raporlar = new OrderedDictionary<string, RaporTanim>(StringComparer.Ordinal);
        foreach (var (k, r) in d.Nesne("raporlar"))
        {
            raporlar[k] = new RaporTanim
            {
                Anahtar = k, Baslik = r.Metin("baslik") ?? k, Aciklama = r.Metin("aciklama") ?? "", Ikon = r.Metin("ikon") ?? "grafik",
                Ozel = r.Bool("ozel", false), Grafik = r.Bool("grafik", false), Varlik = r.Metin("varlik"), Grup = r.Metin("grup"),
                TarihAlani = r.Metin("tarih_alani"), Donem = r.Metin("donem"), Roller = r.Liste("roller"), Kosul = r.Kosul("kosul") ?? new(),
                Olcumler = r.Dizi("olcumler").Select(o =>
                {
                    // An operation defaults to "say". Denetle skips the field check for that
                    // operation, so an empty field name is allowed with it.
                    var olcum = new RaporOlcum(o.Metin("islem") ?? "say", o.Metin("alan") ?? "", o.Metin("etiket") ?? "");
                    o.Bitir();
                    return olcum;
                }).ToList(),
            };
            r.Bitir();
        }
        var belgeler = new OrderedDictionary<string, BelgeTanim>(StringComparer.Ordinal);
        foreach (var (k, b) in d.Nesne("belgeler"))
        {
            b.Bool("fn", true);
            // Gerekli throws for a missing or empty "varlik". Whether that entity exists is
            // checked later in Denetle.
            belgeler[k] = new BelgeTanim { Anahtar = k, Baslik = b.Metin("baslik") ?? k, Varlik = b.Gerekli("varlik"), Roller = b.Liste("roller") };
            b.Bitir();
        }
        // The array index becomes Sira, which Denetle uses to build error paths such as
        // "pano.3.tip".
        var pano = d.Dizi("pano").Select((p, i) =>
        {
            var oge = new PanoOgesi
            {
                Sira = i, Tip = p.Metin("tip") ?? (p.Bool("fn", false) ? "ozel" : "sayi"), Baslik = p.Metin("baslik") ?? "",
                Varlik = p.Metin("varlik"), Alan = p.Metin("alan"), Islem = p.Metin("islem") ?? "say", Bicim = p.Metin("bicim"),
                Ikon = p.Metin("ikon"), Renk = p.Metin("renk"), Alt = p.Metin("alt"), Genislik = p.Metin("genislik"),
                Kosul = p.Kosul("kosul") ?? new(), Fn = p.Bool("fn", false) ? FnIsareti.Ornek : null, Sutunlar = p.Liste("sutunlar"),
                Limit = p.Tam("limit") ?? 5, TarihAlani = p.Metin("tarih_alani"), Aylar = p.Tam("aylar") ?? 6,
            };
            // Bitir must run after every property in the initializer has been read, or accepted
            // keys would be reported as unknown.
            p.Bitir();
            return oge;
        }).ToList();
        // Each menu item is built and finished first. Only after that does a second pass fill its
        // title and icon from the target, keeping the node so target errors point at
        // "menu.i.ogeler.j.anahtar".
        var menu = d.Dizi("menu").Select(g =>
        {
            var grup = new MenuGrubu
            {
                Grup = g.Metin("grup") ?? "",
                Ogeler = g.Dizi("ogeler").Select(o =>
                {
                    var oge = new MenuOgesi { Tur = o.Gerekli("tur"), Anahtar = o.Metin("anahtar") ?? "", Baslik = o.Metin("baslik") ?? "", Ikon = o.Metin("ikon"), Url = o.Metin("url") };
                    o.Bitir();
                    return (Dugum: o, Oge: oge);
                }).ToList().Select(x => MenuTamamla(x.Dugum, x.Oge, varliklar, sayfalar, raporlar)).ToList(),
            };
            g.Bitir();
            return grup;
        }).ToList();

        // A missing "marka" gives an Undefined node, so NesneOlmali throws at path "marka". The
        // brand is therefore required.
        var m = d.Alt("marka");
        m.NesneOlmali();
        var marka = new Marka
        {
            Ad = m.Gerekli("ad"), AsciiAd = m.Gerekli("ascii_ad"), UrunKodu = m.Gerekli("urun_kodu"), Sektor = m.Metin("sektor"),
            Slogan = m.Metin("slogan"), Renk = m.Metin("renk") ?? "#2563EB", Ikon = m.Metin("ikon") ?? "kutu",
            Surum = m.Metin("surum") ?? "1.0.0", DestekAdresi = m.Metin("destek_adresi"),
            GirisMaddeleri = m.Liste("giris_maddeleri") ?? [],
        };
        // The ASCII name must be usable as a file name: any character above 127, any invalid
        // file-name character, or a space is rejected.
        if (marka.AsciiAd.Any(c => c > 127 || Path.GetInvalidFileNameChars().Contains(c) || c == ' '))
            throw m.Alt("ascii_ad").HataVer("dosya adına uygun ASCII bir ad olmalı");
        // Version.TryParse needs two to four numeric parts. For example "1.0" and "1.2.3" pass,
        // but "1" and "v1.2" fail.
        if (!Version.TryParse(marka.Surum, out _)) throw m.Alt("surum").HataVer("\"1.2.3\" biçiminde olmalı");
        m.Bitir();

        var t = new ProgramTanimi
        {
            Marka = marka, Ad = d.Metin("ad") ?? marka.Ad, Renk = d.Metin("renk") ?? marka.Renk, Roller = roller,
            Varliklar = varliklar, Sayfalar = sayfalar, Raporlar = raporlar, Belgeler = belgeler, Pano = pano, Menu = menu,
        };
        d.Bitir();
        return t;
    }

    /// <summary>
    /// For page, report and entity items, looks up the target and returns a copy whose empty title
    /// and missing icon are taken from that target. A "baglanti" item only needs a non-blank url
    /// and is returned as it is. For example, {"tur":"varlik","anahtar":"fatura"} with no title
    /// takes the fatura entity's Baslik and Ikon.
    /// </summary>
    private static MenuOgesi MenuTamamla(Dugum d, MenuOgesi o, IReadOnlyDictionary<string, VarlikTanim> varliklar,
        IReadOnlyDictionary<string, SayfaTanim> sayfalar, IReadOnlyDictionary<string, RaporTanim> raporlar)
    {
        (string Baslik, string Ikon)? hedef = o.Tur switch
        {
            "varlik" => varliklar.TryGetValue(o.Anahtar, out var v) ? (v.Baslik, v.Ikon) : throw d.Alt("anahtar").HataVer($"bilinmeyen varlık '{o.Anahtar}'"),
            "sayfa" => sayfalar.TryGetValue(o.Anahtar, out var s) ? (s.Baslik, s.Ikon) : throw d.Alt("anahtar").HataVer($"bilinmeyen sayfa '{o.Anahtar}'"),
            "rapor" => raporlar.TryGetValue(o.Anahtar, out var r) ? (r.Baslik, r.Ikon) : throw d.Alt("anahtar").HataVer($"bilinmeyen rapor '{o.Anahtar}'"),
            "baglanti" => string.IsNullOrWhiteSpace(o.Url) ? throw d.Alt("url").HataVer("bağlantının adresi yok") : null,
            _ => throw d.Alt("tur").HataVer($"bilinmeyen tür '{o.Tur}' ({string.Join(", ", MenuTurleri)})"),
        };
        // A null target only occurs for "baglanti"; every other kind either resolved its target or
        // threw.
        if (hedef is null) return o;
        return new MenuOgesi { Tur = o.Tur, Anahtar = o.Anahtar, Baslik = o.Baslik.Length > 0 ? o.Baslik : hedef.Value.Baslik, Ikon = o.Ikon ?? hedef.Value.Ikon, Url = o.Url };
    }

    private static VarlikTanim VarlikOku(string anahtar, Dugum d)
    {
        // Entity keys must match AnahtarDeseni and must not start with "sistem_".
        if (!AnahtarDeseni().IsMatch(anahtar) || anahtar.StartsWith("sistem_", StringComparison.Ordinal))
            throw d.HataVer("varlık anahtarı küçük harf, rakam ve '_' olmalı; \"sistem_\" ile başlamamalı");
        var alanlar = new OrderedDictionary<string, AlanTanim>(StringComparer.Ordinal);
        foreach (var (k, a) in d.Nesne("alanlar")) alanlar[k] = AlanOku(anahtar, k, a);
        // An entity with no fields, whether "alanlar" is missing or empty, is refused.
        if (alanlar.Count == 0) throw d.Alt("alanlar").HataVer("en az bir alan gerekli");
        var baslik = d.Metin("baslik") ?? anahtar;
        // The singular name falls back to the title, which falls back to the key. The default
        // "new" label is built from the singular name.
        var tekil = d.Metin("tekil") ?? baslik;
        KalemTanim? kalemler = null;
        // Only the shape of "kalemler" is read here; the item entity and its link field are
        // resolved later in KalemBagla.
        if (d.Var("kalemler"))
        {
            var k = d.Alt("kalemler");
            k.NesneOlmali();
            kalemler = new KalemTanim
            {
                Varlik = k.Gerekli("varlik"), Baslik = k.Metin("baslik") ?? "Kalemler", EnAz = k.Tam("en_az") ?? 0,
                Toplamlar = k.Sozluk("toplamlar") ?? new OrderedDictionary<string, string>(), Baglanti = k.Metin("baglanti") ?? "",
            };
            k.Bitir();
        }
        // With no "liste", the list shows the first four fields in definition order, or fewer if
        // the entity has fewer fields.
        var v = new VarlikTanim
        {
            Anahtar = anahtar, Baslik = baslik, Tekil = tekil, Aciklama = d.Metin("aciklama") ?? "", Ikon = d.Metin("ikon") ?? "belge",
            YeniMetni = d.Metin("yeni_metni") ?? "Yeni " + Tr.TrKucuk(tekil), Alanlar = alanlar,
            ListeAlanlari = d.Liste("liste") ?? alanlar.Keys.Take(4).ToList(), AraAlanlari = d.Liste("ara") ?? [],
            Filtreler = d.Liste("filtreler") ?? [], SayfaBasina = d.Tam("sayfa_basina") ?? 50, SaltOkunur = d.Bool("salt_okunur", false),
            Silinemez = d.Bool("silinemez", false), Yazdir = d.Bool("yazdir", true), Gizli = d.Bool("gizli", false), Kalemler = kalemler,
            Islemler = d.Dizi("islemler").Select(IslemOku).ToList(), Yetkiler = d.Sozluk("yetkiler") ?? new OrderedDictionary<string, string>(),
            GorunumSablonu = d.Metin("gorunum"), SatirRengiAlani = d.Metin("satir_rengi"), Siralama = d.Metin("siralama"), Hizli = d.Bool("hizli", false),
        };
        d.Bitir();
        return v;
    }

    /// <summary>
    /// Reads one entity action. Parameter values go through Deger, so each may be a plain value, an
    /// array or the {"fn": true} marker.
    /// </summary>
    private static IslemTanim IslemOku(Dugum d)
    {
        var i = new IslemTanim
        {
            Etiket = d.Gerekli("etiket"), Ikon = d.Metin("ikon"), Tur = d.Metin("tur"), Sayfa = d.Metin("sayfa"), Url = d.Metin("url"),
            Parametre = d.Var("parametre") ? d.Nesne("parametre").ToDictionary(x => x.Anahtar, x => x.Dugum.Deger()) : null,
            Kosul = d.Kosul("kosul"), Roller = d.Liste("roller"),
        };
        // An action needs a page key or a non-blank url. Whether the page exists is checked in
        // Denetle.
        if (i.Sayfa is null && string.IsNullOrWhiteSpace(i.Url)) throw d.HataVer("işlemin \"sayfa\" ya da \"url\" değeri olmalı");
        d.Bitir();
        return i;
    }

    private static AlanTanim AlanOku(string varlik, string anahtar, Dugum d)
    {
        // Besides the key pattern, "__" anywhere in a field key and the engine's column names are
        // refused. This check runs before the node is confirmed to be an object.
        if (!AnahtarDeseni().IsMatch(anahtar) || anahtar.Contains("__", StringComparison.Ordinal) || AyrilmisAlanlar.Contains(anahtar))
            throw d.HataVer($"alan anahtarı küçük harf, rakam ve '_' olmalı, \"__\" içermemeli ve {string.Join(", ", AyrilmisAlanlar)} olmamalı");
        d.NesneOlmali();
        // A field with no "tip" is treated as "metin".
        var tip = d.Metin("tip") ?? "metin";
        if (!AlanTurleri.Contains(tip)) throw d.Alt("tip").HataVer($"bilinmeyen alan türü '{tip}'");
        // The options and both role lists are read into locals because the checks and RolKisitli
        // below need them as well as the initializer.
        var secenekler = d.Sozluk("secenekler");
        var goren = d.Liste("goren_roller");
        var duzenleyen = d.Liste("duzenleyen_roller");
        // RolKisitli is true when the flag is set or when either role list is given, even if that
        // list is empty.
        var a = new AlanTanim
        {
            Anahtar = anahtar, SahipVarlik = varlik, Etiket = d.Metin("etiket") ?? anahtar, Tip = tip, Secenekler = secenekler,
            Renkler = d.Sozluk("renkler"), BosSecenek = d.Metin("bos_secenek"), Varlik = d.Metin("varlik"), IliskiKosul = d.Kosul("iliski_kosul"),
            Doldur = d.Sozluk("doldur"), Formul = d.Metin("formul"), GosterEger = d.Kosul("goster_eger"),
            Varsayilan = d.Var("varsayilan") ? d.Alt("varsayilan").Deger() : null,
            Birim = d.Metin("birim"), Simge = d.Metin("simge"), DovizAlani = d.Metin("doviz_alani"), Basamak = d.Tam("basamak"),
            BinlikAyrac = d.Bool("binlik_ayrac", true), Min = d.Ondalik("min"), Max = d.Ondalik("max"), Satir = d.Tam("satir"),
            Uzunluk = d.Tam("uzunluk"), Genislik = d.Metin("genislik"), OnayMetni = d.Metin("onay_metni"), EtiketGoster = d.Bool("etiket_goster", false),
            Oneriler = d.Liste("oneriler"), YerTutucu = d.Metin("yer_tutucu"), Yardim = d.Metin("yardim"), Zorunlu = d.Bool("zorunlu", false),
            SaltOkunur = d.Bool("salt_okunur", false), Sanal = d.Bool("sanal", false), Toplam = d.Bool("toplam", false),
            RolKisitli = d.Bool("rol_kisitli", false) || goren is not null || duzenleyen is not null, GorenRoller = goren, DuzenleyenRoller = duzenleyen,
            Grup = d.Metin("grup"), Hatirlatma = d.Bool("hatirlatma", false), HatirlatmaEtiketi = d.Metin("hatirlatma_etiketi"),
            HatirlatmaKosul = d.Kosul("hatirlatma_kosul"), Takvim = d.Bool("takvim", false), Uzantilar = d.Liste("uzantilar"),
            NoBicimi = d.Metin("no_bicimi"), Benzersiz = d.Bool("benzersiz", false),
        };
        // Choice fields need at least one option. An options array counts as well, since Sozluk
        // turns each element into a key.
        if (tip is "secim" or "coklusecim" && secenekler is not { Count: > 0 }) throw d.Alt("secenekler").HataVer("seçim alanının seçenekleri olmalı");
        if (tip == "iliski" && a.Varlik is null) throw d.Alt("varlik").HataVer("ilişki alanının hedef varlığı olmalı");
        // A missing width is allowed; any other value must be one of the four names.
        if (a.Genislik is not (null or "tam" or "ucte" or "ceyrek" or "ikiucte"))
            throw d.Alt("genislik").HataVer("tam, ucte, ceyrek ya da ikiucte olmalı");
        d.Bitir();
        return a;
    }

    // Cross-references: every key that names another part of the definition must exist.
    private static void Denetle(ProgramTanimi t)
    {
        // Unknown roles throw; a null list is treated as empty.
        void Roller(IEnumerable<string>? roller, string yol)
        {
            foreach (var r in roller ?? [])
                if (!t.Roller.ContainsKey(r)) throw new Hata($"{yol}: bilinmeyen rol '{r}'");
        }
        // A null field name passes, so optional references need no separate null check.
        void AlanVar(VarlikTanim v, string? alan, string yol)
        {
            if (alan is not null && !v.Alanlar.ContainsKey(alan)) throw new Hata($"{yol}: '{v.Anahtar}' varlığında '{alan}' alanı yok");
        }
        // A null entity name is also an error and shows up as '' in the message.
        VarlikTanim Varlik(string? v, string yol) =>
            v is not null && t.Varliklar.TryGetValue(v, out var vt) ? vt : throw new Hata($"{yol}: bilinmeyen varlık '{v}'");

        foreach (var v in t.Varliklar.Values)
        {
            var y = "varliklar." + v.Anahtar;
            foreach (var k in v.ListeAlanlari) AlanVar(v, k, y + ".liste");
            foreach (var k in v.AraAlanlari) AlanVar(v, k, y + ".ara");
            foreach (var k in v.Filtreler) AlanVar(v, k, y + ".filtreler");
            AlanVar(v, v.SatirRengiAlani, y + ".satir_rengi");
            // TrimStart removes every leading '-', so "-tarih" checks the field "tarih". The
            // engine's own columns id, olusturma and guncelleme are accepted without being fields.
            var sira = v.Siralama?.TrimStart('-');
            if (sira is not null && sira is not ("id" or "olusturma" or "guncelleme")) AlanVar(v, sira, y + ".siralama");
            if (v.GorunumSablonu is not null)
                foreach (Match m in SablonDeseni().Matches(v.GorunumSablonu)) AlanVar(v, m.Groups[1].Value, y + ".gorunum");
            foreach (var (rol, seviye) in v.Yetkiler)
            {
                if (!t.Roller.ContainsKey(rol)) throw new Hata($"{y}.yetkiler.{rol}: bilinmeyen rol");
                if (!Seviyeler.Contains(seviye)) throw new Hata($"{y}.yetkiler.{rol}: seviye {string.Join(", ", Seviyeler)} olmalı");
            }
            // The action index goes into the error path, matching the JSON array position.
            for (var i = 0; i < v.Islemler.Count; i++)
            {
                var isl = v.Islemler[i];
                if (isl.Sayfa is not null && !t.Sayfalar.ContainsKey(isl.Sayfa)) throw new Hata($"{y}.islemler.{i}.sayfa: bilinmeyen sayfa '{isl.Sayfa}'");
                Roller(isl.Roller, $"{y}.islemler.{i}.roller");
            }
            foreach (var a in v.Alanlar.Values)
            {
                var ya = $"{y}.alanlar.{a.Anahtar}";
                // For a relation field, each "doldur" key must be a field of this entity and each
                // value a field of the target entity. Other field types must not have "doldur" at
                // all.
                if (a.Tip == "iliski")
                {
                    var hedef = Varlik(a.Varlik, ya + ".varlik");
                    foreach (var (kendi, karsi) in a.Doldur ?? new Dictionary<string, string>())
                    {
                        AlanVar(v, kendi, ya + ".doldur");
                        AlanVar(hedef, karsi, $"{ya}.doldur.{kendi}");
                    }
                }
                else if (a.Doldur is not null) throw new Hata($"{ya}.doldur: yalnız ilişki alanında olur");
                // Colours are checked only when both maps exist; each colour key must name an
                // option.
                if (a.Renkler is not null && a.Secenekler is not null)
                    foreach (var k in a.Renkler.Keys)
                        if (!a.Secenekler.ContainsKey(k)) throw new Hata($"{ya}.renkler.{k}: böyle bir seçenek yok");
                AlanVar(v, a.DovizAlani, ya + ".doviz_alani");
                Roller(a.GorenRoller, ya + ".goren_roller");
                Roller(a.DuzenleyenRoller, ya + ".duzenleyen_roller");
            }
            // Line items are linked in entity order. The first parent to claim an item entity
            // wins, and a second claim fails inside KalemBagla.
            if (v.Kalemler is { } kt) KalemBagla(v, kt, Varlik(kt.Varlik, y + ".kalemler.varlik"));
        }
        foreach (var s in t.Sayfalar.Values) Roller(s.Roller, $"sayfalar.{s.Anahtar}.roller");
        foreach (var r in t.Raporlar.Values)
        {
            var y = "raporlar." + r.Anahtar;
            Roller(r.Roller, y + ".roller");
            // Custom reports skip every entity and field check below.
            if (r.Ozel) continue;
            var v = Varlik(r.Varlik, y + ".varlik");
            AlanVar(v, r.TarihAlani, y + ".tarih_alani");
            // "tarih:ay" checks the field "tarih" and the unit "ay". A value with more than one
            // ':' does not match the two-element pattern, so its unit is not checked.
            AlanVar(v, r.Grup?.Split(':')[0], y + ".grup");
            if (r.Grup?.Split(':') is [_, var birim] && birim is not ("gun" or "ay" or "yil"))
                throw new Hata($"{y}.grup: tarih birimi gun, ay ya da yil olmalı");
            if (r.Donem is not (null or "bu_ay" or "bu_yil" or "son_30_gun" or "son_12_ay" or "tumu"))
                throw new Hata($"{y}.donem: bu_ay, bu_yil, son_30_gun, son_12_ay ya da tumu olmalı");
            // A report needs at least one measurement; only those whose operation is not "say"
            // must name an existing field.
            if (r.Olcumler.Count == 0) throw new Hata($"{y}.olcumler: en az bir ölçüm gerekli");
            for (var i = 0; i < r.Olcumler.Count; i++)
                if (r.Olcumler[i].Islem != "say") AlanVar(v, r.Olcumler[i].Alan, $"{y}.olcumler.{i}.alan");
        }
        foreach (var b in t.Belgeler.Values)
        {
            Varlik(b.Varlik, $"belgeler.{b.Anahtar}.varlik");
            Roller(b.Roller, $"belgeler.{b.Anahtar}.roller");
        }
        foreach (var p in t.Pano)
        {
            var y = $"pano.{p.Sira}";
            if (!PanoTipleri.Contains(p.Tip)) throw new Hata($"{y}.tip: bilinmeyen tür '{p.Tip}' ({string.Join(", ", PanoTipleri)})");
            // "ozel" dashboard items need no entity, so the remaining checks are skipped for them.
            if (p.Tip == "ozel") continue;
            var v = Varlik(p.Varlik, y + ".varlik");
            AlanVar(v, p.Alan, y + ".alan");
            AlanVar(v, p.TarihAlani, y + ".tarih_alani");
            foreach (var k in p.Sutunlar ?? []) AlanVar(v, k, y + ".sutunlar");
            // A "topla" item must name the field to add up. Other operations may leave it out.
            if (p.Islem == "topla" && p.Alan is null) throw new Hata($"{y}.alan: toplanacak alan gerekli");
        }
    }

    // Links a line-item entity to its parent: KalemUst/KalemBaglanti on the item, ToplamKaynak on header fields.
    private static void KalemBagla(VarlikTanim ust, KalemTanim kt, VarlikTanim kalem)
    {
        // Sets KalemUst and KalemBaglanti on the item entity and ToplamKaynak on the parent's
        // total fields. Because KalemUst is set here, a second parent naming the same item entity
        // is refused.
        var y = $"varliklar.{ust.Anahtar}.kalemler";
        if (kalem.KalemUst is not null) throw new Hata($"{y}.varlik: '{kalem.Anahtar}' zaten '{kalem.KalemUst}' varlığının kalemi");
        // With no explicit "baglanti", takes the first relation field, in definition order, of the
        // item entity that points to the parent.
        var bag = kt.Baglanti.Length > 0
            ? kalem.Alan(kt.Baglanti) ?? throw new Hata($"{y}.baglanti: '{kalem.Anahtar}' varlığında '{kt.Baglanti}' alanı yok")
            : kalem.Alanlar.Values.FirstOrDefault(a => a.Tip == "iliski" && a.Varlik == ust.Anahtar)
              ?? throw new Hata($"{y}.baglanti: '{kalem.Anahtar}' varlığında '{ust.Anahtar}' varlığına ilişki alanı yok");
        // An explicitly named link field must also be a relation to the parent. The automatic
        // search already guarantees this.
        if (bag.Tip != "iliski" || bag.Varlik != ust.Anahtar) throw new Hata($"{y}.baglanti: '{bag.Anahtar}' '{ust.Anahtar}' varlığına ilişki olmalı");
        kalem.KalemUst = ust.Anahtar;
        kalem.KalemBaglanti = bag.Anahtar;
        // Each "toplamlar" entry maps a parent field to an item field. For example,
        // {"toplam":"tutar"} sets the parent's toplam.ToplamKaynak to "tutar"; both fields must
        // exist and be numeric.
        foreach (var (ustAlan, kalemAlan) in kt.Toplamlar)
        {
            var hedef = ust.Alan(ustAlan) ?? throw new Hata($"{y}.toplamlar.{ustAlan}: '{ust.Anahtar}' varlığında bu alan yok");
            var kaynak = kalem.Alan(kalemAlan) ?? throw new Hata($"{y}.toplamlar.{ustAlan}: '{kalem.Anahtar}' varlığında '{kalemAlan}' alanı yok");
            if (!hedef.Sayisal || !kaynak.Sayisal) throw new Hata($"{y}.toplamlar.{ustAlan}: iki alan da sayısal olmalı");
            hedef.ToplamKaynak = kalemAlan;
        }
    }

    /// <summary>JSON öğesi ve yolu; okunan anahtarları sayar ki bilinmeyen anahtar bildirilsin.</summary>
    private sealed class Dugum(JsonElement e, string yol)
    {
        /// <summary>
        /// Every accessor goes through Alt, which records the key even when it is absent. Var does
        /// not record anything.
        /// </summary>
        private readonly HashSet<string> _okunan = new(StringComparer.Ordinal);
        public JsonElement E { get; } = e;
        public string Yol { get; } = yol;

        /// <summary>
        /// The message is prefixed with this node's path so the error points to the place in
        /// tanim.json.
        /// </summary>
        public Hata HataVer(string mesaj) => new((Yol.Length == 0 ? "tanim.json" : Yol) + ": " + mesaj);

        public void NesneOlmali()
        {
            if (E.ValueKind != JsonValueKind.Object) throw HataVer("nesne ({…}) bekleniyor");
        }

        /// <summary>
        /// True only for an object that has the key with a non-null value; an explicit null counts
        /// as absent.
        /// </summary>
        public bool Var(string k) => E.ValueKind == JsonValueKind.Object && E.TryGetProperty(k, out var x) && x.ValueKind != JsonValueKind.Null;

        public Dugum Alt(string k)
        {
            _okunan.Add(k);
            var y = Yol.Length == 0 ? k : Yol + "." + k;
            // An absent key or a non-object parent yields a default JsonElement, whose kind is
            // Undefined. Bos treats that the same as null, so readers return their defaults.
            return new Dugum(E.ValueKind == JsonValueKind.Object && E.TryGetProperty(k, out var x) ? x : default, y);
        }

        private bool Bos => E.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null;

        public string? Metin(string k)
        {
            var d = Alt(k);
            if (d.Bos) return null;
            if (d.E.ValueKind != JsonValueKind.String) throw d.HataVer("metin bekleniyor");
            return d.E.GetString();
        }

        /// <summary>
        /// An empty string counts as missing, just as an absent key does.
        /// </summary>
        public string Gerekli(string k) => Metin(k) is { Length: > 0 } s ? s : throw Alt(k).HataVer("gerekli");

        /// <summary>
        /// Besides JSON true and false, the strings "evet", "hayir" and "hayır" are accepted; any
        /// other value throws.
        /// </summary>
        public bool Bool(string k, bool varsayilan)
        {
            var d = Alt(k);
            if (d.Bos) return varsayilan;
            return d.E.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.String when d.E.GetString() is "evet" => true,
                JsonValueKind.String when d.E.GetString() is "hayir" or "hayır" => false,
                _ => throw d.HataVer("true/false bekleniyor"),
            };
        }

        public decimal? Ondalik(string k)
        {
            var d = Alt(k);
            if (d.Bos) return null;
            return d.E.ValueKind == JsonValueKind.Number && d.E.TryGetDecimal(out var m) ? m : throw d.HataVer("sayı bekleniyor");
        }

        public int? Tam(string k)
        {
            var d = Alt(k);
            if (d.Bos) return null;
            // Only numbers that fit Int32 without a fraction pass. For example 2.5 and 3000000000
            // both throw.
            return d.E.ValueKind == JsonValueKind.Number && d.E.TryGetInt32(out var i) ? i : throw d.HataVer("tamsayı bekleniyor");
        }

        public IReadOnlyList<string>? Liste(string k)
        {
            var d = Alt(k);
            if (d.Bos) return null;
            if (d.E.ValueKind != JsonValueKind.Array) throw d.HataVer("metin dizisi bekleniyor");
            // Each element must be a string, and the error path ends with the element's index,
            // such as "x.liste.2".
            return d.E.EnumerateArray().Select((x, i) => x.ValueKind == JsonValueKind.String ? x.GetString()! : throw new Hata($"{d.Yol}.{i}: metin bekleniyor")).ToList();
        }

        /// <summary>Metin sözlüğü, tanım sırasıyla; dizi verilirse her öğe hem anahtar hem değerdir.</summary>
        public OrderedDictionary<string, string>? Sozluk(string k)
        {
            // An absent or null key returns null rather than an empty map, so callers can tell
            // "not given" apart from "given".
            var d = Alt(k);
            if (d.Bos) return null;
            var s = new OrderedDictionary<string, string>(StringComparer.Ordinal);
            // In the array form, a repeated string collapses into one entry.
            if (d.E.ValueKind == JsonValueKind.Array)
            {
                foreach (var (x, i) in d.E.EnumerateArray().Select((x, i) => (x, i)))
                    s[x.ValueKind == JsonValueKind.String ? x.GetString()! : throw new Hata($"{d.Yol}.{i}: metin bekleniyor")] = x.GetString()!;
                return s;
            }
            d.NesneOlmali();
            // Numbers and booleans keep their raw JSON text. For example 5 becomes "5" and true
            // becomes "true"; objects, arrays and null throw.
            foreach (var p in d.E.EnumerateObject())
                s[p.Name] = p.Value.ValueKind switch
                {
                    JsonValueKind.String => p.Value.GetString()!,
                    JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => p.Value.GetRawText(),
                    _ => throw new Hata($"{d.Yol}.{p.Name}: metin bekleniyor"),
                };
            return s;
        }

        public Kosul? Kosul(string k)
        {
            var d = Alt(k);
            if (d.Bos) return null;
            d.NesneOlmali();
            var kosul = new Kosul();
            // Each condition value goes through Deger: an integer that fits in a long becomes a
            // long, other numbers become decimal, and an object is accepted only as exactly {"fn":
            // true}, with "fn" read the way Bool reads it.
            foreach (var p in d.E.EnumerateObject()) kosul[p.Name] = d.Alt(p.Name).Deger();
            return kosul;
        }

        /// <summary>Nesnenin üyeleri, tanım sırasıyla; anahtar yoksa boş.</summary>
        public IEnumerable<(string Anahtar, Dugum Dugum)> Nesne(string k)
        {
            var d = Alt(k);
            if (d.Bos) return [];
            d.NesneOlmali();
            // Materialized with ToList so the members are read while the JsonDocument is still
            // open. Each member becomes a child node with its own path.
            return d.E.EnumerateObject().Select(p => (p.Name, d.Alt(p.Name))).ToList();
        }

        public IEnumerable<Dugum> Dizi(string k)
        {
            var d = Alt(k);
            if (d.Bos) return [];
            if (d.E.ValueKind != JsonValueKind.Array) throw d.HataVer("dizi ([…]) bekleniyor");
            // Elements are paths like "pano.0"; Bitir on an element checks only that element's
            // keys.
            return d.E.EnumerateArray().Select((x, i) => new Dugum(x, d.Yol + "." + i)).ToList();
        }

        /// <summary>Düz değer: metin, tamsayı (long), ondalık, bool, dizi ya da <c>{"fn": true}</c> → <see cref="FnIsareti"/>.</summary>
        public object? Deger() => E.ValueKind switch
        {
            JsonValueKind.Undefined or JsonValueKind.Null => null,
            JsonValueKind.String => E.GetString(),
            JsonValueKind.Number => E.TryGetInt64(out var l) ? (object)l : E.GetDecimal(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Array => E.EnumerateArray().Select((x, i) => new Dugum(x, Yol + "." + i).Deger()).ToList(),
            _ when Var("fn") && Bool("fn", false) && E.EnumerateObject().Count() == 1 => FnIsareti.Ornek,
            _ => throw HataVer("düz değer ya da {\"fn\": true} bekleniyor"),
        };

        /// <summary>Okunmayan (bilinmeyen) anahtar varsa yazım hatasıdır.</summary>
        public void Bitir()
        {
            // Nodes that are not objects have no keys to check. Nested objects are checked only
            // when their own reader calls Bitir on them.
            if (E.ValueKind != JsonValueKind.Object) return;
            foreach (var p in E.EnumerateObject())
                if (!_okunan.Contains(p.Name)) throw Alt(p.Name).HataVer("bilinmeyen anahtar");
        }
    }
}
