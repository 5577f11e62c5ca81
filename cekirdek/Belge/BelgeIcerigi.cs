namespace ALMERO.Belge;

/// <summary>
/// Belge içeriği: sırayla eklenen bloklar (tablo, paragraf, bölüm, kutu, sütun…). Belgenin kendisi
/// (<see cref="BelgeYazici"/>) ve kutuların, sütunların iç içerikleri bu türdendir.
/// </summary>
public class BelgeIcerigi
{
    /// <summary>
    /// Eklenen bloklar, eklenme sırasıyla. BelgeServisi tablo genişliklerini onarırken bu listeyi
    /// yansıma ile okur ve yuvalarını değiştirir; adı ve türü (yazılabilir IList) bu yüzden sabittir.
    /// </summary>
    internal List<object> Bloklar { get; } = [];

    /// <summary>
    /// Tablo ekler. <paramref name="genislikler"/> göreli ağırlıklardır (içerik genişliğine ölçeklenir;
    /// null ise sütunlar eşit); <paramref name="sagaHizali"/> sağa hizalı sütun sıralarıdır. Hücreler
    /// null olabilir ve **kalın** işaretlemesi taşıyabilir. Uzun tablo sayfa aşınca başlık yinelenir.
    /// </summary>
    public void Tablo(IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<string?>> satirlar,
        IEnumerable<int>? sagaHizali = null, IReadOnlyList<string?>? toplamSatiri = null,
        IReadOnlyList<float>? genislikler = null, float? enAzSatirYuksekligi = null)
    {
        var liste = satirlar.Select(s => (IReadOnlyList<string?>)s.ToList()).ToList();
        var sutun = Math.Max(basliklar.Count, liste.Count == 0 ? 0 : liste.Max(s => s.Count));
        Bloklar.Add(new TabloBlogu
        {
            Basliklar = basliklar.ToList(),
            Satirlar = liste,
            SagaHizali = (sagaHizali ?? []).ToHashSet(),
            ToplamSatiri = toplamSatiri?.ToList(),
            Genislikler = genislikler?.ToList() ?? Enumerable.Repeat(1f, sutun).ToList(),
            EnAzSatirYuksekligi = enAzSatirYuksekligi,
        });
    }

    /// <summary>Paragraf ekler; metin **kalın** işaretlemesi taşıyabilir.</summary>
    public void Paragraf(string metin) => Bloklar.Add(new ParagrafBlogu(metin ?? ""));

    /// <summary>
    /// Etiket/değer çiftlerini <paramref name="sutunSayisi"/> sütunlu bir ızgarada yazar. Etiketler
    /// düz metindir, değerler işaretleme taşıyabilir.
    /// </summary>
    public void TanimTablosu(IEnumerable<(string Etiket, string Deger)> ciftler, int sutunSayisi = 2)
        => Bloklar.Add(new TanimBlogu(ciftler.ToList(), Math.Max(1, sutunSayisi)));

    /// <summary>Bölüm başlığı ekler; başlık sonraki blokla aynı sayfada kalır.</summary>
    public void Bolum(string baslik) => Bloklar.Add(new BolumBlogu(baslik ?? ""));

    /// <summary>Sağa yaslı toplamlar bloğu ekler; son satır genel toplam olarak vurgulanır.</summary>
    public void Toplamlar(IEnumerable<(string Etiket, string Metin)> toplamlar)
        => Bloklar.Add(new ToplamlarBlogu(toplamlar.ToList()));

    /// <summary>Etiketli uzun metin ekler; metin işaretleme taşıyabilir.</summary>
    public void UzunMetin(string etiket, string metin) => Bloklar.Add(new UzunMetinBlogu(etiket ?? "", metin ?? ""));

    /// <summary>Yan yana imza alanları ekler (ör. "Teslim eden", "Teslim alan").</summary>
    public void Imzalar(params string[] etiketler) => Bloklar.Add(new ImzalarBlogu(etiketler));

    /// <summary>Çerçeveli bir kutu ekler ve içine yazılacak içeriği döndürür.</summary>
    public BelgeIcerigi Kutu(string? baslik = null)
    {
        var kutu = new KutuBlogu(new BelgeIcerigi(), baslik);
        Bloklar.Add(kutu);
        return kutu.Icerik;
    }

    /// <summary>Yan yana eşit genişlikte kutular ekler (başlık başına bir kutu; boş başlık başlıksız kutudur).</summary>
    public IReadOnlyList<BelgeIcerigi> Kutular(params string[] basliklar)
    {
        var kutular = basliklar.Select(b => new KutuBlogu(new BelgeIcerigi(), string.IsNullOrEmpty(b) ? null : b)).ToList();
        Bloklar.Add(new KutularBlogu(kutular));
        return kutular.Select(k => k.Icerik).ToList();
    }

    /// <summary>Yan yana eşit genişlikte çerçevesiz sütunlar ekler ve içeriklerini döndürür.</summary>
    public IReadOnlyList<BelgeIcerigi> Sutunlar(int adet)
    {
        var sutunlar = Enumerable.Range(0, Math.Max(1, adet)).Select(_ => new BelgeIcerigi()).ToList();
        Bloklar.Add(new SutunlarBlogu(sutunlar));
        return sutunlar;
    }
}

// Block records. BelgeServisi reads TabloBlogu, KutuBlogu, KutularBlogu and SutunlarBlogu by their
// type and property names and clones TabloBlogu through the record clone method, so those names stay.

/// <summary>Tablo bloğu; genişlikler göreli ağırlıklardır.</summary>
internal sealed record TabloBlogu
{
    public IReadOnlyList<string> Basliklar { get; init; } = [];
    public IReadOnlyList<IReadOnlyList<string?>> Satirlar { get; init; } = [];
    public IReadOnlySet<int> SagaHizali { get; init; } = new HashSet<int>();
    public IReadOnlyList<string?>? ToplamSatiri { get; init; }
    public IReadOnlyList<float> Genislikler { get; init; } = [];
    public float? EnAzSatirYuksekligi { get; init; }
}

/// <summary>Çerçeveli kutu (11 nk iç boşluk).</summary>
internal sealed record KutuBlogu(BelgeIcerigi Icerik, string? Baslik);

/// <summary>Yan yana kutular (aralarında 10 nk).</summary>
internal sealed record KutularBlogu(List<KutuBlogu> Kutular);

/// <summary>Yan yana çerçevesiz sütunlar (aralarında 16 nk).</summary>
internal sealed record SutunlarBlogu(List<BelgeIcerigi> Sutunlar);

internal sealed record BaslikBlogu(string Baslik, string? AltBaslik, string? BelgeNo, DateTime Tarih);
internal sealed record ParagrafBlogu(string Metin);
internal sealed record BolumBlogu(string Baslik);
internal sealed record TanimBlogu(List<(string Etiket, string Deger)> Ciftler, int SutunSayisi);
internal sealed record ToplamlarBlogu(List<(string Etiket, string Metin)> Satirlar);
internal sealed record UzunMetinBlogu(string Etiket, string Metin);
internal sealed record ImzalarBlogu(string[] Etiketler);
