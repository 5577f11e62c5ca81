/*
 * Shows the selected record inside a card: a ScrollViewer holds an optional full-width cover Grid
 * stacked above a padded body StackPanel. Callers clear the panel with Temizle or BosGoster and
 * then append sections in order through Baslik, BuyukDeger, Kutucuklar, Bolum, NotKutusu,
 * KisiKarti, Eylemler and Zaman. Those section methods feed into the private Ekle, which adds top
 * spacing only once the body already has children, so the first section sits flush. Temizle
 * empties both regions, hides the cover and scrolls back to the top. The constructor ends by
 * showing the empty-state placeholder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ALMERO.Arayuz;

/// <summary>
/// Detay paneli — seçili kaydın ayrıntıları bölümler halinde, kaydırılabilir
/// bir gövdede gösterilir. Üstte isteğe bağlı bir kapak bölgesi vardır.
/// </summary>
public class DetayPaneli : Border
{
    private readonly ScrollViewer _kaydirici;
    private readonly Grid _kapak = new();
    /// <summary>
    /// The body's margin does not apply to the cover, which lives outside this panel and so spans
    /// the card's full width.
    /// </summary>
    private readonly StackPanel _govde = new() { Margin = new Thickness(18, 16, 18, 18) };

    public DetayPaneli() : base()
    {
        SetResourceReference(StyleProperty, "Card");
        // Zero padding lets the cover reach the card's edges; the body gets its inner spacing from
        // its own margin instead.
        Padding = new Thickness(0);
        var icerik = new StackPanel();
        // Stays collapsed until Kapak is called, and Temizle collapses it again.
        _kapak.Visibility = Visibility.Collapsed;
        icerik.Children.Add(_kapak);
        icerik.Children.Add(_govde);
        _kaydirici = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = icerik,
            Focusable = false,
        };
        Child = _kaydirici;
        // The panel shows the placeholder from the start instead of an empty card.
        BosGoster();
    }

    /// <summary>
    /// Elements added directly through this property bypass Ekle's spacing rule.
    /// </summary>
    public StackPanel Govde => _govde;

    public void Temizle()
    {
        _govde.Children.Clear();
        _kapak.Children.Clear();
        _kapak.Visibility = Visibility.Collapsed;
        // Resets the scroll position so a newly shown record starts at its top.
        _kaydirici.ScrollToTop();
    }

    public void BosGoster(string mesaj = "Ayrıntıları görmek için listeden bir kayıt seçin.", string simge = "gelen")
    {
        // Clearing first makes the placeholder the only child, which also hides any previous
        // cover.
        Temizle();
        var bos = Ui.Bos(mesaj, simge);
        bos.Margin = new Thickness(8, 60, 8, 40);
        _govde.Children.Add(bos);
    }

    /// <summary>
    /// Gövdede önceki öğe varsa üst kenar boşluğunu en az <paramref name="ustBosluk"/> yapar;
    /// ilk öğeye üst boşluk eklenmez.
    /// </summary>
    private void Ekle(UIElement oge, double ustBosluk)
    {
        // The first body child gets no added spacing.
        if (oge is FrameworkElement fe && _govde.Children.Count > 0)
        {
            var m = fe.Margin;
            // Keeps the larger of the existing and requested top margins: with ustBosluk 12, a top
            // of 3 becomes 12 while a top of 20 stays 20. The other three sides are kept.
            fe.Margin = new Thickness(m.Left, Math.Max(m.Top, ustBosluk), m.Right, m.Bottom);
        }
        _govde.Children.Add(oge);
    }

    public void Ekle(UIElement oge) => Ekle(oge, 12);

    /// <summary>
    /// Gövde boşluğunun dışında, en üstte duran geniş kapak bölgesi;
    /// üst köşeleri kart eğrisiyle uyumlu kırpılır.
    /// </summary>
    public void Kapak(UIElement icerik, double yukseklik = 200)
    {
        // Each call replaces the previous cover content rather than adding to it.
        _kapak.Children.Clear();
        _kapak.Height = yukseklik;
        // The background has rounded top corners and square bottom ones, so it joins the body
        // without a visible corner.
        var zemin = new Border { CornerRadius = new CornerRadius(12, 12, 0, 0) };
        zemin.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
        _kapak.Children.Add(zemin);
        // Added after the background, so within the Grid the content draws on top of it.
        _kapak.Children.Add(icerik);
        Ui.KoseleriKirp(_kapak, new CornerRadius(11, 11, 0, 0));
        _kapak.Visibility = Visibility.Visible;
    }

    /// <summary>Başlık — varsa üstünde rozet satırı, altında ipucu metni.</summary>
    public void Baslik(string baslik, string? altBaslik = null, params UIElement[] rozetler)
    {
        if (rozetler.Length > 0)
        {
            var satir = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            foreach (var r in rozetler)
            {
                // Each badge's margin is overwritten to space badges in the row.
                if (r is FrameworkElement fe) fe.Margin = new Thickness(0, 0, 6, 4);
                satir.Children.Add(r);
            }
            // Zero spacing is passed, so the badge row and title do not get Ekle's default gap
            // even when the body already has content.
            Ekle(satir, 0);
        }
        Ekle(new TextBlock { Text = baslik, FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap }, 0);
        if (!string.IsNullOrWhiteSpace(altBaslik))
        {
            var ipucu = Ui.Ipucu(altBaslik);
            ipucu.Margin = new Thickness(0, 3, 0, 0);
            // Added straight to the body, bypassing Ekle, so the subtitle keeps its own 3-pixel
            // top margin close under the title.
            _govde.Children.Add(ipucu);
        }
    }

    /// <summary>Öne çıkan tek değer, isteğe bağlı etiketiyle.</summary>
    public void BuyukDeger(string deger, string renk = "ana", string? etiket = null)
    {
        var panel = new StackPanel();
        if (etiket is not null) panel.Children.Add(Ui.Ipucu(etiket));
        var metin = new TextBlock { Text = deger, FontSize = 22, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap };
        metin.SetResourceReference(TextBlock.FontFamilyProperty, "DisplayFont");
        // When the normalised colour is "ana", the accent brush is used; any other colour gets its
        // key from RenkPaleti.Anahtar.
        metin.SetResourceReference(TextBlock.ForegroundProperty, RenkPaleti.Normallestir(renk) == "ana" ? "AccentBrush" : RenkPaleti.Anahtar(renk));
        panel.Children.Add(metin);
        Ekle(panel, 8);
    }

    /// <summary>Tanım listesi ızgarası (varsayılan 2 sütun).</summary>
    public void Kutucuklar(IEnumerable<KeyValuePair<string, object?>> ciftler, int sutun = 2)
        => Ekle(Ui.TanimListesi(ciftler, sutun), 12);

    /// <summary>
    /// The tuple overload converts each pair to a KeyValuePair and always uses two columns.
    /// </summary>
    public void Kutucuklar(params (string, object?)[] ciftler)
        => Kutucuklar(ciftler.Select(c => new KeyValuePair<string, object?>(c.Item1, c.Item2)), 2);

    /// <summary>Başlıklı bölüm ekler.</summary>
    public void Bolum(string baslik, UIElement icerik) => Ekle(Ui.Bolum(baslik, icerik), 16);

    /// <summary>Serbest metin bölümü — metin boşsa tire gösterilir.</summary>
    public void Metin(string baslik, string? metin)
        => Bolum(baslik, Ui.Yazi(string.IsNullOrWhiteSpace(metin) ? "—" : metin, string.IsNullOrWhiteSpace(metin)));

    /// <summary>Renkli zeminli not kutusu — etiketi üstte büyük harfle, metni altında.</summary>
    public void NotKutusu(string baslik, string metin, string renk = "sari")
    {
        var kap = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 9, 12, 10),
        };
        // The background and the label's foreground both come from the same colour name, with the
        // "Zemin" and "Metin" variants.
        kap.SetResourceReference(Border.BackgroundProperty, RenkPaleti.Anahtar(renk, "Zemin"));
        var panel = new StackPanel();
        var etiket = new TextBlock { Text = Bicim.Buyuk(baslik), FontSize = 10.5, FontWeight = FontWeights.SemiBold };
        etiket.SetResourceReference(TextBlock.ForegroundProperty, RenkPaleti.Anahtar(renk, "Metin"));
        panel.Children.Add(etiket);
        panel.Children.Add(new TextBlock { Text = metin, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0), LineHeight = 18 });
        kap.Child = panel;
        Ekle(kap, 14);
    }

    /// <summary>İletişim kartı — üst başlık, ad ve isteğe bağlı alt satır; eylemler sağda.</summary>
    public void KisiKarti(string ustBaslik, string ad, string? altSatir = null, params Button[] eylemler)
    {
        var kart = new Border();
        kart.SetResourceReference(StyleProperty, "FlatCard");
        var iz = new Grid();
        iz.ColumnDefinitions.Add(new ColumnDefinition());
        iz.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var govde = new StackPanel();
        var ust = Ui.UstBaslik(ustBaslik);
        ust.Margin = new Thickness(0, 0, 0, 2);
        govde.Children.Add(ust);
        govde.Children.Add(new TextBlock { Text = ad, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrWhiteSpace(altSatir)) govde.Children.Add(Ui.Ipucu(altSatir));
        iz.Children.Add(govde);
        // Without actions, no element is placed in the Auto column, so it collapses and the text
        // takes the full width.
        if (eylemler.Length > 0)
        {
            var sag = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            foreach (var e in eylemler) sag.Children.Add(e);
            Grid.SetColumn(sag, 1);
            iz.Children.Add(sag);
        }
        kart.Child = iz;
        Ekle(kart, 12);
    }

    /// <summary>Eylemler bölümde — düğmeler sıra sıra, sarılarak.</summary>
    public void Eylemler(params Button[] dugmeler)
    {
        var satir = new WrapPanel();
        foreach (var d in dugmeler)
        {
            d.Margin = new Thickness(0, 0, 8, 8);
            satir.Children.Add(d);
        }
        Ekle(satir, 16);
    }

    /// <summary>Zaman çizelgesi — her satırda nokta, etiket, isteğe bağlı alt metin ve sağda ek bilgi.</summary>
    public void Zaman(string baslik, IEnumerable<(string Etiket, string? Alt, string Sag)> satirlar, string bos = "Kayıt yok.")
    {
        var panel = new StackPanel();
        // Materialised once so Count and indexing work and the source is enumerated only once.
        var liste = satirlar.ToList();
        // With no rows, the message is shown but the section and its title are still added.
        if (liste.Count == 0) panel.Children.Add(Ui.Ipucu(bos));
        for (int i = 0; i < liste.Count; i++)
        {
            var (etiket, alt, sag) = liste[i];
            var sira = new Border
            {
                Padding = new Thickness(0, 7, 0, 7),
                BorderThickness = new Thickness(0, 0, 0, i == liste.Count - 1 ? 0 : 1),
            };
            sira.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            var iz = new Grid();
            iz.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            iz.ColumnDefinitions.Add(new ColumnDefinition());
            iz.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var nokta = new Border { Width = 7, Height = 7, CornerRadius = new CornerRadius(4), Margin = new Thickness(0, 5, 10, 0), VerticalAlignment = VerticalAlignment.Top };
            nokta.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
            iz.Children.Add(nokta);
            var govde = new StackPanel();
            govde.Children.Add(new TextBlock { Text = etiket, FontSize = 12.5, TextWrapping = TextWrapping.Wrap });
            if (!string.IsNullOrWhiteSpace(alt)) govde.Children.Add(Ui.Ipucu(alt));
            Grid.SetColumn(govde, 1);
            iz.Children.Add(govde);
            // A blank right-hand text leaves the third Auto column empty, so it takes no width.
            if (!string.IsNullOrWhiteSpace(sag))
            {
                var sagMetin = Ui.Ipucu(sag);
                // NoWrap keeps the right-hand text on one line, so the Auto column widens and the
                // middle text wraps instead.
                sagMetin.TextWrapping = TextWrapping.NoWrap;
                sagMetin.Margin = new Thickness(10, 1, 0, 0);
                sagMetin.VerticalAlignment = VerticalAlignment.Top;
                Grid.SetColumn(sagMetin, 2);
                iz.Children.Add(sagMetin);
            }
            sira.Child = iz;
            panel.Children.Add(sira);
        }
        // Added through Bolum, so it receives a 16-pixel gap like other titled sections.
        Bolum(baslik, panel);
    }
}
