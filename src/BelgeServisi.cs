/*
 * Builds printable documents from application records and turns them into PDF files, print jobs
 * and option lists. Uret sends a request either to a generic record dump or to a document defined
 * in the module. Both start from Yazici, which writes the header from the company data. Tables are
 * sized by measuring their text in Segoe UI: TabloYaz sizes a table as it is written, and
 * TablolariOnar goes back over finished documents by reflection on their block list and replaces
 * widths that are too narrow. When a portrait document has a table that cannot fit, both paths
 * switch the writer to landscape unless it is flagged Fis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ALMERO.Belge;
using ALMERO.Veri;

namespace ALMERO.Arayuz;

/// <summary>
/// Belge üretim hattı. Kayıt dökümü, modülde tanımlı belgeleri ve PDF dosyası
/// seçeneklerini üretir; tablolar için metin ölçüsüyle sütun genişliği seçer.
/// </summary>
public static class BelgeServisi
{
    /// <summary>
    /// Yerleşim ölçüleri — düşey ve yatay A4'ün iç genişliği (nokta).
    /// </summary>
    private const float DikeyIcerik = 504.58002f;

    /// <summary>
    /// Landscape width, used when GuvenliGenislikler is asked for landscape without an explicit
    /// width, and as the width for the second pass in TablolariOnar.
    /// </summary>
    private const float YatayIcerik = 751.19f;

    /// <summary>
    /// Added to both the widest-word and the widest-line measure of every column, so a column
    /// always has this much room beyond its text.
    /// </summary>
    private const float HucreBoslugu = 14f;

    /// <summary>
    /// Every reflection lookup in IcerigiOnar uses these flags, so both public and non-public
    /// instance properties and the clone method are found.
    /// </summary>
    private const System.Reflection.BindingFlags IcUye = System.Reflection.BindingFlags.Instance
        | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;

    /// <summary>Metin genişliği ölçümünde kullanılan yazı tipleri.</summary>
    private static readonly Typeface Normal = new(
        new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private static readonly Typeface Kalin = new(
        new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

    /// <summary>Firma kimliği — belge başlıklarında kullanılan firma bilgileri.</summary>
    public static ALMERO.Belge.FirmaBilgisi Firma(Veri.Uygulama app)
    {
        // Blank text fields become null rather than empty strings. The phone number is also passed
        // through Tr.TelefonBicim.
        var f = app.Firma;
        var bilgi = new ALMERO.Belge.FirmaBilgisi
        {
            Ad = f.Ad,
            LogoYolu = f.LogoYolu,
            Adres = string.IsNullOrWhiteSpace(f.Adres) ? null : f.Adres,
            Telefon = string.IsNullOrWhiteSpace(f.Telefon) ? null : Tr.TelefonBicim(f.Telefon),
            Eposta = string.IsNullOrWhiteSpace(f.Eposta) ? null : f.Eposta,
            WebSitesi = string.IsNullOrWhiteSpace(f.Web) ? null : f.Web,
            VergiDairesi = string.IsNullOrWhiteSpace(f.VergiDairesi) ? null : f.VergiDairesi,
            VergiNo = string.IsNullOrWhiteSpace(f.VergiNo) ? null : f.VergiNo,
        };
        // The MERSİS number has no field of its own and is added as an extra line only when it is
        // filled in.
        if (!string.IsNullOrWhiteSpace(f.Mersis))
            bilgi.EkSatirlar.Add("MERSİS No: " + f.Mersis);
        return bilgi;
    }

    /// <summary>
    /// Firma kimliği, marka adı, ana renk ve alt notla belge yazıcısı kurar; başlığı
    /// verilen tarihle (yoksa bugünle) yazar.
    /// </summary>
    public static BelgeYazici Yazici(Veri.Uygulama app, string baslik, string altBaslik = null,
        string belgeNo = null, DateTime? tarih = null, bool yatay = false)
    {
        var belge = new BelgeYazici(Firma(app), app.Marka.Ad)
        {
            AnaRenk = app.Tanim.Renk,
        };
        // A blank footer note is stored as null, following the same rule as the company fields.
        belge.AltNot = string.IsNullOrWhiteSpace(app.Firma.BelgeAltNotu) ? null : app.Firma.BelgeAltNotu;
        belge.Yatay = yatay;
        // The header is written last, after orientation has been set. The date falls back to today
        // when none is given.
        belge.Baslik(baslik, altBaslik, belgeNo, tarih ?? DateTime.Today);
        return belge;
    }

    // --- Kayıt dökümü ------------------------------------------------------

    /// <summary>Kaydın okunur dökümü — bilgi blokları, kalem tablosu, toplamlar ve uzun metinler.</summary>
    public static BelgeYazici KayitDokumu(Veri.Uygulama app, string v, long id)
    {
        var d = app.Motor.Dokum(v, id);
        // The document date is read from the olusturma field of the dumped record.
        var blg = Yazici(app, d.Baslik, d.Ad, tarih: Cevir.Tarih(d.Kayit["olusturma"]));
        // Label texts are escaped with BelgeBicim.Kacis. An empty text is shown as an em dash so
        // the cell is never blank.
        blg.TanimTablosu(d.Ciftler.Select(c => (c.Etiket,
            c.Metin.Length > 0 ? BelgeBicim.Kacis(c.Metin) : "—")), 2);
        var kalemler = d.Kalemler;
        // The item section and the totals are optional and are skipped when missing or empty.
        if (kalemler != null)
        {
            blg.Bolum(kalemler.Tanim.Baslik);
            KalemTablosuYaz(blg, kalemler);
        }
        if (d.Toplamlar.Count > 0)
            blg.Toplamlar(d.Toplamlar);
        foreach (var (etiket, metin) in d.UzunMetinler)
            blg.UzunMetin(etiket, BelgeBicim.Kacis(metin));
        // Every dump ends with the two signature slots, whatever its content.
        blg.Imzalar("Teslim eden", "Teslim alan");
        return blg;
    }

    /// <summary>
    /// Kalem tablosunu sıra numarasıyla, sayısal sütunlar sağa hizalı ve varsa
    /// toplam satırıyla yazar.
    /// </summary>
    public static void KalemTablosuYaz(BelgeIcerigi b, KalemTablosu k)
    {
        // A leading "#" column holds 1-based row numbers, so every source column index moves up by
        // one in the output.
        var basliklar = new List<string> { "#" };
        basliklar.AddRange(k.Sutunlar.Select(a => a.Etiket));
        var satirlar = k.Satirlar.Select((s, i) =>
        {
            var satir = new List<string> { (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) };
            // Null cells stay null so they are skipped when measuring. All other cells are
            // escaped.
            satir.AddRange(s.Select(h => h != null ? BelgeBicim.Kacis(h) : null));
            return (IReadOnlyList<string>)satir;
        }).ToList();
        // Numeric columns are right-aligned at their shifted indices. For example, numeric source
        // columns 0 and 2 become output columns 1 and 3.
        var saga = k.Sutunlar.Select((a, i) => (a, i)).Where(x => x.a.Sayisal).Select(x => x.i + 1).ToList();
        List<string> toplam = null;
        if (k.ToplamSatiri != null)
        {
            // The total row gets an empty cell under "#". If its first data cell is empty, that
            // cell is labelled "Toplam".
            toplam = new List<string> { "" };
            toplam.AddRange(k.ToplamSatiri.Select(x => x ?? ""));
            if (toplam.Count > 1 && toplam[1] == "") toplam[1] = "Toplam";
        }
        TabloYaz(b, basliklar, satirlar, saga, toplam);
    }

    /// <summary>
    /// <see cref="BelgeIcerigi.Tablo"/> çağrısı — en az satır yüksekliği verilmeden.
    /// </summary>
    public static void TabloYaz(BelgeIcerigi b, IReadOnlyList<string> basliklar,
        IEnumerable<IReadOnlyList<string>> satirlar, IEnumerable<int> sagaHizali = null,
        IReadOnlyList<string> toplamSatiri = null)
        => TabloYaz(b, basliklar, satirlar, sagaHizali, toplamSatiri, null);

    /// <summary>
    /// Tabloyu ölçülmüş sütun genişlikleriyle yazar: genişlik seçilemiyorsa dikey
    /// belge yataya çevrilir; yine seçilemiyorsa metin uzunluğu oranları kullanılır.
    /// </summary>
    public static void TabloYaz(BelgeIcerigi b, IReadOnlyList<string> basliklar,
        IEnumerable<IReadOnlyList<string>> satirlar, IEnumerable<int> sagaHizali,
        IReadOnlyList<string> toplamSatiri, float? enAzSatirYuksekligi)
    {
        // Rows are turned into a list once, because the measuring code may enumerate them twice
        // and Tablo enumerates them again.
        var satirListesi = satirlar.ToList();
        // Only a BelgeYazici has a page width and orientation. For any other content the portrait
        // width is assumed and orientation never changes.
        var blg = b as BelgeYazici;
        var genislik = blg?.IcerikGenisligi ?? DikeyIcerik;
        var guvenli = GuvenliGenislikler(basliklar, satirListesi, toplamSatiri, blg?.Yatay == true, genislik);
        // Writers flagged Fis, or already in landscape, keep their orientation. For them a failed
        // fit goes straight to the ratio fallback.
        if (guvenli == null && blg != null && !blg.Yatay && !blg.Fis)
        {
            // Dikeyde sığmıyorsa yataya geçilir.
            blg.Yatay = true;
            guvenli = GuvenliGenislikler(basliklar, satirListesi, toplamSatiri, true, blg.IcerikGenisligi);
        }
        // If no point widths fit even in landscape, the character-count ratios from EnAzOranlari
        // are passed instead.
        b.Tablo(basliklar, satirListesi, sagaHizali, toplamSatiri,
            guvenli ?? EnAzOranlari(basliklar, satirListesi, toplamSatiri), enAzSatirYuksekligi);
    }

    /// <summary>
    /// Kâğıt yönüne göre içerik genişliğiyle sütun genişliklerini (nokta) seçer.
    /// </summary>
    public static IReadOnlyList<float> GuvenliGenislikler(IReadOnlyList<string> basliklar,
        IReadOnlyList<IReadOnlyList<string>> satirlar, IReadOnlyList<string> toplamSatiri, bool yatay)
        => GuvenliGenislikler(basliklar, satirlar, toplamSatiri, yatay, yatay ? YatayIcerik : DikeyIcerik);

    /// <summary>
    /// Sütun genişlikleri (nokta): her sütun en az en uzun sözcüğü kadar geniştir;
    /// kalan alan satırların tam genişliğine göre paylaştırılır. En uzun sözcükler
    /// bile <paramref name="icerikGenisligi"/> içine sığmıyorsa null döner.
    /// </summary>
    public static IReadOnlyList<float> GuvenliGenislikler(IReadOnlyList<string> basliklar,
        IReadOnlyList<IReadOnlyList<string>> satirlar, IReadOnlyList<string> toplamSatiri, bool yatay, float icerikGenisligi)
    {
        var genislik = icerikGenisligi;
        // The column count is the larger of the header count and the longest row, so short rows
        // simply lack cells. A table with no columns returns null.
        var sutunSayisi = Math.Max(basliklar.Count,
            satirlar.Count == 0 ? 0 : satirlar.Max(s => s.Count));
        if (sutunSayisi == 0)
            return null;
        var sozcukGenisligi = new float[sutunSayisi];   // en uzun sözcük
        var satirGenisligi = new float[sutunSayisi];    // en uzun satır
        for (var i = 0; i < sutunSayisi; i++)
        {
            var icerikler = new List<(string Metin, float Punto, bool Kalin)>();
            // Headers are measured bold at 8.5 pt and cells at 9 pt. A cell containing "**" is
            // measured bold as a whole.
            if (i < basliklar.Count) // başlık: 8,5 pt kalın
                icerikler.Add((basliklar[i] ?? "", 8.5f, true));
            foreach (var satir in satirlar)
            {
                if (i >= satir.Count) continue;
                var h = satir[i];
                if (h != null) icerikler.Add((h, 9f, h.Contains("**", StringComparison.Ordinal)));
            }
            // A total cell is always measured bold.
            if (toplamSatiri != null && i < toplamSatiri.Count && toplamSatiri[i] != null)
                icerikler.Add((toplamSatiri[i], 9f, true));
            float enUzun = 0, bloklu = 0;
            foreach (var (metin, punto, kalin) in icerikler)
            {
                // The "**" markers are removed before measuring. Each line of a multi-line cell
                // counts separately: bloklu keeps the widest whole line and enUzun the widest
                // single word.
                foreach (var blok in metin.Replace("**", "").Split('\n'))
                {
                    bloklu = Math.Max(bloklu, Genislik(blok, punto, kalin));
                    foreach (var sozcuk in blok.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                        enUzun = Math.Max(enUzun, Genislik(sozcuk, punto, kalin));
                }
            }
            sozcukGenisligi[i] = enUzun + HucreBoslugu;
            // The line width is capped, but never below the word width. At 504.58 points the cap
            // is 227.06, so a 400-point line is reduced to 227.06 unless its longest word is
            // wider.
            satirGenisligi[i] = Math.Max(Math.Min(bloklu + HucreBoslugu,
                genislik * 0.45f), sozcukGenisligi[i]);   // satır payı genişliğin %45'ini aşmaz
        }
        // If the words alone don't fit, no wrapping can help, and the caller either turns the page
        // or falls back to ratios.
        if (sozcukGenisligi.Sum() > genislik)
            return null; // en uzun sözcükler bile sığmıyor
        // When every column can show its widest line, no sharing is needed.
        if (satirGenisligi.Sum() <= genislik)
            return satirGenisligi;
        // Otherwise each column keeps its word width and gets a share of the leftover space in
        // proportion to its slack. Example at 504.58: word widths 60/80/100 and line widths
        // 200/150/227 give slack 140/70/127 and leftover 264.58, so the result is about
        // 169.91/134.96/199.71, which sums to the full width.
        var fazla = satirGenisligi.Zip(sozcukGenisligi, (a, b) => a - b).ToArray();
        var fazlaToplam = fazla.Sum();
        var kalan = genislik - sozcukGenisligi.Sum();
        return sozcukGenisligi.Select((m, i) => m + (fazlaToplam <= 0 ? kalan / sutunSayisi
            : kalan * fazla[i] / fazlaToplam)).ToArray();
    }

    /// <summary>
    /// Belgedeki tüm tabloların sütun genişliklerini yeniden ölçer; dikey belgede
    /// sığmayan tablo varsa belge yataya çevrilip yeniden ölçülür.
    /// </summary>
    public static void TablolariOnar(BelgeYazici b)
    {
        // Reflection failures, bad casts or missing members stop the repair partway. Blocks
        // already replaced stay replaced, and the rest is drawn unchanged.
        try
        {
            // The first pass uses the writer's current width. Only a failed fit on a portrait,
            // non-Fis document causes the switch to landscape and a full second pass.
            if (!IcerigiOnar(b, b.IcerikGenisligi, b.Yatay) && !b.Yatay && !b.Fis)
            {
                b.Yatay = true;
                IcerigiOnar(b, YatayIcerik, true);
            }
        }
        catch (Exception ex) when (ex is System.Reflection.TargetInvocationException
            || ex is InvalidCastException or NullReferenceException or MissingMemberException or ArgumentException)
        {
            // Onarım tamamlanamazsa belge olduğu gibi çizilir.
        }
    }

    /// <summary>
    /// Alt içeriği olan blokları (kutu, kutular, sütunlar) özyinelemeli tarar;
    /// genişliği yetmeyen tabloların genişlikleri güvenli değerlerle değiştirilir.
    /// Verilen genişliğe sığmayan tablo varsa false döner.
    /// </summary>
    private static bool IcerigiOnar(BelgeIcerigi icerik, float genislik, bool yatay)
    {
        var basarili = true;
        // Bloklar is looked up with IcUye, so it can be found even when it is non-public. Its list
        // is edited in place by index.
        var bloklar = typeof(BelgeIcerigi)
            .GetProperty("Bloklar", IcUye)
            ?.GetValue(icerik) as System.Collections.IList;
        if (bloklar == null) return true; // iç özellik yoksa onaracak bir şey de yok
        for (var i = 0; i < bloklar.Count; i++)
        {
            var blok = bloklar[i];
            if (blok == null) continue;
            var tip = blok.GetType();
            // Blocks are recognised by type name. Any other block type is left alone and counts as
            // fitting.
            switch (tip.Name)
            {
                case "TabloBlogu":
                {
                    var basliklar = (IReadOnlyList<string>)tip.GetProperty("Basliklar", IcUye).GetValue(blok);
                    // Each row is copied into a string list to match the input shape
                    // GuvenliGenislikler expects.
                    var satirlar = ((System.Collections.IEnumerable)tip.GetProperty("Satirlar", IcUye).GetValue(blok))
                        .Cast<IReadOnlyList<string>>().Select(r =>
                            (IReadOnlyList<string>)r.Cast<string>().ToList()).ToList();
                    var toplam = (IReadOnlyList<string>)tip.GetProperty("ToplamSatiri", IcUye)
                        .GetValue(blok);
                    var toplamListesi = toplam?.ToList();
                    var mevcutlar = (IReadOnlyList<float>)tip.GetProperty("Genislikler", IcUye).GetValue(blok);
                    var guvenli = GuvenliGenislikler(basliklar, satirlar, toplamListesi, yatay, genislik);
                    // A table that can't fit still gets widths: its ratios are scaled to the
                    // available width. For example, ratios 5 and 15 at 500 points become 125 and
                    // 375.
                    if (guvenli == null)
                    {
                        basarili = false; // bu tablo verilen genişliğe sığmadı
                        var oranlar = EnAzOranlari(basliklar, satirlar, toplamListesi);
                        // The ratios are scaled to the width, so Yeterli compares them as points.
                        guvenli = oranlar.Select(o => genislik * o / oranlar.Sum()).ToArray();
                    }
                    // Widths are replaced only when the current ones fall short, so sizing that
                    // already works is kept.
                    if (!Yeterli(mevcutlar, guvenli, genislik))
                    {
                        // The block is copied through its record clone method <Clone>$. The copy
                        // receives the new widths and takes the original's place in the list.
                        var yeni = blok.GetType().GetMethod("<Clone>$", IcUye)
                            .Invoke(blok, null);
                        tip.GetProperty("Genislikler", IcUye)
                            .SetValue(yeni, guvenli);
                        bloklar[i] = yeni;
                    }
                    break;
                }
                case "KutuBlogu":
                {
                    var prop = tip.GetProperty("Icerik", IcUye);
                    var alt = prop?.GetValue(blok) as BelgeIcerigi;
                    if (alt != null)
                        basarili &= IcerigiOnar(alt, genislik - 2 * 11, yatay);
                    break;
                }
                case "KutularBlogu":
                {
                    var sutunlar = tip.GetProperty("Kutular", IcUye)?.GetValue(blok) as System.Collections.IList;
                    if (sutunlar == null || sutunlar.Count == 0) break;
                    // Boxes share the width after gaps, and each loses 22 points. For example, 500
                    // points and 3 boxes give (500 − 20) / 3 − 22 = 138.
                    var sutunGenisligi = (genislik - 5 * 2 * (sutunlar.Count - 1)) / sutunlar.Count - 2 * 11;
                    foreach (var sutun in sutunlar)
                    {
                        var alt = sutun?.GetType().GetProperty("Icerik", IcUye)?.GetValue(sutun) as BelgeIcerigi;
                        if (alt != null)
                            basarili &= IcerigiOnar(alt, sutunGenisligi, yatay);
                    }
                    break;
                }
                case "SutunlarBlogu":
                {
                    var sutunlar = tip.GetProperty("Sutunlar", IcUye)?.GetValue(blok) as System.Collections.IList;
                    if (sutunlar == null || sutunlar.Count == 0) break;
                    // Columns share the width after 16-point gaps. For example, 500 points and 2
                    // columns give (500 − 16) / 2 = 242.
                    var sutunGenisligi = (genislik - 16 * (sutunlar.Count - 1)) / sutunlar.Count;
                    foreach (var sutun in sutunlar)
                    {
                        var alt = sutun as BelgeIcerigi;
                        if (alt != null)
                            basarili &= IcerigiOnar(alt, sutunGenisligi, yatay);
                    }
                    break;
                }
            }
        }
        // The result is false if any table at any depth failed to fit. The &= keeps a false from a
        // nested call.
        return basarili;
    }

    /// <summary>Mevcut genişlikler her sütuna gereken payı (küçük bir toleransla) veriyorsa yeterlidir.</summary>
    private static bool Yeterli(IReadOnlyList<float> mevcut, IReadOnlyList<float> guvenli, float genislik)
    {
        // Mismatched or empty width lists count as insufficient, so the computed widths are
        // applied.
        if (mevcut.Count != guvenli.Count || mevcut.Count == 0)
            return false;
        var mevcutToplam = mevcut.Sum();
        var guvenliToplam = guvenli.Sum();
        if (mevcutToplam <= 0 || guvenliToplam <= 0)
            return false; // oranla ölçek hesaplanamıyor — güvenli tarafta kal, guvenli uygulansın
        for (var i = 0; i < mevcut.Count; i++)
        {
            // Current widths are treated as proportions and scaled to the available width, so they
            // are compared as points.
            var sutun = genislik * mevcut[i] / mevcutToplam;
            // The required width is the smaller of the safe width and its scaled share. Example at
            // 500: current 1/1 gives 250 each, and safe 100/300 requires 100 and 300. The second
            // column fails because 250.5 < 294.
            var gerekli = Math.Min(guvenli[i], genislik * guvenli[i] / guvenliToplam);
            // The 0.5-point and 2% tolerances stop tiny rounding differences from forcing a
            // rewrite.
            if (sutun + 0.5f < gerekli * 0.98f)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Genişlik seçilemediğinde kullanılan oranlar: her sütun en uzun sözcüğünün
    /// karakter sayısıyla orantılıdır.
    /// </summary>
    private static IReadOnlyList<float> EnAzOranlari(IReadOnlyList<string> basliklar,
        IReadOnlyList<IReadOnlyList<string>> satirlar, IReadOnlyList<string> toplamSatiri)
    {
        var sutunSayisi = Math.Max(basliklar.Count,
            satirlar.Count == 0 ? 0 : satirlar.Max(s => s.Count));
        return Enumerable.Range(0, sutunSayisi).Select(i =>
        {
            // Collects the header, every cell (a missing cell as an empty string) and the total
            // cell. It removes "**" and splits on spaces and newlines to find the longest word.
            var en = Enumerable.Concat(
                    Enumerable.Concat(
                        new[] { i < basliklar.Count ? basliklar[i] : "" },
                        satirlar.Select(s => i < s.Count ? (s[i] ?? "") : "")),
                    toplamSatiri != null && i < toplamSatiri.Count ? new[] { toplamSatiri[i] ?? "" } : Array.Empty<string>())
                .SelectMany(x => x.Replace("**", "").Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                .DefaultIfEmpty("").Max(x => x.Length);
            // For example, a 10-character longest word gives 12. A column with only short or empty
            // text gets the minimum of 5.
            return (float)Math.Max(3, en) + 2f; // en uzun sözcüğün karakter sayısı + pay
        }).ToArray();
    }

    /// <summary>Metnin nokta cinsinden genişliği — Segoe UI ile ölçülür, 1,06 payla büyütülür.</summary>
    private static float Genislik(string metin, float boyutPt, bool kalin)
    {
        if (metin.Length == 0)
            return 0f;
        // FormattedText takes its size in 1/96-inch units, so points are multiplied by 96/72. For
        // example, 9 pt becomes 12.
        var satir = new FormattedText(metin, System.Globalization.CultureInfo.GetCultureInfo("tr-TR"),
            FlowDirection.LeftToRight, kalin ? Kalin : Normal, boyutPt * 96f / 72f, Brushes.Black, 1.0);
        // The width is converted back to points and enlarged by 6%, and trailing spaces are
        // counted.
        return (float)(satir.WidthIncludingTrailingWhitespace * 72d / 96d * 1.06);
    }

    // --- Tanımlı belgeler ---------------------------------------------------

    /// <summary>Modülde tanımlı belgeyi yetki ve erişim denetimiyle üretir.</summary>
    public static BelgeYazici Belge(Veri.Uygulama app, string belgeAnahtari, string v, long id)
    {
        // Checks run in order: the document must exist for this `v`, the role must be allowed,
        // read permission is needed, then the record must exist and be reachable, and finally a
        // document function must be available.
        if (!app.Tanim.Belgeler.TryGetValue(belgeAnahtari, out var bt) || bt.Varlik != v)
            throw new Hata("Belge bulunamadı.");
        if (!app.Kimlik.RolIzinli(bt.Roller))
            throw new Hata("Bu işlem için yetkiniz yok. Yöneticinizle görüşün.");
        if (!app.Kimlik.Izin(v, "oku"))
            throw new Hata("Bu işlem için yetkiniz yok. Yöneticinizle görüşün.");
        var kayit = app.Bul(v, id) ?? throw new Hata("Kayıt bulunamadı.");
        if (!app.Motor.ErisimVar(v, id))
            throw new Hata("Bu işlem için yetkiniz yok. Yöneticinizle görüşün.");
        var fn = app.Davranis.BelgeFn(belgeAnahtari)
            ?? throw new Hata("Taşınmamış fonksiyon: belgeler." + belgeAnahtari);
        // The subtitle is the record's display name, and the date is its olusturma value.
        var belge = Yazici(app, bt.Baslik, app.GorunumAdi(v, kayit),
            tarih: Cevir.Tarih(kayit["olusturma"]));
        // Tables are repaired only after the function has written all of the content, so the whole
        // document is measured once at its final state.
        fn(belge, kayit, app);
        // Dikeyde sığmayan tablolar yataya döner.
        TablolariOnar(belge);
        return belge;
    }

    /// <summary>Belge anahtarı verilmezse kayıt dökümü üretilir.</summary>
    public static BelgeYazici Uret(Veri.Uygulama app, string v, long id, string belge)
        => !string.IsNullOrEmpty(belge) ? Belge(app, belge, v, id) : KayitDokumu(app, v, id);

    /// <summary>PDF dosya adı — belge (veya varlık) adı + kaydın gösterim adı.</summary>
    public static string DosyaAdi(Veri.Uygulama app, string v, long id, string belge)
    {
        // With no document key the name comes from app.Varlik(v).Tekil. An unknown key falls back
        // to "Belge".
        var belgeAdi = string.IsNullOrEmpty(belge) ? app.Varlik(v).Tekil
            : app.Tanim.Belgeler.TryGetValue(belge, out var bt) ? bt.Baslik : "Belge";
        var kayit = app.Bul(v, id);
        // A missing record still gives a name from its id, for example "#42".
        var ad = kayit != null ? app.GorunumAdi(v, kayit)
            : "#" + id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Only the base name is cleaned by BelgeBicim.GuvenliDosyaAdi. The extension is added
        // afterwards.
        return BelgeBicim.GuvenliDosyaAdi(belgeAdi + " - " + ad) + ".pdf";
    }

    /// <summary>
    /// Belgeyi belgeler klasörüne kaydedip açar ve işlemi kayıt geçmişine yazar.
    /// </summary>
    public static string PdfAc(Veri.Uygulama app, string v, long id, string belge)
    {
        var b = Uret(app, v, id, belge);
        // The folder is created before saving, so a first export works even when it doesn't exist
        // yet.
        System.IO.Directory.CreateDirectory(app.Yollar.BelgelerKlasoru);
        var yol = Yazdirici.KaydetVeAc(b, app.Yollar.BelgelerKlasoru, DosyaAdi(app, v, id, belge));
        // The log entry uses the file name from the returned path.
        app.KayitEkle("disa", v, id, System.IO.Path.GetFileName(yol) + " belgesi oluşturuldu");
        return yol;
    }

    /// <summary>Belgeyi yazıcıya gönderir.</summary>
    public static bool YaziciyaGonder(Veri.Uygulama app, string v, long id, string belge)
    {
        var b = Uret(app, v, id, belge);
        // The print job uses the same name as the PDF, without the extension.
        var isim = System.IO.Path.GetFileNameWithoutExtension(DosyaAdi(app, v, id, belge));
        return Yazdirici.Yazdir(b, isim, true, 200);
    }

    /// <summary>Form ekranının seçenek çubuğu — kayıt dökümü + görünür belgeler.</summary>
    public static List<(string, string)> Secenekler(Veri.Uygulama app, string v, Kayit kayit)
    {
        var varlik = app.Varlik(v);
        var liste = new List<(string, string)>();
        // A null key stands for the record dump, which Uret produces whenever the key is null or
        // empty.
        if (varlik.Yazdir)
            liste.Add((null, "Kayıt dökümü"));
        // Only the documents that app.Motor.GorunurBelgeler returns for this record are listed.
        foreach (var bt in app.Motor.GorunurBelgeler(v, kayit))
            liste.Add((bt.Anahtar, bt.Baslik));
        return liste;
    }
}
