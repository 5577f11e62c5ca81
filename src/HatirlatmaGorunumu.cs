/*
 * Builds a page of upcoming dated reminders, narrowed by a day horizon and an optional label
 * filter. Yenile rebuilds the whole Content on every call. It reads the data, counts items into
 * four day buckets, and builds label chips and a horizon selector. Those controls change the
 * private fields _kaynak or _ufuk and then call Yenile again. It then renders one card per
 * remaining item through Satir. A read error from the app replaces the page with a warning, and
 * each card and its Aç button open the linked record through Gezgin.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ALMERO.Veri;

namespace ALMERO.Arayuz;

/// <summary>
/// Tüm hatırlatma, vade ve takip tarihlerini tek bir <em>yaklaşan</em> listesinde toplar.
/// </summary>
public sealed class HatirlatmaGorunumu : UserControl, IYenilenebilir
{
    private readonly Uygulama _app;
    /// <summary>
    /// Selected label filter, where null means every label. Yenile resets it to null when that
    /// label no longer occurs within the horizon.
    /// </summary>
    private string? _kaynak;
    /// <summary>
    /// Day horizon: items whose Gun exceeds it are dropped. The selector offers only 7, 30, 60, 90
    /// and 365.
    /// </summary>
    private int _ufuk = 60;

    /// <summary>Listelenen (filtrelenmiş) hatırlatmalar.</summary>
    public List<Hatirlatma> Liste { get; private set; } = new();

    public HatirlatmaGorunumu(Uygulama app)
    {
        _app = app;
        // The constructor fills the control at once, so it has content before it is first shown.
        Yenile();
        var ilk = true;
        // The flag skips the first Loaded event, because the constructor has just refreshed. Every
        // later Loaded event re-reads the data.
        Loaded += (_, _) => { if (!ilk) Yenile(); ilk = false; };
    }

    public void Yenile()
    {
        List<Hatirlatma> tum;
        // Always fetches 365 days whatever the horizon, so even the largest selector choice is
        // covered and the horizon is applied in memory. Only Hata and SqliteException are caught.
        try { tum = _app.Hatirlatmalar(365); }
        catch (Hata ex) { Content = Ui.Sayfa(Ui.Uyari("Hatırlatmalar okunamadı: " + ex.Message)); return; }
        catch (Microsoft.Data.Sqlite.SqliteException ex)
        { Content = Ui.Sayfa(Ui.Uyari("Hatırlatmalar okunamadı: " + ex.Message)); return; }

        // Negative Gun values, which the counters treat as overdue, pass for every horizon.
        // Example with _ufuk 7 and Gun values -3, 0, 5, 12: the 12 is dropped, giving counts 1, 1,
        // 1, 0.
        var ufukta = tum.Where(h => h.Gun <= _ufuk).ToList();

        // ── Üst sayaçlar ─────────────────────────────────────────────────────
        int gecmis = ufukta.Count(h => h.Gun < 0), bugun = ufukta.Count(h => h.Gun == 0),
            haftaIci = ufukta.Count(h => h.Gun > 0 && h.Gun <= 7), ileri = ufukta.Count(h => h.Gun > 7);
        var sayac = Ui.Izgara(new UIElement[]
        {
            Ui.Istatistik("Gecikmiş", gecmis.ToString(System.Globalization.CultureInfo.InvariantCulture), "uyari", "kirmizi", "Tarihi geçmiş kayıtlar"),
            Ui.Istatistik("Bugün", bugun.ToString(System.Globalization.CultureInfo.InvariantCulture), "zil", "turuncu", "Bugün yapılacaklar"),
            Ui.Istatistik("7 gün içinde", haftaIci.ToString(System.Globalization.CultureInfo.InvariantCulture), "takvim", "sari", "Bu hafta yaklaşanlar"),
            Ui.Istatistik("Daha sonra", ileri.ToString(System.Globalization.CultureInfo.InvariantCulture), "saat", "mavi", $"{_ufuk} güne kadar"),
        }, 4, 16, 200);

        // ── Filtreler ────────────────────────────────────────────────────────
        var kaynaklar = ufukta.Select(h => h.Etiket).Distinct().ToList();
        // Prevents a stale label from emptying the list after a smaller horizon removes every item
        // with that label.
        if (_kaynak != null && !kaynaklar.Contains(_kaynak)) _kaynak = null;

        var kaynakCip = new Border { CornerRadius = new CornerRadius(9), Padding = new Thickness(3), BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Left };
        kaynakCip.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        kaynakCip.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        var cipPanel = new WrapPanel();
        // A fresh group name per rebuild gives these chips a radio group of their own.
        var grupAd = "Hat" + System.Guid.NewGuid().ToString("N");
        // The first chip maps to null, meaning all labels. Each label chip shows its count within
        // the horizon, and these counts ignore the current label filter.
        foreach (var (etiket, deger) in new[] { ("Tümü (" + ufukta.Count + ")", (string?)null) }
            .Concat(kaynaklar.Select(k => (etiket: k + " (" + ufukta.Count(h => h.Etiket == k) + ")", deger: (string?)k))))
        {
            var ad = etiket; var atanan = deger;
            // IsChecked is set before the Checked handler is attached, so building the chips
            // triggers no refresh.
            var dugme = new RadioButton { Content = ad, GroupName = grupAd, IsChecked = _kaynak == atanan };
            dugme.SetResourceReference(StyleProperty, "SegmentToggle");
            // The equality guard stops a redundant rebuild. Choosing a different chip rebuilds the
            // whole page, including new chips.
            dugme.Checked += (_, _) => { if (_kaynak == atanan) return; _kaynak = atanan; Yenile(); };
            cipPanel.Children.Add(dugme);
        }
        kaynakCip.Child = cipPanel;

        var ufukSecim = Ui.Secim(null, new[]
        {
            new SecimOgesi("7", "7 gün"), new SecimOgesi("30", "30 gün"), new SecimOgesi("60", "60 gün"),
            new SecimOgesi("90", "90 gün"), new SecimOgesi("365", "1 yıl"),
        }, _ufuk.ToString(System.Globalization.CultureInfo.InvariantCulture));
        ufukSecim.Width = 130;
        ufukSecim.Kutu.SelectionChanged += (_, _) =>
        {
            // A non-numeric or unchanged selection is ignored.
            if (int.TryParse(ufukSecim.SeciliDeger, out var u) && u != _ufuk) { _ufuk = u; Yenile(); }
        };

        var filtre = new Grid { Margin = new Thickness(0, 2, 0, 0) };
        filtre.ColumnDefinitions.Add(new ColumnDefinition());
        filtre.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        filtre.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        filtre.Children.Add(kaynakCip);
        var ufukEtiket = Ui.Ipucu("Gösterilecek aralık:");
        ufukEtiket.VerticalAlignment = VerticalAlignment.Center;
        ufukEtiket.Margin = new Thickness(12, 0, 8, 0);
        Grid.SetColumn(ufukEtiket, 1); filtre.Children.Add(ufukEtiket);
        Grid.SetColumn(ufukSecim, 2); filtre.Children.Add(ufukSecim);

        // ── Liste ────────────────────────────────────────────────────────────
        Liste = ufukta.Where(h => _kaynak == null || h.Etiket == _kaynak).ToList();
        var hepsi = Ui.Dikey(10);
        if (Liste.Count == 0)
            hepsi.Children.Add(Ui.Kart(Ui.Bos(
                "Bu aralıkta hatırlatma yok. Tarih alanlarına girilen vade, bitiş ve takip tarihleri burada listelenir.", "zil")));
        foreach (var h in Liste) hepsi.Children.Add(Satir(h));

        Content = Ui.Sayfa(16, sayac, filtre, hepsi);
    }

    private UIElement Satir(Hatirlatma h)
    {
        // A gri item is drawn in mavi for the stripe, icon, label badge and hover. The status
        // badge on the right keeps the original h.Renk.
        var renk = h.Renk == "gri" ? "mavi" : h.Renk;
        var kart = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12) };
        kart.SetResourceReference(StyleProperty, "Card");
        kart.Padding = new Thickness(0);
        var satir = new Grid();
        // Columns are a 4-pixel colour stripe, the icon, a stretching body and the right-hand
        // actions.
        satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
        satir.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        satir.ColumnDefinitions.Add(new ColumnDefinition());
        satir.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Only the left corners are rounded, slightly less than the card's 12, so the stripe sits
        // inside the card's border.
        var serit = new Border { CornerRadius = new CornerRadius(11, 0, 0, 11) };
        serit.SetResourceReference(Border.BackgroundProperty, RenkPaleti.Anahtar(renk));
        satir.Children.Add(serit);

        // Existence is checked before lookup. With no linked record, the default zil icon is used
        // and no title is appended to the status line.
        var varlik = _app.VarlikVar(h.Varlik) ? _app.Varlik(h.Varlik) : null;
        var ikon = Ui.SimgeKarosu(varlik?.Ikon ?? "zil", renk, 36);
        ikon.Margin = new Thickness(16, 14, 14, 14);
        ikon.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(ikon, 1); satir.Children.Add(ikon);

        var govde = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 12, 12, 12) };
        var ust = new StackPanel { Orientation = Orientation.Horizontal };
        ust.Children.Add(Ui.Rozet(h.Etiket, renk, dolu: false));
        var tarih = Ui.Ipucu(Tr.TarihBicim(h.Tarih));
        tarih.Margin = new Thickness(8, 0, 0, 0);
        tarih.VerticalAlignment = VerticalAlignment.Center;
        ust.Children.Add(tarih);
        govde.Children.Add(ust);
        govde.Children.Add(new TextBlock { Text = h.Ad, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 5, 0, 1), TextTrimming = TextTrimming.CharacterEllipsis });
        govde.Children.Add(Ui.Ipucu(h.DurumMetni + (varlik == null ? string.Empty : "  ·  " + varlik.Baslik)));
        Grid.SetColumn(govde, 2); satir.Children.Add(govde);

        var sag = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
        sag.Children.Add(Ui.Rozet(h.DurumMetni, h.Renk, dolu: true));
        var ac = Ui.Buton("Aç", "ikincil", "goz", () => Gezgin.Ac(h.Varlik, h.Id));
        ac.Margin = new Thickness(12, 0, 0, 0);
        sag.Children.Add(ac);
        Grid.SetColumn(sag, 3); satir.Children.Add(sag);

        kart.Child = satir;
        // The whole card opens the same target as the Aç button.
        Ui.Tiklanabilir(kart, () => Gezgin.Ac(h.Varlik, h.Id), RenkPaleti.Anahtar(renk));
        return kart;
    }
}
