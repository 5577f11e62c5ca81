using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ALMERO.Arayuz;

/// <summary>
/// Ekranların kurulduğu ortak yapı taşları: düğmeler, kartlar, uyarılar, boş durumlar, yerleşim
/// panelleri, tablolar, grafikler ve form alanları. Görünüş Stiller.xaml'deki stillerden ve tema
/// fırçalarından gelir; yerleşim fabrikaları null ögeleri atlar.
/// </summary>
public static class Ui
{
    private static readonly Thickness SayfaKenari = new(26, 20, 26, 22);

    // ── Düğmeler ──────────────────────────────────────────────────────────

    /// <summary>
    /// Metinli düğme. <paramref name="tur"/>: "ana", "ikincil", "hayalet", "tehlike", "basari";
    /// <paramref name="simge"/> metnin soluna çizilir.
    /// </summary>
    public static Button Buton(string metin, string tur = "ikincil", string? simge = null, Action? tikla = null)
    {
        var b = new Button { Content = string.IsNullOrEmpty(metin) ? null : metin };
        var stil = tur switch
        {
            "ana" => "PrimaryButton",
            "tehlike" => "DangerButton",
            "basari" => "SuccessButton",
            "hayalet" => "GhostButton",
            _ => null,
        };
        // The secondary look is the implicit Button style, so "ikincil" sets no style key.
        if (stil != null) b.SetResourceReference(FrameworkElement.StyleProperty, stil);
        SimgeEki.SetAd(b, simge);
        if (tikla != null) b.Click += (_, _) => tikla();
        return b;
    }

    /// <summary>Yalnız simgeli küçük düğme; ipucu araç ipucu olur. Simge düğmenin yazı rengini izler.</summary>
    public static Button SimgeButon(string simge, string ipucu, Action tikla)
    {
        var b = new Button { ToolTip = ipucu };
        b.SetResourceReference(FrameworkElement.StyleProperty, "IconButton");
        System.Windows.Automation.AutomationProperties.SetName(b, ipucu);
        SimgeEki.SetAd(b, simge);
        b.Click += (_, _) => tikla();
        return b;
    }

    /// <summary>Bağlantı görünümlü düğme.</summary>
    public static Button Baglanti(string metin, Action tikla)
    {
        var b = new Button { Content = metin };
        b.SetResourceReference(FrameworkElement.StyleProperty, "LinkButton");
        b.Click += (_, _) => tikla();
        return b;
    }

    // ── Kartlar ve metinler ───────────────────────────────────────────────

    /// <summary>
    /// Kart: isteğe bağlı başlık satırı (başlık, altında soluk <paramref name="ustMetin"/>, sağda
    /// <paramref name="sag"/>) ve içerik. İçerik bir tabloysa kenarlara yaslanır.
    /// </summary>
    public static Border Kart(UIElement? icerik, string? baslik = null, UIElement? sag = null, string? ustMetin = null, Thickness? dolgu = null)
    {
        var kart = new Border();
        kart.SetResourceReference(FrameworkElement.StyleProperty, "Card");
        kart.Padding = new Thickness(0);
        bool baslikVar = !string.IsNullOrWhiteSpace(baslik);
        bool ustVar = baslikVar || sag != null || !string.IsNullOrWhiteSpace(ustMetin);
        var tablo = icerik as TabloGorunumu;
        // The table keeps a top line only when a header row sits above it.
        tablo?.KartIcinde(ustVar);

        var govde = new DockPanel { LastChildFill = true };
        if (ustVar)
        {
            var ust = new Grid { Margin = new Thickness(18, 15, 18, icerik == null ? 15 : tablo != null ? 12 : 0) };
            ust.ColumnDefinitions.Add(new ColumnDefinition());
            ust.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var sol = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            if (baslikVar)
                sol.Children.Add(new TextBlock { Text = baslik, FontSize = 14.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            if (!string.IsNullOrWhiteSpace(ustMetin))
            {
                var alt = Ipucu(ustMetin);
                alt.Margin = new Thickness(0, 2, 0, 0);
                sol.Children.Add(alt);
            }
            ust.Children.Add(sol);
            if (sag != null)
            {
                if (sag is FrameworkElement fe)
                {
                    fe.VerticalAlignment = VerticalAlignment.Center;
                    fe.Margin = new Thickness(12, fe.Margin.Top, fe.Margin.Right, fe.Margin.Bottom);
                }
                Grid.SetColumn(sag, 1);
                ust.Children.Add(sag);
            }
            DockPanel.SetDock(ust, Dock.Top);
            govde.Children.Add(ust);
        }
        if (icerik != null)
        {
            // A table runs to the card edges; other content gets the padding (the caller's, or 18).
            var kap = new Border
            {
                Child = icerik,
                Padding = tablo != null ? new Thickness(0) : dolgu ?? (ustVar ? new Thickness(18, 12, 18, 18) : new Thickness(18)),
            };
            govde.Children.Add(kap);
        }
        kart.Child = govde;
        // A table without a header would poke out of the card's rounded top corners.
        if (tablo != null) KoseleriKirp(govde, new CornerRadius(11));
        return kart;
    }

    /// <summary>Soluk yardımcı metin ("Hint" stili).</summary>
    public static TextBlock Ipucu(string metin)
    {
        var t = new TextBlock { Text = metin };
        t.SetResourceReference(FrameworkElement.StyleProperty, "Hint");
        return t;
    }

    /// <summary>
    /// Renkli uyarı kutusu. <paramref name="tur"/>: "uyari" (sarı), "hata" (kırmızı), "bilgi" (mavi)
    /// ya da herhangi bir renk adı.
    /// </summary>
    public static FrameworkElement Uyari(string metin, string tur = "uyari", string? baslik = null)
    {
        var renk = RenkPaleti.Normallestir(tur);
        var kutu = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 11, 14, 12) };
        kutu.SetResourceReference(Border.BackgroundProperty, RenkPaleti.Anahtar(renk, "Zemin"));
        var simge = new Simge
        {
            Ad = renk is "kirmizi" or "sari" or "turuncu" ? "uyari" : renk == "yesil" ? "onay" : "bilgi",
            Boyut = 18,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 10, 0),
        };
        simge.SetResourceReference(Simge.RenkProperty, RenkPaleti.Anahtar(renk));
        var metinler = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        if (!string.IsNullOrWhiteSpace(baslik))
        {
            var b = new TextBlock { Text = baslik, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 2) };
            b.SetResourceReference(TextBlock.ForegroundProperty, RenkPaleti.Anahtar(renk, "Metin"));
            metinler.Children.Add(b);
        }
        var m = new TextBlock { Text = metin, TextWrapping = TextWrapping.Wrap, LineHeight = 18 };
        m.SetResourceReference(TextBlock.ForegroundProperty, RenkPaleti.Anahtar(renk, "Metin"));
        metinler.Children.Add(m);
        var satir = new DockPanel();
        DockPanel.SetDock(simge, Dock.Left);
        satir.Children.Add(simge);
        satir.Children.Add(metinler);
        kutu.Child = satir;
        return kutu;
    }

    /// <summary>Ortalanmış boş durum: büyük soluk simge, ileti ve isteğe bağlı eylem.</summary>
    public static FrameworkElement Bos(string mesaj, string? simge = null, UIElement? eylem = null)
    {
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(12, 28, 12, 28), MaxWidth = 440 };
        if (!string.IsNullOrWhiteSpace(simge))
        {
            var daire = new Border { Width = 56, Height = 56, CornerRadius = new CornerRadius(28), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 12) };
            daire.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
            var s = new Simge { Ad = simge, Boyut = 26 };
            s.SetResourceReference(Simge.RenkProperty, "MutedBrush");
            daire.Child = s;
            panel.Children.Add(daire);
        }
        var metin = new TextBlock { Text = mesaj, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, LineHeight = 19 };
        metin.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        panel.Children.Add(metin);
        if (eylem != null)
        {
            if (eylem is FrameworkElement fe)
            {
                fe.HorizontalAlignment = HorizontalAlignment.Center;
                fe.Margin = new Thickness(0, 14, 0, 0);
            }
            panel.Children.Add(eylem);
        }
        return panel;
    }

    /// <summary>Başlıkla aynı büyüklükte olmayan, küçük ve büyük harfli üst başlık.</summary>
    public static TextBlock UstBaslik(string metin)
    {
        var t = new TextBlock { Text = Bicim.Buyuk(metin), FontSize = 10.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        t.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        return t;
    }

    /// <summary>Başlık metni; <paramref name="duzey"/> 1 sayfa, 2 bölüm, 3 ve üstü küçük başlık.</summary>
    public static TextBlock Baslik(string metin, int duzey)
    {
        var t = new TextBlock
        {
            Text = metin,
            FontSize = duzey switch { <= 1 => 22, 2 => 16, _ => 14 },
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (duzey <= 1) t.SetResourceReference(TextBlock.FontFamilyProperty, "DisplayFont");
        return t;
    }

    /// <summary>Düz metin; <paramref name="wrap"/> kapalıyken taşan metin "…" ile kısalır.</summary>
    public static TextBlock Yazi(string metin, bool soluk = false, double boyut = 13, bool kalin = false, bool wrap = false)
    {
        var t = new TextBlock
        {
            Text = metin,
            FontSize = boyut,
            FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        };
        if (soluk) t.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        return t;
    }

    /// <summary>Hap biçimli etiket: açık zeminli ve noktalı ya da <paramref name="dolu"/> ise tam renkli.</summary>
    public static Border Rozet(string metin, string renk, bool dolu = false)
    {
        var kap = new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = dolu ? new Thickness(9, 3, 9, 3) : new Thickness(8, 3, 9, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        kap.SetResourceReference(Border.BackgroundProperty, RenkPaleti.Anahtar(renk, dolu ? null : "Zemin"));
        var satir = new StackPanel { Orientation = Orientation.Horizontal };
        if (!dolu)
        {
            var nokta = new System.Windows.Shapes.Ellipse { Width = 6, Height = 6, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
            nokta.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, RenkPaleti.Anahtar(renk));
            satir.Children.Add(nokta);
        }
        var yazi = new TextBlock { Text = metin, FontSize = 11.5, FontWeight = FontWeights.SemiBold };
        // On a solid pill the card colour reads well in both themes: white on the light palette's
        // tones, dark on the dark palette's lighter tones.
        yazi.SetResourceReference(TextBlock.ForegroundProperty, dolu ? "CardBrush" : RenkPaleti.Anahtar(renk, "Metin"));
        satir.Children.Add(yazi);
        kap.Child = satir;
        return kap;
    }

    /// <summary>Yuvarlak köşeli renkli zeminde simge karosu.</summary>
    public static FrameworkElement SimgeKarosu(string simge, string renk, double boyut)
    {
        var karo = new Border { Width = boyut, Height = boyut, CornerRadius = new CornerRadius(Math.Round(boyut * 0.28)) };
        karo.SetResourceReference(Border.BackgroundProperty, RenkPaleti.Anahtar(renk, "Zemin"));
        var s = new Simge { Ad = simge, Boyut = Math.Round(boyut * 0.5) };
        s.SetResourceReference(Simge.RenkProperty, RenkPaleti.Anahtar(renk));
        karo.Child = s;
        return karo;
    }

    /// <summary>
    /// Sayı kutucuğu: başlık, büyük değer, alt satır ve sağ üstte simge karosu; <paramref name="tikla"/>
    /// verilirse tıklanabilir.
    /// </summary>
    public static FrameworkElement Istatistik(string baslik, string deger, string simge, string renk, string? alt = null, Action? tikla = null)
    {
        var kart = new Border();
        kart.SetResourceReference(FrameworkElement.StyleProperty, "Card");
        kart.Padding = new Thickness(16, 14, 16, 14);
        var iz = new Grid();
        iz.ColumnDefinitions.Add(new ColumnDefinition());
        iz.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var sol = new StackPanel();
        var ust = Ipucu(baslik);
        ust.FontWeight = FontWeights.SemiBold;
        sol.Children.Add(ust);
        var d = new TextBlock { Text = deger, FontSize = 24, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 4, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        d.SetResourceReference(TextBlock.FontFamilyProperty, "DisplayFont");
        sol.Children.Add(d);
        if (!string.IsNullOrWhiteSpace(alt))
        {
            var a = Ipucu(alt);
            a.FontSize = 11.5;
            a.Margin = new Thickness(0, 2, 0, 0);
            sol.Children.Add(a);
        }
        iz.Children.Add(sol);
        var karo = SimgeKarosu(simge, renk, 38);
        karo.VerticalAlignment = VerticalAlignment.Top;
        karo.Margin = new Thickness(10, 0, 0, 0);
        Grid.SetColumn(karo, 1);
        iz.Children.Add(karo);
        kart.Child = iz;
        if (tikla != null) Tiklanabilir(kart, tikla, RenkPaleti.Anahtar(renk));
        return kart;
    }

    // ── Yerleşim ──────────────────────────────────────────────────────────

    /// <summary>Ögeleri alt alta, aralarında <paramref name="aralik"/> boşlukla dizer.</summary>
    public static Yigin Dikey(double aralik, params UIElement?[] ogeler) => Dizi(Orientation.Vertical, aralik, ogeler);

    /// <summary>Ögeleri yan yana dizer.</summary>
    public static Yigin Yatay(double aralik, params UIElement?[] ogeler) => Dizi(Orientation.Horizontal, aralik, ogeler);

    /// <summary>Ögeleri 8 birim aralıkla yan yana dizer.</summary>
    public static Yigin Yatay(params UIElement?[] ogeler) => Dizi(Orientation.Horizontal, 8, ogeler);

    private static Yigin Dizi(Orientation yon, double aralik, IEnumerable<UIElement?> ogeler)
    {
        var y = new Yigin { Yon = yon, Aralik = aralik };
        foreach (var o in ogeler)
            if (o != null) y.Children.Add(o);
        return y;
    }

    /// <summary>Kaydırılabilir sayfa: ögeler sayfa kenar boşluğuyla, 16 birim aralıkla alt alta.</summary>
    public static ScrollViewer Sayfa(params UIElement?[] ogeler) => Sayfa(16, ogeler);

    /// <summary>Kaydırılabilir sayfa; içeriği (<c>Content</c>) ögeleri taşıyan dikey yığındır.</summary>
    public static ScrollViewer Sayfa(double aralik, params UIElement?[] ogeler)
    {
        var yigin = Dikey(aralik, ogeler);
        yigin.Margin = SayfaKenari;
        return new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
            Content = yigin,
        };
    }

    /// <summary>Ögeleri ağırlıklarıyla orantılı yıldız sütunlara, aralarında 16 birimle yerleştirir.</summary>
    public static Grid Kolonlar(params (UIElement Oge, double Oran)[] ogeler) => Kolonlar(16, ogeler);

    /// <summary>Ögeleri ağırlıklarıyla orantılı yıldız sütunlara yerleştirir.</summary>
    public static Grid Kolonlar(double aralik, params (UIElement Oge, double Oran)[] ogeler)
    {
        var iz = new Grid();
        for (int i = 0; i < ogeler.Length; i++)
        {
            // Gaps are fixed-width columns between the star columns, so the weights split only the
            // space left after the gaps.
            if (i > 0) iz.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(aralik) });
            iz.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.01, ogeler[i].Oran), GridUnitType.Star) });
            if (ogeler[i].Oge is { } oge)
            {
                Grid.SetColumn(oge, iz.ColumnDefinitions.Count - 1);
                iz.Children.Add(oge);
            }
        }
        return iz;
    }

    /// <summary>
    /// Eşit hücreli ızgara: en çok <paramref name="sutun"/> sütun; hücreler
    /// <paramref name="enAzGenislik"/>ten daralacaksa sütun sayısı dengeli biçimde düşer.
    /// </summary>
    public static EsitIzgara Izgara(IEnumerable<UIElement> ogeler, int sutun, double aralik, double enAzGenislik)
    {
        var iz = new EsitIzgara { Sutun = sutun, Aralik = aralik, EnAzGenislik = enAzGenislik, Dengeli = true };
        foreach (var o in ogeler)
            if (o != null) iz.Children.Add(o);
        return iz;
    }

    /// <summary>Ögeleri tek satırda eşit hücrelere dizer (dar alanda alt satıra geçer).</summary>
    public static EsitIzgara Izgara(params UIElement[] ogeler) => Izgara(ogeler, Math.Max(1, ogeler.Length), 16, 180);

    /// <summary>Büyük harfli küçük bölüm başlığı ve altında içerik.</summary>
    public static FrameworkElement Bolum(string baslik, UIElement icerik)
    {
        var panel = new StackPanel();
        var b = UstBaslik(baslik);
        b.Margin = new Thickness(0, 0, 0, 8);
        panel.Children.Add(b);
        panel.Children.Add(icerik);
        return panel;
    }

    /// <summary>
    /// Etiket/değer ızgarası. Değer metin, arayüz ögesi ya da null ("—") olabilir.
    /// </summary>
    public static FrameworkElement TanimListesi(IEnumerable<KeyValuePair<string, object?>> ciftler, int sutun = 2)
    {
        var iz = new EsitIzgara { Sutun = Math.Max(1, sutun), Aralik = 18, DikeyAralik = 12, EnAzGenislik = 150, EsitYukseklik = false };
        foreach (var (etiket, deger) in ciftler)
        {
            var hucre = new StackPanel();
            var e = Ipucu(etiket);
            e.FontSize = 11.5;
            e.Margin = new Thickness(0, 0, 0, 2);
            hucre.Children.Add(e);
            var metin = deger is null or UIElement ? null : Metne(deger);
            hucre.Children.Add(deger is UIElement u ? u
                : string.IsNullOrWhiteSpace(metin) ? Yazi("—", soluk: true)
                : new TextBlock { Text = metin, FontSize = 13, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            iz.Children.Add(hucre);
        }
        return iz;
    }

    /// <summary>Sayfa başlığı: solda başlık ve alt başlık, sağda eylem düğmeleri.</summary>
    public static FrameworkElement SayfaBasligi(string baslik, string? altBaslik, params UIElement[] aksiyonlar)
    {
        var iz = new Grid();
        iz.ColumnDefinitions.Add(new ColumnDefinition());
        iz.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var sol = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        sol.Children.Add(Baslik(baslik, 1));
        if (!string.IsNullOrWhiteSpace(altBaslik))
        {
            var alt = Ipucu(altBaslik);
            alt.FontSize = 13;
            alt.Margin = new Thickness(0, 3, 0, 0);
            sol.Children.Add(alt);
        }
        iz.Children.Add(sol);
        if (aksiyonlar.Length > 0)
        {
            var sag = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
            foreach (var a in aksiyonlar)
                if (a != null) sag.Children.Add(a);
            Grid.SetColumn(sag, 1);
            iz.Children.Add(sag);
        }
        return iz;
    }

    /// <summary>
    /// Renk noktalı liste satırı: başlık, alt satır ve sağda bir öge ya da soluk metin; tıklanabilir.
    /// </summary>
    public static FrameworkElement ListeOgesi(string baslik, string alt, string renk, object? sag, Action? tikla)
    {
        var kap = new Border { Padding = new Thickness(8, 8, 8, 8), CornerRadius = new CornerRadius(8), Background = Brushes.Transparent };
        var iz = new Grid();
        iz.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        iz.ColumnDefinitions.Add(new ColumnDefinition());
        iz.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var nokta = new System.Windows.Shapes.Ellipse { Width = 8, Height = 8, Margin = new Thickness(0, 6, 11, 0), VerticalAlignment = VerticalAlignment.Top };
        nokta.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, RenkPaleti.Anahtar(renk));
        iz.Children.Add(nokta);
        var govde = new StackPanel();
        govde.Children.Add(new TextBlock { Text = baslik, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        if (!string.IsNullOrWhiteSpace(alt))
        {
            var a = Ipucu(alt);
            a.TextWrapping = TextWrapping.NoWrap;
            a.TextTrimming = TextTrimming.CharacterEllipsis;
            a.Margin = new Thickness(0, 1, 0, 0);
            govde.Children.Add(a);
        }
        Grid.SetColumn(govde, 1);
        iz.Children.Add(govde);
        UIElement? sagOge = sag switch
        {
            null => null,
            UIElement u => u,
            _ => Ipucu(Metne(sag)),
        };
        if (sagOge != null)
        {
            if (sagOge is FrameworkElement fe)
            {
                fe.VerticalAlignment = VerticalAlignment.Center;
                fe.Margin = new Thickness(10, 0, 0, 0);
                if (fe is TextBlock tb) tb.TextWrapping = TextWrapping.NoWrap;
            }
            Grid.SetColumn(sagOge, 2);
            iz.Children.Add(sagOge);
        }
        kap.Child = iz;
        if (tikla != null)
        {
            kap.Cursor = Cursors.Hand;
            kap.MouseEnter += (_, _) => kap.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
            kap.MouseLeave += (_, _) => kap.Background = Brushes.Transparent;
            kap.MouseLeftButtonUp += (_, e) => { e.Handled = true; tikla(); };
        }
        return kap;
    }

    // ── Tablo ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Hafif tablo: başlık satırı, satırlar, isteğe bağlı kalın toplam satırı ve satır yokken
    /// <paramref name="bosYazi"/>. Hücre metin, arayüz ögesi ya da null ("—") olabilir.
    /// <paramref name="onSatir"/> satır tıklamasını (satır sırası ile), <paramref name="satirRengi"/>
    /// satırın zemin rengi adını verir; <paramref name="yatayKaydir"/> dar alanda yatay kaydırır.
    /// </summary>
    public static TabloGorunumu Tablo(IEnumerable<TabloSutunu> sutunlar, IEnumerable<IEnumerable<object?>> satirlar,
        IEnumerable<object?>? toplamSatiri = null, Action<int>? onSatir = null, string? bosYazi = null,
        bool yatayKaydir = false, Func<int, string?>? satirRengi = null)
    {
        var sutun = sutunlar.ToList();
        var iz = new Grid();
        foreach (var s in sutun)
            iz.ColumnDefinitions.Add(new ColumnDefinition { Width = s.IzgaraGenisligi(), MinWidth = s.EnAz });
        // A table with no columns still gets one, so the empty text has somewhere to go.
        if (iz.ColumnDefinitions.Count == 0) iz.ColumnDefinitions.Add(new ColumnDefinition());
        int sutunSayisi = iz.ColumnDefinitions.Count;

        iz.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var ustZemin = new Border { BorderThickness = new Thickness(0, 0, 0, 1) };
        ustZemin.SetResourceReference(Border.BackgroundProperty, "HeaderBrush");
        ustZemin.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        Grid.SetColumnSpan(ustZemin, sutunSayisi);
        iz.Children.Add(ustZemin);
        for (int c = 0; c < sutun.Count; c++)
        {
            var t = new TextBlock
            {
                Text = sutun[c].Baslik,
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(12, 8, 12, 8),
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextAlignment = sutun[c].Sag ? TextAlignment.Right : TextAlignment.Left,
            };
            t.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            Grid.SetColumn(t, c);
            iz.Children.Add(t);
        }

        int sayi = 0;
        Border? sonZemin = null;
        foreach (var satir in satirlar)
        {
            int r = sayi++;
            iz.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            int gridSatiri = iz.RowDefinitions.Count - 1;
            var zemin = new Border { BorderThickness = new Thickness(0, 0, 0, 1) };
            zemin.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            string? renk = satirRengi?.Invoke(r);
            void ZeminYaz()
            {
                if (string.IsNullOrWhiteSpace(renk)) zemin.Background = Brushes.Transparent;
                else zemin.SetResourceReference(Border.BackgroundProperty, RenkPaleti.Anahtar(renk, "Zemin"));
            }
            ZeminYaz();
            Grid.SetRow(zemin, gridSatiri);
            Grid.SetColumnSpan(zemin, sutunSayisi);
            iz.Children.Add(zemin);
            sonZemin = zemin;

            var hucreler = new List<FrameworkElement>();
            int c = 0;
            foreach (var deger in satir)
            {
                if (c >= sutunSayisi) break;
                var hucre = Hucre(deger, c < sutun.Count ? sutun[c] : null, false);
                Grid.SetRow(hucre, gridSatiri);
                Grid.SetColumn(hucre, c);
                iz.Children.Add(hucre);
                hucreler.Add(hucre);
                c++;
            }
            if (onSatir != null)
            {
                // The cells lie over the row background, so every part of the row reacts to the
                // pointer; the row lights up while any of its parts is under it.
                hucreler.Add(zemin);
                foreach (var parca in hucreler)
                {
                    parca.Cursor = Cursors.Hand;
                    parca.MouseEnter += (_, _) => zemin.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
                    parca.MouseLeave += (_, _) => ZeminYaz();
                    parca.MouseLeftButtonUp += (_, e) => { e.Handled = true; onSatir(r); };
                }
            }
        }

        if (sayi == 0)
        {
            iz.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var bos = new TextBlock
            {
                Text = bosYazi ?? "Kayıt yok.",
                Margin = new Thickness(12, 18, 12, 18),
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
            };
            bos.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            Grid.SetRow(bos, iz.RowDefinitions.Count - 1);
            Grid.SetColumnSpan(bos, sutunSayisi);
            iz.Children.Add(bos);
        }
        else if (toplamSatiri != null)
        {
            iz.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            int gridSatiri = iz.RowDefinitions.Count - 1;
            var zemin = new Border { BorderThickness = new Thickness(0, 1, 0, 0) };
            zemin.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
            zemin.SetResourceReference(Border.BorderBrushProperty, "LineStrongBrush");
            Grid.SetRow(zemin, gridSatiri);
            Grid.SetColumnSpan(zemin, sutunSayisi);
            iz.Children.Add(zemin);
            int c = 0;
            foreach (var deger in toplamSatiri)
            {
                if (c >= sutunSayisi) break;
                // Empty total cells stay blank rather than showing a dash.
                if (deger != null)
                {
                    var hucre = Hucre(deger, c < sutun.Count ? sutun[c] : null, true);
                    Grid.SetRow(hucre, gridSatiri);
                    Grid.SetColumn(hucre, c);
                    iz.Children.Add(hucre);
                }
                c++;
            }
        }
        // The last row's bottom line would double the table's own border.
        if (sonZemin != null && toplamSatiri == null) sonZemin.BorderThickness = new Thickness(0);

        return new TabloGorunumu(iz, yatayKaydir) { SatirSayisi = sayi };
    }

    private static FrameworkElement Hucre(object? deger, TabloSutunu? sutun, bool kalin)
    {
        bool sag = sutun?.Sag == true;
        UIElement ic;
        if (deger is UIElement u)
        {
            if (u is FrameworkElement fe && sag) fe.HorizontalAlignment = HorizontalAlignment.Right;
            ic = u;
        }
        else
        {
            var metin = deger == null ? null : Metne(deger);
            var t = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(metin) ? "—" : metin,
                TextAlignment = sag ? TextAlignment.Right : TextAlignment.Left,
                TextWrapping = sutun?.Sar == true ? TextWrapping.Wrap : TextWrapping.NoWrap,
                TextTrimming = sutun?.Sar == true ? TextTrimming.None : TextTrimming.CharacterEllipsis,
                FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal,
                VerticalAlignment = VerticalAlignment.Center,
            };
            if (string.IsNullOrWhiteSpace(metin)) t.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            ic = t;
        }
        // A transparent background makes the whole cell, not just its text, take clicks.
        return new Border { Child = ic, Padding = new Thickness(12, 8, 12, 8), Background = Brushes.Transparent };
    }

    /// <summary>Değerin arayüzde yazılan metni; sayı ve tarihler Türkçe biçimde.</summary>
    internal static string Metne(object deger) => deger is IFormattable f ? f.ToString(null, Bicim.Kultur) : deger.ToString() ?? string.Empty;

    // ── Grafikler ─────────────────────────────────────────────────────────

    /// <summary>
    /// Alan (çizgi) grafiği. <paramref name="bicim"/> "para" ise değerler para olarak, değilse kısa
    /// sayı olarak yazılır; <paramref name="renk"/> bir renk adı ya da tema anahtarıdır.
    /// </summary>
    public static AlanGrafik AlanGrafik(IEnumerable<(string, double)> seri, string bicim, double yukseklik, string renk) => new()
    {
        Veriler = Noktalar(seri),
        Bicimle = Bicimci(bicim),
        Height = yukseklik,
        Renk = renk,
    };

    /// <summary>Çubuk grafiği; <paramref name="bicim"/> "para" ise değerler para olarak yazılır.</summary>
    public static CubukGrafik CubukGrafik(IEnumerable<(string, double)> seri, string? bicim) => new()
    {
        Veriler = Noktalar(seri),
        Bicimle = Bicimci(bicim),
        Height = 260,
    };

    private static List<GrafikNoktasi> Noktalar(IEnumerable<(string, double)> seri) => seri.Select(s => new GrafikNoktasi(s.Item1, s.Item2)).ToList();

    // Axis labels have about 50 units of room, so money keeps the short number form plus the sign.
    private static Func<double, string> Bicimci(string? bicim) => bicim == "para" ? d => Bicim.Kisa(d) + " ₺" : d => Bicim.Kisa(d);

    // ── Davranışlar ───────────────────────────────────────────────────────

    /// <summary>
    /// Kartı tıklanabilir yapar: el imleci, üzerine gelince kenarlık <paramref name="vurguKaynagi"/>
    /// fırçasına döner, tıklayınca <paramref name="tikla"/> çalışır.
    /// </summary>
    public static void Tiklanabilir(Border kart, Action tikla, string vurguKaynagi)
    {
        kart.Cursor = Cursors.Hand;
        object eski = DependencyProperty.UnsetValue;
        Brush? eskiFirca = null;
        kart.MouseEnter += (_, _) =>
        {
            eski = kart.ReadLocalValue(Border.BorderBrushProperty);
            eskiFirca = kart.BorderBrush;
            kart.SetResourceReference(Border.BorderBrushProperty, vurguKaynagi);
        };
        kart.MouseLeave += (_, _) =>
        {
            // A border from the style is restored by clearing; any other border gets its brush back
            // (theme brushes are recoloured in place, so it still follows the theme).
            if (eski == DependencyProperty.UnsetValue) kart.ClearValue(Border.BorderBrushProperty);
            else kart.BorderBrush = eskiFirca;
        };
        kart.MouseLeftButtonUp += (_, e) =>
        {
            // A click that a button inside the card has already handled does not open the card too.
            if (e.Handled) return;
            e.Handled = true;
            tikla();
        };
    }

    private static readonly DependencyProperty KirpmaProperty = DependencyProperty.RegisterAttached("Kirpma", typeof(CornerRadius), typeof(Ui));

    /// <summary>Ögeyi yuvarlak köşeli olarak kırpar; boyut değiştikçe kırpma yenilenir.</summary>
    public static void KoseleriKirp(FrameworkElement oge, CornerRadius r)
    {
        // A second call only changes the radius; the size handler is attached once.
        bool ilk = oge.ReadLocalValue(KirpmaProperty) == DependencyProperty.UnsetValue;
        oge.SetValue(KirpmaProperty, r);
        if (ilk) oge.SizeChanged += (_, _) => Kirp(oge);
        Kirp(oge);
    }

    private static void Kirp(FrameworkElement oge)
    {
        double w = oge.ActualWidth, h = oge.ActualHeight;
        if (w <= 0 || h <= 0) { oge.Clip = null; return; }
        var r = (CornerRadius)oge.GetValue(KirpmaProperty);
        double enCok = Math.Min(w, h) / 2;
        double ul = Math.Min(r.TopLeft, enCok), ur = Math.Min(r.TopRight, enCok), lr = Math.Min(r.BottomRight, enCok), ll = Math.Min(r.BottomLeft, enCok);
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            c.BeginFigure(new Point(ul, 0), true, true);
            c.LineTo(new Point(w - ur, 0), false, false);
            if (ur > 0) c.ArcTo(new Point(w, ur), new Size(ur, ur), 0, false, SweepDirection.Clockwise, false, false);
            c.LineTo(new Point(w, h - lr), false, false);
            if (lr > 0) c.ArcTo(new Point(w - lr, h), new Size(lr, lr), 0, false, SweepDirection.Clockwise, false, false);
            c.LineTo(new Point(ll, h), false, false);
            if (ll > 0) c.ArcTo(new Point(0, h - ll), new Size(ll, ll), 0, false, SweepDirection.Clockwise, false, false);
            c.LineTo(new Point(0, ul), false, false);
            if (ul > 0) c.ArcTo(new Point(ul, 0), new Size(ul, ul), 0, false, SweepDirection.Clockwise, false, false);
        }
        g.Freeze();
        oge.Clip = g;
    }

    /// <summary>
    /// Dikey kaydıramayan (ör. yalnız yatay kayan) bir kaydırıcının fare tekerleğini dıştaki
    /// kaydırıcıya iletir; böylece sayfa tablonun üstündeyken de kayar.
    /// </summary>
    public static void TekerlegiIlet(ScrollViewer s)
    {
        s.PreviewMouseWheel += (_, e) =>
        {
            if (e.Handled) return;
            if (s.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled && s.ScrollableHeight > 0) return;
            if (VisualTreeHelper.GetParent(s) is not UIElement ust) return;
            e.Handled = true;
            ust.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = UIElement.MouseWheelEvent, Source = s });
        };
    }

    // ── Form alanları ─────────────────────────────────────────────────────

    /// <summary>Etiketli tek satırlık metin alanı.</summary>
    public static MetinAlani Metin(string etiket, string? deger, string? alan = null, bool zorunlu = false, string? yer = null, string? ipucu = null) => new()
    {
        Etiket = etiket,
        Deger = deger ?? string.Empty,
        Anahtar = alan,
        Zorunlu = zorunlu,
        YerTutucuMetni = yer,
        Yardim = ipucu,
    };

    /// <summary>Boş seçeneği olmayan açılır seçim alanı.</summary>
    public static SecimAlani Secim(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili, string? alan = null)
    {
        var s = new SecimAlani(secenekler, bosEtiket: null) { Etiket = etiket, Anahtar = alan };
        s.SeciliDeger = secili;
        return s;
    }

    /// <summary>Etiketli şifre alanı.</summary>
    public static SifreAlani Sifre(string etiket, bool zorunlu = false, string? ipucu = null, string? alan = null) => new()
    {
        Etiket = etiket,
        Zorunlu = zorunlu,
        Yardim = ipucu,
        Anahtar = alan,
    };

    /// <summary>Açma/kapama anahtarı görünümünde onay alanı.</summary>
    public static OnayAlani Anahtar(string metin, bool deger) => new(metin, anahtar: true) { Deger = deger };
}
