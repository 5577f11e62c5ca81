/*
 * Builds the dashboard: Olustur asks _app.Pano.Hesapla for a PanoVerisi snapshot and stores it in
 * Veri. It then turns that snapshot into a header with quick-add buttons and a reminder summary, a
 * grid of stat tiles, the configured cards, and finally reminders beside recent operations. Yenile
 * rebuilds the whole Content. Hata, InvalidOperationException and SqliteException replace the page
 * with a single warning, and any other exception propagates. Custom cards catch their own
 * failures, so one broken card still leaves the rest of the panel visible.
 */
using System.Windows;
using System.Windows.Controls;
using ALMERO.Veri;
using Microsoft.Data.Sqlite;

namespace ALMERO.Arayuz;

/// <summary>
/// Ana panel: karşılama, hızlı eylemler, kartlar, hatırlatmalar ve son işlemler.
/// </summary>
public sealed class PanoGorunumu : UserControl, IYenilenebilir
{
    private readonly Uygulama _app;

    public PanoGorunumu(Uygulama app)
    {
        _app = app;
        Yenile();
        // The constructor has just built the content, so the first Loaded is skipped and only
        // later Loaded events rebuild, giving fresh data when the control is shown again.
        var ilk = true;
        Loaded += (_, _) => { if (!ilk) Yenile(); ilk = false; };
    }

    /// <summary>Son çizilen panel verisinin anlık görüntüsü.</summary>
    public PanoVerisi? Veri { get; private set; }

    public void Yenile()
    {
        try { Content = Olustur(); }
        catch (Exception ex) when (ex is Hata or InvalidOperationException or SqliteException)
        {
            Content = Ui.Sayfa(Ui.Uyari("Panel hazırlanamadı: " + ex.Message, "hata"));
        }
    }

    private UIElement Olustur()
    {
        var veri = _app.Pano.Hesapla();
        Veri = veri;
        // Takes the first three quick actions and reverses them, so the first one ends up last and
        // gets the "ana" style: A, B, C becomes C, B, A with A as the primary button.
        var ustButonlar = veri.Hizli.Take(3).Reverse().ToList();
        var aksiyonlar = ustButonlar.Select((h, i) =>
        {
            var buton = Ui.Buton(
                h.Etiket.Length > 0 ? Tr.TrBasBuyuk(h.Etiket) : h.Etiket,
                i == ustButonlar.Count - 1 ? "ana" : "ikincil", h.Ikon,
                () => KayitIslemleri.Yeni(_app, h.Varlik));
            buton.Margin = new Thickness(0, 0, 8, 0);
            return (UIElement)buton;
        }).ToArray();
        // Reminders are bucketed by Gun: below 0 is overdue, 0 is today, 1 to 7 is upcoming and 8
        // to 30 is this month; anything beyond 30 is not counted here.
        var gec = veri.Hatirlatmalar.Count(h => h.Gun < 0);
        var bug = veri.Hatirlatmalar.Count(h => h.Gun == 0);
        var yaklasan = veri.Hatirlatmalar.Count(h => h.Gun is > 0 and <= 7);
        var ayliga = veri.Hatirlatmalar.Count(h => h.Gun is > 7 and <= 30);
        // With nothing in the first three buckets the summary mentions only the 30-day count.
        // Otherwise it joins the non-zero parts, e.g. 2 overdue, 0 today and 3 upcoming gives "2
        // gecikmiş · 3 yaklaşan hatırlatma".
        string Ozet() =>
            gec + bug + yaklasan == 0
                ? (ayliga > 0 ? "Bu hafta hatırlatma yok · 30 gün içinde " + ayliga + " hatırlatma" : "Yaklaşan hatırlatma yok.")
                : string.Join("  ·  ", new[] { gec > 0 ? gec + " gecikmiş" : null, bug > 0 ? bug + " bugün" : null, yaklasan > 0 ? yaklasan + " yaklaşan hatırlatma" : null }.Where(x => x != null));
        // Trailing commas and spaces are trimmed from the greeting so the added "!" follows the
        // name directly.
        var ust = Ui.SayfaBasligi(veri.Selam.TrimEnd(',', ' ') + "!", veri.AltBaslik + "  ·  " + Ozet(), aksiyonlar);

        var icerik = new List<UIElement> { ust };
        if (veri.Kutucuklar.Count > 0)
        {
            var kutular = veri.Kutucuklar.Select(k => Ui.Istatistik(k.Baslik, k.Deger ?? "0", k.Ikon, k.Renk, k.Alt,
                k.Varlik == null ? null : () => Gezgin.Liste(k.Varlik, k.Filtre))).ToList();
            // Column count: up to 4 tiles uses the tile count but at least 2; 5, 6 or 9 use 3 for
            // even rows (9 gives 3x3); every other count uses 4.
            var sutunSayisi = kutular.Count switch { <= 4 => Math.Max(2, kutular.Count), 5 or 6 or 9 => 3, _ => 4 };
            icerik.Add(Ui.Izgara(kutular, sutunSayisi, 16, 220));
        }
        // Tam genişlikte olmayan kartlar peş peşe geliyorsa ikişer ikişer yan yana dizilir;
        // grafik olan kart, yanındaki grafik olmayan karttan iki kat geniş tutulur.
        var kartlar = veri.Kartlar
            .Select(k => (Element: KartOlustur(k), Grafik: k.Tip == "grafik", Tam: k.Genislik == "tam"))
            .Where(x => x.Element is not null).Select(x => (Element: x.Element!, x.Grafik, x.Tam)).ToList();
        for (var i = 0; i < kartlar.Count; i++)
        {
            var k = kartlar[i];
            // A card stands alone if it is full width, is the last one, or the next one is full
            // width. Otherwise it is paired with the next card and i++ skips that card, e.g. half,
            // half, tam, half gives a pair, then two single rows.
            if (k.Tam || i == kartlar.Count - 1 || kartlar[i + 1].Tam) { icerik.Add(k.Element); continue; }
            var sag = kartlar[i + 1];
            // A chart beside a non-chart gets weight 2 against 1; two charts or two non-charts
            // share 1:1.
            var solYuk = k.Grafik && !sag.Grafik ? 2.0 : 1.0;
            var sagYuk = sag.Grafik && !k.Grafik ? 2.0 : 1.0;
            icerik.Add(Ui.Kolonlar((k.Element, solYuk), (sag.Element, sagYuk)));
            i++;
        }
        var hatirlatmalar = HatirlatmaKarti(veri.Hatirlatmalar);
        // Reminders take the full width when there are no recent operations.
        if (veri.SonIslemler.Count > 0)
            icerik.Add(Ui.Kolonlar((hatirlatmalar, 1), (SonIslemlerKarti(veri.SonIslemler), 1)));
        else icerik.Add(hatirlatmalar);
        return Ui.Sayfa(18, icerik.ToArray());
    }

    private UIElement? KartOlustur(PanoKarti k)
    {
        // A card whose data failed to compute shows its error as a warning under its own title.
        if (k.Hata != null) return Ui.Kart(Ui.Uyari(k.Hata, "uyari"), k.Baslik);
        switch (k.Tip)
        {
            case "grafik":
                {
                    // A null series counts as empty, so the total is 0 and the subtitle reads "Son
                    // 0 ay".
                    var seri = k.Seri ?? new List<(string Etiket, decimal Deger)>();
                    var toplam = seri.Sum(s => s.Deger);
                    var baslik = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
                    var toplamYazi = new TextBlock { Text = k.Bicim == "para" ? Tr.ParaBicim(toplam, "₺") : Tr.SayiBicim(toplam, 0), FontSize = 19, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Right };
                    toplamYazi.SetResourceReference(TextBlock.FontFamilyProperty, "DisplayFont");
                    baslik.Children.Add(toplamYazi);
                    var ipucu = Ui.Ipucu(seri.Count + " aylık toplam");
                    ipucu.HorizontalAlignment = HorizontalAlignment.Right;
                    baslik.Children.Add(ipucu);
                    return Ui.Kart(Ui.AlanGrafik(seri.Select(s => (s.Etiket, (double)s.Deger)), k.Bicim == "para" ? "para" : "sayi", 230, "ana"),
                        k.Baslik, baslik, k.Alt ?? ("Son " + seri.Count + " ay"));
                }
            case "liste":
                {
                    // The first column, which holds each row's Ilk value, is given a 1.4* width.
                    var sutunlar = (k.Basliklar ?? new List<string?>()).Select((b, i) => i == 0 ? new TabloSutunu(b, genislik: "1.4*") : new TabloSutunu(b)).ToList();
                    var satirlar = (k.Satirlar ?? new List<(long Id, string Ilk, List<string?> Hucreler)>())
                        .Select(s => (IEnumerable<object?>)new object?[] { s.Ilk }.Concat(s.Hucreler.Select(h => h.Length > 0 ? (object?)h : null))).ToList();
                    // Ids are kept in the same order as the rows, so the clicked row index maps
                    // straight to its record id.
                    var ids = (k.Satirlar ?? new List<(long Id, string Ilk, List<string?> Hucreler)>()).Select(s => s.Id).ToList();
                    var varlik = k.Varlik;
                    var tablo = Ui.Tablo(sutunlar, satirlar, onSatir: i => Gezgin.Ac(varlik!, ids[i]), bosYazi: "Kayıt yok.");
                    // An empty condition means the "Tümü" link opens the list unfiltered.
                    var filtre = k.Oge.Kosul.Bos ? null : PanoMotoru.KosulFiltresi(k.Oge.Kosul);
                    return Ui.Kart(tablo, k.Baslik, Ui.Baglanti("Tümü →", () => Gezgin.Liste(varlik!, filtre)), k.Alt);
                }
            case "ozel":
                object? sonuc;
                // A missing function becomes a warning element, not null, so it is always shown,
                // even on an untitled card; a function that returns null has no data.
                try { sonuc = _app.Davranis.PanoOzelFn(k.Oge.Sira) is { } fn ? fn(_app) : Ui.Uyari("Taşınmamış fonksiyon: pano." + k.Oge.Sira.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".fn", "hata"); }
                catch (Hata h) { sonuc = Ui.Uyari(h.Message, "uyari"); }
                catch (Exception x) { _app.GunlukYaz("Pano kartı çizilemedi (" + k.Baslik + "): " + x); sonuc = Ui.Uyari("Kart hazırlanamadı: " + x.Message, "hata"); }
                // Başlıksız kart çerçevesiz çizilir; boş sonuç veriyorsa hiç gösterilmez.
                var ciplak = string.IsNullOrWhiteSpace(k.Baslik);
                // An untitled card whose result is null or a blank string returns null and is
                // dropped by the Where in Olustur.
                if (ciplak && sonuc == null || ciplak && sonuc is string si && string.IsNullOrWhiteSpace(si)) return null;
                UIElement icerik = sonuc switch
                {
                    SayfaIcerigi si2 => si2.Icerik,
                    UIElement u => u,
                    null => Ui.Bos("Gösterilecek bilgi yok.", k.Ikon ?? "grafik"),
                    _ => Ui.Yazi(Cevir.Metin(sonuc), false, 13, false, wrap: true),
                };
                // Untitled cards are shown bare, without a card frame.
                return ciplak ? icerik : Ui.Kart(icerik, k.Baslik, null, k.Alt);
            default:
                // An unknown card type shows a placeholder instead of failing the panel.
                return Ui.Kart(Ui.Bos("Bu kart türü panelde gösterilemiyor: " + k.Tip, "grafik"), k.Baslik);
        }
    }

    /// <summary>Gecikmiş ve önümüzdeki 30 gün içindeki hatırlatmalardan ilk sekizi.</summary>
    private UIElement HatirlatmaKarti(List<Hatirlatma> liste)
    {
        var kutu = Ui.Dikey(0);
        // Keeps list order and takes the first eight with Gun at most 30; overdue items qualify
        // because their Gun is negative. The subtitle still counts the full list.
        var kritik = liste.Where(h => h.Gun <= 30).Take(8).ToList();
        if (kritik.Count == 0) kutu.Children.Add(Ui.Bos("Önümüzdeki 30 gün için hatırlatma yok.", "zil"));
        foreach (var h in kritik)
        {
            var hh = h;
            // A "gri" reminder gets a blue list accent, while its badge keeps the gray colour.
            kutu.Children.Add(Ui.ListeOgesi(h.Ad, h.Etiket + "  ·  " + Tr.TarihBicim(h.Tarih), h.Renk == "gri" ? "mavi" : h.Renk,
                Ui.Rozet(h.DurumMetni, h.Renk, true), () => Gezgin.Ac(hh.Varlik, hh.Id)));
        }
        var tumu = Ui.Baglanti("Tümü →", () => Gezgin.Sayfa("__hatirlatmalar"));
        return Ui.Kart(kutu, "Hatırlatmalar", tumu, liste.Count > 0 ? liste.Count + " kayıt · gecikmiş ve yaklaşan tarihler" : null);
    }

    /// <summary>Tüm modüllerden en son işlemler (işlem günlüğü). Kaydın varlığı hâlâ
    /// duruyorsa ve işlem silme değilse satıra tıklayınca detay açılır.</summary>
    private UIElement SonIslemlerKarti(List<Kayit> islemler)
    {
        var kutu = Ui.Dikey(0);
        foreach (var kayit in islemler)
        {
            var islem = kayit.Metin("islem");
            var renk = islem switch { "ekle" => "yesil", "guncelle" => "mavi", "sil" => "kirmizi", "giris" or "cikis" => "gri", _ => "mor" };
            var ozet = Tr.Kisalt(kayit.Metin("ozet"), 90);
            var varlik = kayit.MetinVeyaNull("varlik");
            long? kid = kayit.TamVeyaNull("kayit_id");
            // A click opens the record only when the entity name and a positive id exist, the
            // operation is not a delete, and the entity still exists in the app.
            Action? acik = varlik != null && kid is > 0 && islem != "sil" && _app.VarlikVar(varlik)
                ? () => Gezgin.Ac(varlik, (long)kid!) : null;
            // The separator is added only when the summary is non-empty, and a missing or
            // unparsable date falls back to the current time.
            kutu.Children.Add(Ui.ListeOgesi(_app.IslemAdi(islem, varlik), ozet + (ozet.Length > 0 ? "  ·  " : string.Empty) + kayit.Metin("kullanici_ad"), renk, Bicim.Goreli(Cevir.Tarih(kayit["tarih"]) ?? DateTime.Now), acik));
        }
        return Ui.Kart(kutu, "Son işlemler", Ui.Baglanti("İşlem geçmişi →", () => Gezgin.Sayfa("__islem_gecmisi")));
    }
}
