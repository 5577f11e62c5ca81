/*
 * Runs the defined reports and decides which ones the logged-in user may open. Special reports go
 * to the sector's report function. Table reports run as two SQL aggregate queries over one entity
 * table. Calistir resolves the period, builds the WHERE clause from the report condition plus an
 * optional date range, and groups rows through the Gruplama that Grup builds. Deger and Metin turn
 * the raw aggregates into decimals and text, and RaporSonucu carries the table, the totals and a
 * chart series of the first measure.
 */
using System.Globalization;

namespace ALMERO.Veri;

/// <summary>Tanımlı raporlar: erişim, çalıştırma (gruplar, ölçümler, toplamlar) ve özel raporlar.</summary>
public sealed class Raporlar(Uygulama app)
{
    /// <summary>
    /// These are the allowed measure names; Olcum maps them to COUNT, TOTAL, AVG, MIN and MAX in
    /// that order.
    /// </summary>
    private static readonly string[] Islemler = ["say", "topla", "ortalama", "en_az", "en_cok"];

    /// <summary>Kullanıcının açabildiği raporlar; önce menüdeki sırayla, sonra tanım sırasıyla.</summary>
    public IReadOnlyList<RaporTanim> Erisilebilir()
    {
        // Menu keys come first, then all defined keys. Distinct keeps the first occurrence, so a
        // report appears once at its menu position, and OfType drops menu keys that have no
        // definition.
        var menude = app.Tanim.Menu.SelectMany(g => g.Ogeler).Where(o => o.Tur == "rapor").Select(o => o.Anahtar);
        return [.. menude.Concat(app.Tanim.Raporlar.Keys).Distinct(StringComparer.Ordinal)
            .Select(k => app.Tanim.Raporlar.GetValueOrDefault(k)).OfType<RaporTanim>().Where(Erisebilir)];
    }

    /// <summary>Rapor kullanıcının rolüne açık ve (özel değilse) varlığı okunabilir.</summary>
    public bool Erisebilir(RaporTanim r)
        => app.Kimlik.Girisli && app.Kimlik.RolIzinli(r.Roller) && (r.Ozel || r.Varlik != null && app.Kimlik.Izin(r.Varlik, "oku"));

    /// <summary>Raporun tanımı; tanımsız ya da kullanıcıya kapalıysa <see cref="Hata"/>.</summary>
    public RaporTanim RaporTanimi(string anahtar)
    {
        if (!app.Tanim.Raporlar.TryGetValue(anahtar, out var r)) throw new Hata("Tanımsız rapor: " + anahtar);
        if (!Erisebilir(r)) throw new Hata("Bu raporu açma yetkiniz yok.");
        return r;
    }

    /// <summary>Özel raporun içeriği, sektörün rapor işlevinden.</summary>
    public object? Ozel(string anahtar, SayfaBaglami b)
    {
        var r = RaporTanimi(anahtar);
        if (!r.Ozel) throw new Hata(r.Baslik + " özel bir rapor değil.");
        // A special report needs both the Ozel flag and a registered function; a missing function
        // raises Hata naming the key.
        var fn = app.Davranis.RaporFn(anahtar) ?? throw new Hata("Taşınmamış fonksiyon: raporlar." + anahtar);
        return fn(app, b);
    }

    /// <summary>Raporu <paramref name="bas"/>–<paramref name="bit"/> ("yyyy-MM-dd", dahil) döneminde çalıştırır;
    /// verilmeyen sınır raporun varsayılan döneminden gelir. Tanınmayan ölçüm <see cref="Hata"/> verir.</summary>
    public RaporSonucu Calistir(string anahtar, string? bas = null, string? bit = null)
    {
        var r = RaporTanimi(anahtar);
        if (r.Ozel || r.Varlik == null) throw new Hata(r.Baslik + " özel bir rapordur; tablo olarak çalıştırılamaz.");
        var t = app.Varlik(r.Varlik);
        var olcumler = r.Olcumler.Select(o => Olcum(t, o)).ToList();
        // The date field is used only if it exists as a column. Otherwise there is no date filter,
        // and the "tumu" period collapses to today.
        var tarihAlani = r.TarihAlani is { } ta && Sema.SutunVar(t, ta) ? ta : null;
        var (b0, b1) = Donem(r.Donem, tarihAlani == null ? null : t, tarihAlani);
        // Absent or unparsable bounds fall back to the default period. A start later than the end
        // is swapped with it.
        var d0 = Cevir.Tarih(bas)?.Date ?? b0;
        var d1 = Cevir.Tarih(bit)?.Date ?? b1;
        if (d0 > d1) (d0, d1) = (d1, d0);
        var basMetni = d0.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var bitMetni = d1.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        var s = new ListeSorgusu(app, t);
        s.KosulEkle(r.Kosul);
        var where = s.Where;
        if (tarihAlani != null)
            where = SorguEki.Ve(where, $"substr({Db.QAd(tarihAlani)}, 1, 10) BETWEEN {s.P(basMetni)} AND {s.P(bitMetni)}");
        var grup = Grup(t, r.Grup);
        // Each measure is aliased o0, o1 and so on, so its value can be read back from a row by
        // index.
        var secim = string.Join(", ", olcumler.Select((o, i) => o.Sql + " AS o" + i.ToString(CultureInfo.InvariantCulture)));
        var tablo = Db.QAd(t.Anahtar);
        List<Kayit> gruplar, toplam;
        using (var b = app.AramaBaglantisi())
        {
            // Both queries share the same WHERE clause and parameters. The grouped query runs only
            // when there is a grouping, and the totals query always yields one row, with n as the
            // record count.
            gruplar = grup.Ifade == null ? [] : Db.Satirlar(b, null, $"SELECT {grup.Ifade} AS g, {secim} FROM {tablo}{where} GROUP BY g", s.Parametreler.ToArray());
            toplam = Db.Satirlar(b, null, $"SELECT COUNT(*) AS n, {secim} FROM {tablo}{where}", s.Parametreler.ToArray());
        }
        // Without a grouping the whole period is one row, present only when there are records.
        if (grup.Ifade == null && toplam[0].Tam("n") > 0) gruplar = [toplam[0]];

        // The Gruplama labels and orders the rows, and Deger converts each measure value.
        var satirlar = grup.Sirala(gruplar.Select(g => new GrupSatiri(g["g"], grup.Etiket(g["g"]),
            [.. olcumler.Select((o, i) => Deger(o, g["o" + i.ToString(CultureInfo.InvariantCulture)]))]))).ToList();
        var toplamlar = olcumler.Select((o, i) => Deger(o, toplam[0]["o" + i.ToString(CultureInfo.InvariantCulture)])).ToList();

        // The chart shows the first measure; dated groups keep their last 24, others their 24 largest.
        var grafik = satirlar.Select(x => (x.Etiket, x.Degerler.Count > 0 ? x.Degerler[0] ?? 0m : 0m)).ToList();
        // For example, with 30 groups, dated ones keep the last 24 in sorted order. Others keep
        // the values at or above the 24th largest, in table order, and Take caps them at 24, so a
        // tie at the threshold can drop later groups.
        if (grafik.Count > 24)
        {
            if (grup.Tarihli) grafik = grafik.Skip(grafik.Count - 24).ToList();
            else
            {
                var esik = grafik.Select(g => g.Item2).OrderByDescending(d => d).ElementAt(23);
                grafik = grafik.Where(g => g.Item2 >= esik).Take(24).ToList();
            }
        }

        return new RaporSonucu
        {
            Rapor = r, Varlik = t, Bas = basMetni, Bit = bitMetni, TarihFiltreli = tarihAlani != null, GrupBasligi = grup.Baslik,
            Olcumler = r.Olcumler,
            Toplamlar = toplamlar,
            ToplamMetinleri = [.. olcumler.Select((o, i) => Metin(o, toplamlar[i]))],
            Satirlar = [.. satirlar.Select(x => new RaporSatiri(x.Etiket, [.. olcumler.Select((o, i) => Metin(o, x.Degerler[i]))]))],
            Grafik = grafik,
            GrafikBicimi = olcumler.Count > 0 && olcumler[0].Alan?.Tip == "para" ? "para" : "sayi",
        };
    }

    private sealed record OlcumSql(string Islem, AlanTanim? Alan, string Sql);

    private static OlcumSql Olcum(VarlikTanim t, RaporOlcum o)
    {
        // An unknown measure name raises Hata that lists the allowed names.
        if (!Islemler.Contains(o.Islem)) throw new Hata($"Rapor ölçümü tanınmıyor: '{o.Islem}' ({string.Join(", ", Islemler)}).");
        if (o.Islem == "say") return new(o.Islem, null, "COUNT(*)");
        var a = t.Alan(o.Alan);
        // Every measure except "say" needs a numeric, stored field; a missing field, a non-numeric
        // one and a virtual one all fail the same way.
        if (a is not { Sayisal: true, Sanal: false }) throw new Hata($"Rapor ölçümü '{o.Etiket}': '{o.Alan}' sayısal, saklanan bir alan değil.");
        var q = Db.QAd(a.Anahtar);
        return new(o.Islem, a, o.Islem switch { "topla" => $"TOTAL({q})", "ortalama" => $"AVG({q})", "en_az" => $"MIN({q})", _ => $"MAX({q})" });
    }

    /// <summary>
    /// Count and sum go through Cevir.Ondalik, while average, min and max use the null-keeping
    /// variant. Their empty result can therefore reach Metin as null and print as an empty cell.
    /// </summary>
    private static decimal? Deger(OlcumSql o, object? d) => o.Islem is "say" or "topla" ? Cevir.Ondalik(d) : Cevir.OndalikVeyaNull(d);

    private static string Metin(OlcumSql o, decimal? d)
    {
        if (d is not { } v) return "";
        // Measures without a field, which are the counts, print as whole numbers.
        if (o.Alan is null) return Tr.SayiBicim(v, 0);
        if (o.Alan.Tip == "para") return Tr.ParaBicim(v, o.Alan.Simge ?? "₺");
        // An average of whole numbers still shows its fraction.
        return Tr.SayiBicim(v, o.Islem == "ortalama" ? Math.Max(1, o.Alan.EtkinBasamak) : o.Alan.EtkinBasamak);
    }

    // Default period of a report; "tumu" spans the records' own dates (today when there are none).
    private (DateTime, DateTime) Donem(string? donem, VarlikTanim? t, string? alan)
    {
        var bugun = DateTime.Today;
        var ay1 = new DateTime(bugun.Year, bugun.Month, 1);
        switch (donem)
        {
            // "bu_ay" runs from the 1st of this month to today, and "son_30_gun" covers 30 days
            // including today. Any other or missing value runs from the 1st of the month eleven
            // months back to today, which is twelve calendar months.
            case "bu_ay": return (ay1, bugun);
            case "bu_yil": return (new DateTime(bugun.Year, 1, 1), bugun);
            case "son_30_gun": return (bugun.AddDays(-29), bugun);
            case "tumu":
                if (t == null || alan == null) return (bugun, bugun);
                var q = Db.QAd(alan);
                var uc = app.Db.Satir($"SELECT MIN(substr({q}, 1, 10)) AS en_az, MAX(substr({q}, 1, 10)) AS en_cok FROM {Db.QAd(t.Anahtar)} WHERE {q} IS NOT NULL AND {q} <> ''");
                var en0 = Cevir.Tarih(uc?["en_az"])?.Date ?? bugun;
                var en1 = Cevir.Tarih(uc?["en_cok"])?.Date ?? bugun;
                // The span always contains today. It starts at the earlier of the first record
                // date and today, and ends at the later of the last record date and today. Nulls
                // and empty strings are left out of MIN and MAX.
                return (en0 < bugun ? en0 : bugun, en1 > bugun ? en1 : bugun);
            default: return (ay1.AddMonths(-11), bugun);
        }
    }

    private sealed record GrupSatiri(object? Anahtar, string Etiket, List<decimal?> Degerler);

    private sealed class Gruplama
    {
        public string? Ifade { get; init; }
        /// <summary>
        /// The defaults describe no grouping: no SQL expression, every row labelled "Tüm kayıtlar",
        /// and the order left unchanged.
        /// </summary>
        public string Baslik { get; init; } = "Grup";
        public bool Tarihli { get; init; }
        public Func<object?, string> Etiket { get; init; } = _ => "Tüm kayıtlar";
        public Func<IEnumerable<GrupSatiri>, IEnumerable<GrupSatiri>> Sirala { get; init; } = l => l;
    }

    // "alan:ay" | "alan:gun" | "alan:yil" groups a date by period; a field key groups by its value.
    private Gruplama Grup(VarlikTanim t, string? tanim)
    {
        // An empty definition returns the no-grouping default, titled "Dönem".
        if (string.IsNullOrWhiteSpace(tanim)) return new Gruplama { Baslik = "Dönem" };
        var parca = tanim.Split(':', 2);
        var a = t.Alan(parca[0]);
        var q = Db.QAd(parca[0]);
        var bos = "(Boş)";
        // A colon suffix forces date grouping, even on a field that is not a date. A date or
        // datetime field without a suffix groups by day, and unknown suffixes also fall back to
        // day.
        if (parca.Length == 2 || a?.Tip is "tarih" or "tarihsaat")
        {
            var (uzunluk, baslik, bicim) = (parca.Length == 2 ? parca[1] : "gun") switch
            {
                "ay" => (7, "Ay", "MMMM yyyy"),
                "yil" => (4, "Yıl", "yyyy"),
                _ => (10, "Gün", "dd.MM.yyyy"),
            };
            // For example, "alan:ay" groups on the first 7 characters, year and month. A key that
            // does not parse in that shape, including null, is labelled "(Boş)". Null keys sort
            // last and the rest in ordinal text order, which is chronological for ISO-formatted
            // values.
            return new Gruplama
            {
                Ifade = $"substr({q}, 1, {uzunluk.ToString(CultureInfo.InvariantCulture)})", Baslik = baslik, Tarihli = true,
                Etiket = d => Cevir.MetinVeyaNull(d) is { } m
                    && DateTime.TryParseExact(m, uzunluk switch { 7 => "yyyy-MM", 4 => "yyyy", _ => "yyyy-MM-dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var g)
                    ? g.ToString(bicim, Tr.Kultur) : bos,
                Sirala = l => l.OrderBy(x => x.Anahtar == null ? 1 : 0).ThenBy(x => Cevir.Metin(x.Anahtar), StringComparer.Ordinal),
            };
        }
        // A plain key that is not a field of the entity raises Hata.
        if (a == null) throw new Hata("Rapor gruplaması tanınmıyor: " + tanim);
        var ad = StringComparer.Create(Tr.Kultur, true);
        // Option keys map to their definition position. Other values get int.MaxValue, so they
        // sort after the options and then by label, using the culture's case-insensitive
        // comparison.
        var secenekSirasi = (a.Secenekler ?? []).Keys.Select((k, i) => (k, i)).ToDictionary(x => x.k, x => x.i, StringComparer.Ordinal);
        return new Gruplama
        {
            Ifade = q, Baslik = a.Etiket,
            Etiket = d => Cevir.NullVeyaBos(d) ? bos : Alan.Goster(a, d, app) is { Length: > 0 } m ? m : bos,
            // Choice groups follow the definition's option order; the rest go alphabetically, empty last.
            Sirala = l => l.OrderBy(x => x.Etiket == bos ? 1 : 0)
                .ThenBy(x => secenekSirasi.GetValueOrDefault(Cevir.Metin(x.Anahtar), int.MaxValue))
                .ThenBy(x => x.Etiket, ad),
        };
    }
}

/// <summary>Çalıştırılmış raporun sonucu.</summary>
public sealed class RaporSonucu
{
    public required RaporTanim Rapor { get; init; }
    public required VarlikTanim Varlik { get; init; }
    /// <summary>Dönem başı, her zaman "yyyy-MM-dd".</summary>
    public string Bas { get; init; } = "";
    /// <summary>Dönem sonu, her zaman "yyyy-MM-dd".</summary>
    public string Bit { get; init; } = "";
    /// <summary>Kayıtlar dönemle süzüldü (raporun tarih alanı var).</summary>
    public bool TarihFiltreli { get; init; }
    /// <summary>Grup sütununun başlığı.</summary>
    public string GrupBasligi { get; init; } = "";
    /// <summary>Tablo başlıkları: grup, sonra ölçümler.</summary>
    public IEnumerable<string> Basliklar => [GrupBasligi, .. Olcumler.Select(o => Tr.TrBasBuyuk(o.Etiket))];
    public IReadOnlyList<RaporOlcum> Olcumler { get; init; } = [];
    /// <summary>Ölçüm başına genel toplam; null değer yok demektir.</summary>
    public IReadOnlyList<decimal?> Toplamlar { get; init; } = [];
    /// <summary>Ölçüm başına genel toplamın metni; "" boş hücre.</summary>
    public IReadOnlyList<string> ToplamMetinleri { get; init; } = [];
    public IReadOnlyList<RaporSatiri> Satirlar { get; init; } = [];
    /// <summary>İlk ölçümün grup değerleri, en çok 24 grup.</summary>
    public IReadOnlyList<(string, decimal)> Grafik { get; init; } = [];
    /// <summary>"para" ya da "sayi".</summary>
    public string GrafikBicimi { get; init; } = "sayi";
}

/// <summary>Rapor tablosunun bir satırı: grup etiketi ve ölçüm başına metin.</summary>
public sealed record RaporSatiri(string GrupEtiketi, IEnumerable<string> Metinler);
