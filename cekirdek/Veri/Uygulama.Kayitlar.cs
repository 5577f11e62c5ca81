/*
 * Reads, lists and deletes records of the entities in Tanim and gives their display names. Both
 * Listele overloads build their WHERE through ListeSorgusu, whose @pN placeholders index into its
 * own Parametreler list; Siralama validates the ORDER BY and Sayfala clamps paging. The paged
 * Listele runs a count-and-sum query and then a page query on one connection that has trkucuk,
 * then colours rows, masks hidden fields and reports totals over all filtered rows. Sil checks
 * permission and references, deletes the record and its dependents together with a history row in
 * one transaction, and removes media files afterwards.
 */
using System.Globalization;

namespace ALMERO.Veri;

public sealed partial class Uygulama
{
    /// <summary>Varlık tanımı; bilinmeyen anahtar için <see cref="Hata"/>.</summary>
    public VarlikTanim Varlik(string v)
        => Tanim.Varliklar.TryGetValue(v, out var t) ? t : throw new Hata("Tanımsız kayıt türü: " + v);

    /// <summary>Varlık tanımlı.</summary>
    public bool VarlikVar(string v) => Tanim.Varliklar.ContainsKey(v);

    /// <summary>Kaydı id ile okur; yoksa <c>null</c>. Yetki denetimi çağırandadır.</summary>
    public Kayit? Bul(string v, long id) => Db.Satir($"SELECT * FROM {Db.QAd(Varlik(v).Anahtar)} WHERE id = @p0", id);

    /// <summary>Koşula uyan ilk <paramref name="limit"/> kayıt (0 tümü).</summary>
    public IEnumerable<Kayit> Listele(string v, Kosul? kosul = null, string? siralama = null, int limit = 0)
    {
        // Varlik throws Hata for an unknown key before any SQL is built.
        var t = Varlik(v);
        var s = new ListeSorgusu(this, t);
        if (kosul != null) s.KosulEkle(kosul);
        var sql = $"SELECT * FROM {Db.QAd(t.Anahtar)}{s.Where} ORDER BY {Siralama(t, siralama)}";
        // A limit of zero or below adds no LIMIT.
        if (limit > 0) sql += " LIMIT " + limit.ToString(CultureInfo.InvariantCulture);
        using var b = AramaBaglantisi();
        return Db.Satirlar(b, null, sql, s.Parametreler.ToArray());
    }

    /// <summary>Aranmış, süzülmüş, sıralanmış ve sayfalanmış varlık listesi; toplamlar süzülmüş tüm kayıtlar üzerinden.</summary>
    public ListeSonucu Listele(string v, ListeIstegi istek)
    {
        var t = Varlik(v);
        var s = new ListeSorgusu(this, t);
        // Request filters use containment for plain text fields; typed fields keep their
        // exact-match rules.
        foreach (var (a, d) in istek.Filtreler) s.FiltreEkle(a, d, esitlik: false);
        if (istek.EkKosul != null) s.KosulEkle(istek.EkKosul);
        // The search adds one OR group that is ANDed with the filters; blank text adds nothing.
        s.AramaEkle(istek.Arama);

        // Only stored numeric fields flagged for totals are summed.
        var toplanan = t.Alanlar.Values.Where(a => a is { Toplam: true, Sanal: false, Sayisal: true }).Select(a => a.Anahtar).ToList();
        var tablo = Db.QAd(t.Anahtar);
        using var b = AramaBaglantisi();
        // One query returns n, a SUM per totalled field as t0, t1…, and for money fields with a
        // currency field a distinct comma-joined list as d{i}, where a NULL currency becomes an
        // empty entry.
        var ozet = Db.Satirlar(b, null, $"SELECT COUNT(*) AS n{string.Concat(toplanan.Select((a, i) => $", SUM({Db.QAd(a)}) AS t{i}"
            + (t.Alan(a)!.DovizAlani is { } d ? $", GROUP_CONCAT(DISTINCT COALESCE({Db.QAd(d)}, '')) AS d{i}" : "")))} FROM {tablo}{s.Where}", s.Parametreler.ToArray())[0];
        // The count and sums cover all filtered rows, not just the returned page.
        int toplam = (int)ozet.Tam("n");
        var (sayfa, sayfaSayisi, limit) = Sayfala(toplam, istek.Adet, istek.Sayfa);
        var sql = $"SELECT * FROM {tablo}{s.Where} ORDER BY {Siralama(t, istek.Siralama)}" + limit;
        var satirlar = Db.Satirlar(b, null, sql, s.Parametreler.ToArray());

        var renkler = new Dictionary<long, string>();
        foreach (var k in satirlar)
            if (Motor.SatirRengi(v, k) is { Length: > 0 } r) renkler[k.Id] = r;
        // Fields this user may not see leave the list masked, as the form and the detail show them.
        var gizli = t.Alanlar.Values.Where(a => !Kimlik.AlaniGorur(a)).ToList();
        // Masking runs after SatirRengi, so row colours are computed from the real values.
        foreach (var k in satirlar)
            foreach (var a in gizli) k[a.Anahtar] = Alan.Maskele(a, k[a.Anahtar]);
        var toplamlar = new Dictionary<string, decimal>();
        var simgeler = new Dictionary<string, string>();
        for (var i = 0; i < toplanan.Count; i++)
        {
            var a = t.Alan(toplanan[i])!;
            // A field the user cannot see gets no total.
            if (gizli.Contains(a)) continue;
            // A money total in the rows' currency carries the one they share; rows in several currencies give none.
            if (a.DovizAlani is { } d)
            {
                // Each distinct currency, the empty one included, is mapped to its symbol and
                // deduplicated; "TRY,USD" gives two symbols, so that field gets no total.
                var dovizler = Cevir.Metin(ozet["d" + i]).Split(',').Select(x => Alan.ParaSimgesi(a, new Kayit { [d] = x })).Distinct().ToList();
                if (dovizler.Count > 1) continue;
                simgeler[a.Anahtar] = dovizler[0];
            }
            toplamlar[a.Anahtar] = Cevir.Ondalik(ozet["t" + i]);
        }
        return new ListeSonucu
        {
            Varlik = v, Satirlar = satirlar, Toplam = toplam, Sayfa = sayfa, SayfaSayisi = sayfaSayisi, SatirRenkleri = renkler,
            Toplamlar = toplamlar, ToplamSimgeleri = simgeler,
        };
    }

    /// <summary>İstenen sayfayı aralığa çeker (<paramref name="adet"/> 0 ise tek sayfa) ve SQL'in LIMIT ekini verir.</summary>
    private static (int Sayfa, int SayfaSayisi, string Limit) Sayfala(int toplam, int adet, int sayfa)
    {
        // A negative page size counts as zero, meaning a single unlimited page.
        adet = Math.Max(0, adet);
        // Ceiling division: 45 rows at 20 per page gives (45 + 19) / 20 = 3 pages; 0 rows still
        // gives 1 page.
        int sayfaSayisi = adet == 0 ? 1 : Math.Max(1, (toplam + adet - 1) / adet);
        // A request for page 5 of 3 becomes page 3, and page 0 becomes page 1.
        sayfa = Math.Clamp(sayfa, 1, sayfaSayisi);
        // Page 3 at 20 per page yields " LIMIT 20 OFFSET 40".
        return (sayfa, sayfaSayisi, adet > 0 ? $" LIMIT {adet} OFFSET {(sayfa - 1) * adet}" : "");
    }

    /// <summary>Kaydın saklı kalem satırları, eklenme sırasıyla.</summary>
    public IReadOnlyList<Kayit> Kalemler(string v, long id)
    {
        // Returns empty when the entity has no line items or the line-item entity is not defined.
        if (Varlik(v).Kalemler is not { } kt || KalemBaglantisi(kt) is not { } bag) return [];
        return Db.Satirlar($"SELECT * FROM {Db.QAd(kt.Varlik)} WHERE {Db.QAd(bag)} = @p0 ORDER BY id", id);
    }

    /// <summary>Kalem varlığında üst kaydın id'sini tutan sütun.</summary>
    internal string? KalemBaglantisi(KalemTanim kt) => VarlikVar(kt.Varlik) ? Varlik(kt.Varlik).KalemBaglanti : null;

    /// <summary>Kaydı kalemleri, notları ve ekleriyle siler; geçmişe "sil" yazar.</summary>
    public void Sil(string v, long id)
    {
        var t = Varlik(v);
        // Permission is checked before the non-deletable flag and before the record is read.
        if (!Kimlik.Izin(v, "sil")) throw new Hata(Kimlik.YetkiYok);
        if (t.Silinemez) throw new Hata(t.Tekil + " kayıtları silinemez.");
        var kayit = Bul(v, id) ?? throw new Hata("Kayıt bulunamadı.");
        // Records that point here would be left pointing at nothing; the record's own line items go with it.
        var bagli = Tanim.Varliklar.Values.Sum(h => h.Alanlar.Values
            .Where(a => a is { Tip: "iliski", Sanal: false } && a.Varlik == v && !(h.KalemUst == v && a.Anahtar == h.KalemBaglanti))
            .Sum(a => Db.DegerTam($"SELECT COUNT(*) FROM {Db.QAd(h.Anahtar)} WHERE {Db.QAd(a.Anahtar)} = @p0", id)));
        // bagli is the sum of one COUNT per non-virtual relation field pointing at this entity in
        // any entity, skipping the line-item link column, e.g. 2 invoices plus 1 contact give 3.
        if (bagli > 0) throw new Hata($"Bu kayda bağlı {bagli} kayıt var; önce onları silin ya da başka bir kayda bağlayın.");
        // The name is taken before the row is deleted and is stored as both summary and record
        // name.
        var ad = GorunumAdi(v, kayit);
        var dosyalar = Db.Islem((b, tr) =>
        {
            // Line items are deleted in the same transaction as the record.
            if (t.Kalemler is { } kt && KalemBaglantisi(kt) is { } bag)
                Db.Calistir(b, tr, $"DELETE FROM {Db.QAd(kt.Varlik)} WHERE {Db.QAd(bag)} = @p0", id);
            // Attachment paths are read before their rows are deleted.
            var ekler = Db.Satirlar(b, tr, "SELECT yol FROM sistem_ek WHERE varlik = @p0 AND kayit_id = @p1", v, id).Select(e => e.Metin("yol")).ToList();
            Db.Calistir(b, tr, "DELETE FROM sistem_ek WHERE varlik = @p0 AND kayit_id = @p1", v, id);
            Db.Calistir(b, tr, "DELETE FROM sistem_not WHERE varlik = @p0 AND kayit_id = @p1", v, id);
            Db.Calistir(b, tr, $"DELETE FROM {Db.QAd(t.Anahtar)} WHERE id = @p0", id);
            // IslemSatiri is used directly so no lookup of the already deleted row is made.
            Db.Ekle(b, tr, "sistem_islem", IslemSatiri("sil", v, id, ad, ad));
            return ekler;
        });
        // Files are removed only after Db.Islem returns, so an exception inside it leaves them on
        // disk.
        foreach (var d in dosyalar) MedyaSil(d);
    }

    /// <summary>
    /// Per-thread nesting depth of GorunumAdi, so parallel threads do not share the cap.
    /// </summary>
    [ThreadStatic] private static int _adDerinligi;

    /// <summary>Kaydın görünen adı; kayıt yoksa "Tekil #id".</summary>
    public string GorunumAdi(string v, long id) => Bul(v, id) is { } k ? GorunumAdi(v, k) : Varlik(v).Tekil + " #" + id.ToString(CultureInfo.InvariantCulture);

    /// <summary>Kaydın görünen adı: tanımdaki görünen ad şablonu, yoksa ilk dolu liste alanı, yoksa "Tekil #id".</summary>
    public string GorunumAdi(string v, Kayit k)
    {
        var t = Varlik(v);
        // Fallback name such as "Müşteri #12".
        var yedek = t.Tekil + " #" + k.Id.ToString(CultureInfo.InvariantCulture);
        // Relation fields show the target's name, which may point back here; the depth cap stops the cycle.
        if (_adDerinligi > 3) return yedek;
        // Calls at depths 0 to 3 proceed and the fifth nested level returns the fallback; finally
        // keeps the counter balanced on exceptions.
        _adDerinligi++;
        try
        {
            if (t.GorunumSablonu is { Length: > 0 } kalip)
            {
                // Each {key} becomes the field's displayed value, unknown keys become "", and the
                // result is trimmed; "{ad} {soyad}" with no surname gives "Ali".
                var metin = System.Text.RegularExpressions.Regex.Replace(kalip, @"\{([^{}]+)\}",
                    m => t.Alan(m.Groups[1].Value) is { } a ? Alan.Goster(a, k[a.Anahtar], this, k) : "").Trim();
                if (metin.Length > 0) return metin;
            }
            // Otherwise the first list field with a non-empty display wins.
            foreach (var anahtar in t.ListeAlanlari)
                if (t.Alan(anahtar) is { } a && Alan.Goster(a, k[a.Anahtar], this, k) is { Length: > 0 } m)
                    return m;
            return yedek;
        }
        finally { _adDerinligi--; }
    }

    /// <summary>id → görünen ad; <paramref name="pasiflerDahil"/> yanlışsa yalnız etkin kullanıcılar.</summary>
    public IEnumerable<KeyValuePair<long, string>> Kullanicilar(bool pasiflerDahil = false)
        => Db.Satirlar("SELECT id, ad, kullanici_adi FROM sistem_kullanici" + (pasiflerDahil ? "" : " WHERE aktif = 1"))
            .Select(k => new KeyValuePair<long, string>(k.Id, k.MetinVeyaNull("ad") ?? k.Metin("kullanici_adi")))
            .OrderBy(k => k.Value, StringComparer.Create(Tr.Kultur, true)).ToList();

    /// <summary>Kullanıcının görünen adı; silinmiş kullanıcı için işlem geçmişindeki adı.</summary>
    public string KullaniciAdi(long? id)
    {
        // Null, zero and negative ids give "".
        if (id is not > 0) return "";
        // A user missing from sistem_kullanici is named from the newest non-empty history entry,
        // else "Kullanıcı #id".
        return Db.Satir("SELECT ad, kullanici_adi FROM sistem_kullanici WHERE id = @p0", id) is { } k
            ? k.MetinVeyaNull("ad") ?? k.Metin("kullanici_adi")
            : Db.DegerMetin("SELECT kullanici_ad FROM sistem_islem WHERE kullanici_id = @p0 AND kullanici_ad <> '' ORDER BY id DESC LIMIT 1", id)
              ?? "Kullanıcı #" + id.Value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>ORDER BY metni: istenen sütun (yoksa tanımın varsayılanı, yoksa en yeni önce), eşitlikte id.</summary>
    private string Siralama(VarlikTanim t, string? siralama)
    {
        // The requested order is tried first, then the definition's default; each must pass the
        // checks below.
        foreach (var s in new[] { siralama, t.Siralama })
        {
            if (string.IsNullOrWhiteSpace(s)) continue;
            // "-tutar" means descending on tutar.
            bool azalan = s.StartsWith('-');
            var kolon = s.TrimStart('-').Trim();
            if (kolon == "id") return "id" + (azalan ? " DESC" : " ASC");
            // A name that is not an existing column is skipped, so free text never reaches the SQL
            // unquoted.
            if (!Sema.SutunVar(t, kolon)) continue;
            // Text columns sort with NOCASE, which in SQLite folds ASCII letters only.
            bool metin = t.Alan(kolon) is { } a && Sema.SutunTipi(a.Tip) == "TEXT";
            // id breaks ties in the same direction, e.g. "-tarih" gives quoted tarih DESC, id
            // DESC.
            return $"{Db.QAd(kolon)}{(metin ? " COLLATE NOCASE" : "")} {(azalan ? "DESC" : "ASC")}, id {(azalan ? "DESC" : "ASC")}";
        }
        // With nothing valid, id DESC.
        return "id DESC";
    }
}

/// <summary>Liste süzgeçlerinden WHERE metni ve parametreleri kurar.</summary>
internal sealed class ListeSorgusu(Uygulama app, VarlikTanim t)
{
    /// <summary>
    /// Condition fragments, joined with AND by Where.
    /// </summary>
    private readonly List<string> _parcalar = [];
    public List<object?> Parametreler { get; } = [];

    /// <summary>
    /// Empty when there are no fragments, so callers can append it directly after the table name.
    /// </summary>
    public string Where => _parcalar.Count == 0 ? "" : " WHERE " + string.Join(" AND ", _parcalar);

    /// <summary>Değeri sorgunun parametrelerine ekler, yer tutucusunu döndürür.</summary>
    public string P(object? d)
    {
        Parametreler.Add(d);
        // The placeholder number is the value's index, so every fragment must take its values
        // through this instance's P.
        return "@p" + (Parametreler.Count - 1).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>LIKE deseninde ters bölü, <c>%</c> ve <c>_</c> düz karakter olur (<c>ESCAPE '\'</c> ile).</summary>
    internal static string Kacir(string s) => s.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

    /// <summary>
    /// Column (through trkucuk) and text are both lowercased by Turkish rules, so "İSTANBUL"
    /// matches "istanbul"; "50%" becomes the pattern "%50\%%".
    /// </summary>
    private string Icerir(string ifade, string metin) => $"trkucuk({ifade}) LIKE {P("%" + Kacir(Tr.TrKucuk(metin)) + "%")} ESCAPE '\\'";

    /// <summary>Koşulun her öğesi eşitliktir; <c>null</c> değer boş, liste değer "bunlardan biri" demektir.</summary>
    public void KosulEkle(Kosul kosul)
    {
        foreach (var (a, d) in kosul)
        {
            // A string is also IEnumerable, so it is excluded here and treated as a single value.
            if (d is not System.Collections.IEnumerable liste || d is string) { FiltreEkle(a, PanoMotoru.KosulDegeri(d), esitlik: true); continue; }
            // For a list, each value is added as its own fragment, then those fragments are cut
            // out and rejoined with OR, e.g. [a, b] gives (q = @p0 OR q = @p1).
            int n = _parcalar.Count;
            foreach (var x in liste) FiltreEkle(a, PanoMotoru.KosulDegeri(x), esitlik: true);
            var veya = _parcalar.Skip(n).ToList();
            _parcalar.RemoveRange(n, veya.Count);
            // An empty list matches nothing, as in Motor.KosulTutar.
            if (veya.Count > 0 || !liste.Cast<object?>().Any()) _parcalar.Add(veya.Count == 0 ? "1 = 0" : "(" + string.Join(" OR ", veya) + ")");
        }
    }

    /// <summary>Tek süzgeç: <c>alan__bas</c>/<c>alan__bit</c> tarih aralığı, <c>__bos</c> boş; metin alanları
    /// <paramref name="esitlik"/> yanlışsa içerir diye aranır. Bilinmeyen sütun yok sayılır.</summary>
    public void FiltreEkle(string anahtar, string deger, bool esitlik)
    {
        // Both suffixes are five characters, so "tarih__bas" filters column tarih.
        bool bas = anahtar.EndsWith("__bas", StringComparison.Ordinal), bit = anahtar.EndsWith("__bit", StringComparison.Ordinal);
        var kolon = bas || bit ? anahtar[..^5] : anahtar;
        // Unknown columns are ignored before any parameter is added.
        if (!Sema.SutunVar(t, kolon)) return;
        var q = Db.QAd(kolon);
        // "__bos" matches NULL or empty text.
        if (deger == "__bos") { _parcalar.Add($"({q} IS NULL OR {q} = '')"); return; }
        // Range bounds compare the first ten characters and are inclusive.
        if (bas) { _parcalar.Add($"substr({q}, 1, 10) >= {P(deger)}"); return; }
        if (bit) { _parcalar.Add($"substr({q}, 1, 10) <= {P(deger)}"); return; }
        // Columns without a field definition: olusturma and guncelleme act as date-times, any
        // other as a number.
        var tip = t.Alan(kolon)?.Tip ?? (kolon is "olusturma" or "guncelleme" ? "tarihsaat" : "sayi");
        switch (tip)
        {
            case "evethayir":
                // NULL counts as false.
                _parcalar.Add($"COALESCE({q}, 0) = {P(Cevir.Bool(deger) ? 1L : 0L)}");
                break;
            case "sayi" or "kullanici" or "iliski":
                // Unparsable input yields "1 = 0", so the filter matches nothing rather than being
                // dropped.
                _parcalar.Add(long.TryParse(deger.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? $"{q} = {P(n)}" : "1 = 0");
                break;
            case "para" or "ondalik" or "yuzde":
                _parcalar.Add(Cevir.OndalikVeyaNull(deger) is { } m ? $"{q} = {P(m)}" : "1 = 0");
                break;
            case "tarih" or "tarihsaat":
                // Dates and date-times match on the day only.
                _parcalar.Add($"substr({q}, 1, 10) = {P(deger)}");
                break;
            case "secim":
                _parcalar.Add($"{q} = {P(deger)}");
                break;
            default:
                // Text matches exactly for conditions and by containment for request filters.
                _parcalar.Add(esitlik ? $"{q} = {P(deger)}" : Icerir(q, deger));
                break;
        }
    }

    /// <summary>Serbest metin: arama alanlarında (ilişkide hedefin arama alanlarında, seçimde seçenek adında,
    /// telefonda rakamlarda), sayıysa kayıt no'da da.</summary>
    public void AramaEkle(string? arama)
    {
        // Blank text adds no fragment and so does not restrict.
        if (string.IsNullOrWhiteSpace(arama)) return;
        var s = arama.Trim();
        var veya = new List<string>();
        foreach (var anahtar in t.AraAlanlari)
        {
            // Undefined and virtual fields have no column to search.
            if (t.Alan(anahtar) is not { Sanal: false } a) continue;
            var q = Db.QAd(a.Anahtar);
            switch (a.Tip)
            {
                // An undefined target falls to the default containment search; the subquery skips
                // the target's relation and choice fields.
                case "iliski" when a.Varlik != null && app.VarlikVar(a.Varlik):
                    var hedef = app.Varlik(a.Varlik);
                    var ic = hedef.AraAlanlari.Select(hedef.Alan).Where(h => h is { Sanal: false } && h.Tip is not ("iliski" or "secim"))
                        .Select(h => Icerir(Db.QAd(h!.Anahtar), s)).ToList();
                    if (ic.Count > 0) veya.Add($"{q} IN (SELECT id FROM {Db.QAd(hedef.Anahtar)} WHERE {string.Join(" OR ", ic)})");
                    break;
                case "secim":
                    // Options are matched by label in memory and their stored keys are queried; no
                    // match adds nothing.
                    var anahtarlar = (a.Secenekler ?? []).Where(kv => Tr.TrKucuk(kv.Value).Contains(Tr.TrKucuk(s), StringComparison.Ordinal)).Select(kv => P(kv.Key)).ToList();
                    if (anahtarlar.Count > 0) veya.Add($"{q} IN ({string.Join(", ", anahtarlar)})");
                    break;
                case "telefon":
                    veya.Add(Icerir(q, s));
                    // "0532 123" gives "532123"; the column is compared with spaces, dashes and
                    // parentheses removed, and only for three or more digits.
                    var rakam = new string(s.Where(char.IsDigit).ToArray()).TrimStart('0');
                    if (rakam.Length >= 3) veya.Add($"replace(replace(replace(replace({q}, ' ', ''), '-', ''), '(', ''), ')', '') LIKE {P("%" + rakam + "%")}");
                    break;
                default:
                    veya.Add(Icerir(q, s));
                    break;
            }
        }
        // A whole number also matches the record id.
        if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)) veya.Add($"id = {P(id)}");
        // With no searchable candidate the search matches nothing rather than everything.
        _parcalar.Add(veya.Count == 0 ? "1 = 0" : "(" + string.Join(" OR ", veya) + ")");
    }
}
