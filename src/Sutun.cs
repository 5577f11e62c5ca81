using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace ALMERO.Arayuz;

/// <summary>
/// DataGrid kolonlarını hazır şablonlarla üreten küçük fabrika. Sütunu tek satırda tanımlayıp tipini
/// (metin / para / sayı / tarih / rozet) belirlemek için; her biri doğru Türkçe biçimi ve hizalamayı kurar.
/// Hepsi aynı metin için tutarlı satır stiline sahiptir (hizalama, kalınlık, soluk, kısalt).
/// </summary>
public static class Sutun
{
    /// <summary>
    /// Bir sütun genişliği metni: <c>"*"</c> oransal, <c>"120"</c> sabit piksel, <c>"Auto"</c> içeriğe göre.
    /// Boş ya da tanınmayan metinde <c>"*"</c> kullanılır.
    /// </summary>
    private static readonly DataGridLengthConverter GenislikCevirici = new();

    private static DataGridLength Genislik(string genislik)
    {
        if (string.IsNullOrWhiteSpace(genislik))
        {
            return new DataGridLength(1, DataGridLengthUnitType.Star);
        }
        try
        {
            // The invariant parse means "120" is always pixels and decimal text does not depend on
            // the Turkish decimal separator.
            return (DataGridLength)GenislikCevirici.ConvertFromInvariantString(genislik.Trim());
        }
        catch (Exception)
        {
            return new DataGridLength(1, DataGridLengthUnitType.Star);
        }
    }

    /// <summary>
    /// Satır hücrelerindeki metin kutucuklarına ortak stil: sağa hizalama, kalın, silik ve
    /// <c>TextTrimming.CharacterEllipsis</c> ile kırpma; metin her zaman dikeyde ortalanır.
    /// </summary>
    private static Style MetinStili(bool sag, bool kalin, bool soluk, bool kirp = true)
    {
        var stil = new Style(typeof(TextBlock));
        if (sag)
        {
            stil.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right));
        }
        if (kalin)
        {
            stil.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
        }
        if (soluk)
        {
            stil.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedBrush")));
        }
        if (kirp)
        {
            stil.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        }
        stil.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        return stil;
    }

    /// <summary>
    /// Sayı/para sütunlarında başlık metni de sağa yaslansın diye, uygulamanın DataGridColumnHeader
    /// stiline dayanan ve içeriği sağa hizalayan başlık stili.
    /// </summary>
    private static Style SagBaslikStili()
    {
        var stil = new Style(typeof(DataGridColumnHeader))
        {
            BasedOn = Application.Current?.TryFindResource(typeof(DataGridColumnHeader)) as Style
        };
        stil.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Right));
        return stil;
    }

    /// <summary>Düz metin sütunu.</summary>
    /// <param name="genislik">"*" oransal, "120" sabit piksel, "Auto" içeriğe göre.</param>
    /// <param name="siralamaYolu">Sıralama için farklı bir alan gerekiyorsa verilir, yoksa bağlanan alan kullanılır.</param>
    public static DataGridTextColumn Metin(string baslik, string yol, string genislik = "*",
        double enAz = 90, bool kalin = false, bool soluk = false,
        IValueConverter donusturucu = null, string siralamaYolu = null, bool sag = false)
    {
        var sutun = new DataGridTextColumn
        {
            Header = baslik,
            Binding = new Binding(yol)
            {
                Converter = donusturucu ?? new BosTireDonusturucu(),
                Mode = BindingMode.OneWay
            },
            Width = Genislik(genislik),
            MinWidth = enAz,
            ElementStyle = MetinStili(sag, kalin, soluk),
            SortMemberPath = siralamaYolu ?? yol
        };
        // Sağa hizalı metin sütunlarında başlık da sağa yaslanır ve sütun sağa hizalı olarak işaretlenir
        if (sag)
        {
            sutun.HeaderStyle = SagBaslikStili();
            // This flag is read by ToplamSatiri so the total under this column is aligned to the
            // right as well.
            VeriTablosu.SetSagaHizali(sutun, true);
        }
        return sutun;
    }

    /// <summary>
    /// Para sütunu — sağa yaslı, kalın, para biçimli. Sıralama bağlanan kaynak alanın kendisine göre yapılır
    /// (gösterim metni değil) böylece "tutara göre sırala" her zaman sayısal olarak çalışır.
    /// <paramref name="kurus"/> <c>true</c> ise ayrıntılı para biçimi kullanılır.
    /// </summary>
    public static DataGridTextColumn Para(string baslik, string yol, string genislik = "130",
        bool kurus = false, bool kalin = true, string simge = "₺")
    {
        var sutun = new DataGridTextColumn
        {
            Header = baslik,
            Binding = new Binding(yol)
            {
                Converter = (kurus ? (IValueConverter)new ParaDetayDonusturucu { Simge = simge } : new ParaDonusturucu { Simge = simge }),
                Mode = BindingMode.OneWay
            },
            Width = Genislik(genislik),
            MinWidth = 90,
            ElementStyle = MetinStili(true, kalin, false),
            HeaderStyle = SagBaslikStili(),
            SortMemberPath = yol
        };
        // The total under a money column is right-aligned to match the column.
        VeriTablosu.SetSagaHizali(sutun, true);
        return sutun;
    }

    /// <summary>
    /// Sayı sütunu — sağa yaslı, <paramref name="basamak"/> ondalık; <paramref name="birim"/> verilirse ("m", "kg") sonuna eklenir.
    /// Sıralama yalın sayı değerine göre çalışır.
    /// </summary>
    public static DataGridTextColumn Sayi(string baslik, string yol, int basamak = 0, string genislik = "100",
        string birim = null)
    {
        var sutun = new DataGridTextColumn
        {
            Header = baslik,
            Binding = new Binding(yol) { Converter = new SayiDonusturucu { Basamak = basamak }, Mode = BindingMode.OneWay },
            Width = Genislik(genislik),
            MinWidth = 70,
            ElementStyle = MetinStili(true, false, false),
            HeaderStyle = SagBaslikStili(),
            SortMemberPath = yol
        };
        ((Binding)sutun.Binding).StringFormat = string.IsNullOrEmpty(birim) ? null : "{0} " + birim;
        VeriTablosu.SetSagaHizali(sutun, true);
        return sutun;
    }

    /// <summary>
    /// Tarih sütunu — <paramref name="saatli"/> false ise yerel tarih, true ise tarih + saat.
    /// </summary>
    public static DataGridTextColumn Tarih(string baslik, string yol, bool saatli = false, string genislik = "110")
    {
        return new DataGridTextColumn
        {
            Header = baslik,
            Binding = new Binding(yol) { Converter = saatli ? (IValueConverter)new TarihSaatDonusturucu() : new TarihDonusturucu(), Mode = BindingMode.OneWay },
            Width = Genislik(genislik),
            MinWidth = saatli ? 130 : 100,
            ElementStyle = MetinStili(false, false, false),
            SortMemberPath = yol
        };
    }

    /// <summary>Evet/hayır — bool değeri "Evet"/"Hayır" metnine çevirir.</summary>
    public static DataGridTextColumn EvetHayir(string baslik, string yol, string genislik = "80") =>
        Metin(baslik, yol, genislik, enAz: 70, donusturucu: new EvetHayirDonusturucu());

    /// <summary>
    /// Durum/rol gibi değerler için yuvarlak zeminli rozet sütunu. Renk dizesi
    /// (ör. "yesil"/"sari"/"kirmizi"/"gri") <see cref="AdliRenkDonusturucu"/> ile fırçaya çevrilir.
    /// </summary>
    public static DataGridTemplateColumn Rozet(string baslik, string metinYolu, string renkYolu,
        string genislik = "Auto", double enAz = 110) =>
        new()
        {
            Header = baslik,
            CellTemplate = RozetSablonu(new Binding(metinYolu), new Binding(renkYolu)),
            Width = Genislik(genislik),
            MinWidth = enAz,
            SortMemberPath = metinYolu
        };

    /// <summary>
    /// Tek bir alandan, etiket ve renk adını veren iki işlevle üretilen rozet; etiket yoksa "—", renk yoksa "gri".
    /// </summary>
    public static DataGridTemplateColumn Rozet(string baslik, string yol,
        Func<object, string> etiket, Func<object, string> renk,
        string genislik = "Auto", double enAz = 110) =>
        new()
        {
            Header = baslik,
            CellTemplate = RozetSablonu(
                new Binding(yol) { Converter = new TemsilciDonusturucu(v => etiket(v) ?? "—") },
                new Binding(yol) { Converter = new TemsilciDonusturucu(v => renk(v) ?? "gri") }),
            Width = Genislik(genislik),
            MinWidth = enAz,
            SortMemberPath = yol
        };

    private static DataTemplate RozetSablonu(Binding metin, Binding renk)
    {
        // Metni boş gelen satırda kapsül gizlenir
        var kok = new FrameworkElementFactory(typeof(Border));
        // A radius of 999 is far larger than the cell height, so the ends are always fully round
        // whatever the text length.
        kok.SetValue(Border.CornerRadiusProperty, new CornerRadius(999));
        kok.SetValue(Border.PaddingProperty, new Thickness(8, 3, 9, 3));
        kok.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        kok.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // Background, dot and text colours each come from the same colour value with a different
        // Tur ("Zemin", null, "Metin"). All three follow one palette family.
        kok.SetBinding(Border.BackgroundProperty, RenkBagla(renk, "Zemin"));
        // When the label is empty the whole capsule is hidden. The label's own converter runs
        // before the visibility test, so the test sees the final label text.
        kok.SetBinding(UIElement.VisibilityProperty, new Binding
        {
            Path = metin.Path,
            Converter = metin.Converter != null ? new ZincirDonusturucu(metin.Converter, new BosDegilGorunurlukDonusturucu()) : new BosDegilGorunurlukDonusturucu(),
            Mode = BindingMode.OneWay
        });
        var satir = new FrameworkElementFactory(typeof(StackPanel));
        satir.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        var nokta = new FrameworkElementFactory(typeof(System.Windows.Shapes.Ellipse));
        nokta.SetValue(FrameworkElement.WidthProperty, 6.0);
        nokta.SetValue(FrameworkElement.HeightProperty, 6.0);
        nokta.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));
        nokta.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        nokta.SetBinding(System.Windows.Shapes.Shape.FillProperty, RenkBagla(renk, null));
        var etiket = new FrameworkElementFactory(typeof(TextBlock));
        etiket.SetValue(TextBlock.FontSizeProperty, 11.5);
        etiket.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        etiket.SetBinding(TextBlock.TextProperty, metin);
        etiket.SetBinding(TextBlock.ForegroundProperty, RenkBagla(renk, "Metin"));
        satir.AppendChild(nokta);
        satir.AppendChild(etiket);
        kok.AppendChild(satir);
        var sablon = new DataTemplate { VisualTree = kok };
        // The template is sealed after building so it cannot be changed while in use.
        sablon.Seal();
        return sablon;
    }

    /// <summary>
    /// Başlık + alt satır (örn. kurum adı + ili, kişi adı + unvanı). Üst satır boşsa tire gösterilir.
    /// </summary>
    /// <param name="simge">Verilirse metnin solunda, <see cref="Simge"/> kullanan küçük kare bir ikon.</param>
    /// <param name="resimYolu">Verilirse simge yerine metnin solunda bu alandaki resim gösterilir.</param>
    public static DataGridTemplateColumn IkiSatir(string baslik, string ustYol, string altYol,
        string genislik = "2*", double enAz = 200, string simge = null, string resimYolu = null,
        string simgeRengi = "ana")
    {
        var kok = new FrameworkElementFactory(typeof(System.Windows.Controls.DockPanel));
        kok.SetValue(System.Windows.Controls.DockPanel.LastChildFillProperty, true);
        kok.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // If both are given, the image wins over the icon. Only one leading element goes into the
        // DockPanel, and the text panel, added last, fills what is left.
        if (resimYolu != null)
        {
            var resimKutu = new FrameworkElementFactory(typeof(Border));
            resimKutu.SetValue(FrameworkElement.WidthProperty, 54.0);
            resimKutu.SetValue(FrameworkElement.HeightProperty, 40.0);
            resimKutu.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
            resimKutu.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 12, 0));
            resimKutu.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
            var resim = new FrameworkElementFactory(typeof(Image));
            resim.SetValue(Image.StretchProperty, Stretch.UniformToFill);
            // The image converter is asked for a 160-wide thumbnail, which is larger than the
            // 54×40 box it sits in.
            resim.SetBinding(Image.SourceProperty, new Binding(resimYolu) { Converter = new ResimYoluDonusturucu { KucultmeGenisligi = 160 } });
            resimKutu.AppendChild(resim);
            kok.AppendChild(resimKutu);
        }
        else if (simge != null)
        {
            var kutu = new FrameworkElementFactory(typeof(Border));
            kutu.SetValue(FrameworkElement.WidthProperty, 34.0);
            kutu.SetValue(FrameworkElement.HeightProperty, 34.0);
            kutu.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
            kutu.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 11, 0));
            // Kutunun zemini de simgeyle aynı renk ailesinden alınır
            kutu.SetResourceReference(Border.BackgroundProperty, RenkPaleti.Anahtar(simgeRengi, "Zemin"));
            var im = new FrameworkElementFactory(typeof(Simge));
            im.SetValue(Simge.AdProperty, simge);
            im.SetValue(Simge.BoyutProperty, 16.0);
            im.SetResourceReference(Simge.RenkProperty, RenkPaleti.Anahtar(simgeRengi, null));
            kutu.AppendChild(im);
            kok.AppendChild(kutu);
        }
        var metinPanel = new FrameworkElementFactory(typeof(StackPanel));
        metinPanel.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        var ust = new FrameworkElementFactory(typeof(TextBlock));
        ust.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        ust.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        // Only the top line maps empty values to a dash. The bottom line is bound as it is.
        ust.SetBinding(TextBlock.TextProperty, new Binding(ustYol) { Converter = new BosTireDonusturucu() });
        var alt = new FrameworkElementFactory(typeof(TextBlock));
        alt.SetValue(TextBlock.FontSizeProperty, 11.5);
        alt.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        alt.SetValue(TextBlock.TextWrappingProperty, TextWrapping.NoWrap);
        alt.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 1, 0, 0));
        alt.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        alt.SetBinding(TextBlock.TextProperty, new Binding(altYol));
        metinPanel.AppendChild(ust);
        metinPanel.AppendChild(alt);
        kok.AppendChild(metinPanel);
        var sablon = new DataTemplate { VisualTree = kok };
        sablon.Seal();
        return new DataGridTemplateColumn
        {
            Header = baslik,
            CellTemplate = sablon,
            Width = Genislik(genislik),
            MinWidth = enAz,
            SortMemberPath = ustYol
        };
    }

    /// <summary>
    /// Kaynak bağlamanın yolundan bir renk bağlaması üretir; kaynağın dönüştürücüsü varsa
    /// <see cref="AdliRenkDonusturucu"/> ile zincirlenir.
    /// </summary>
    internal static Binding RenkBagla(Binding kaynak, string tur) =>
        new() { Path = kaynak.Path, Converter = kaynak.Converter != null ? new ZincirDonusturucu(kaynak.Converter, new AdliRenkDonusturucu { Tur = tur }) : new AdliRenkDonusturucu { Tur = tur }, Mode = BindingMode.OneWay };
}

/// <summary>
/// Bir işlevi dönüştürücü olarak kullanır (ayrı bir ValueConverter sınıfı yazmadan); geri dönüşüm yapmaz.
/// </summary>
public sealed class TemsilciDonusturucu : IValueConverter
{
    private readonly Func<object, object> _ileri;

    public TemsilciDonusturucu(Func<object, object> ileri) => _ileri = ileri;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => _ileri(value);

    /// <summary>
    /// The binding is one-way, so going back does nothing and the source is never written.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>Bir dönüştürücünün sonucunu diğerinin girdisi yapıp zincirler; geri dönüşüm yapmaz.</summary>
public sealed class ZincirDonusturucu : IValueConverter
{
    private readonly IValueConverter _ilk, _ikinci;

    public ZincirDonusturucu(IValueConverter ilk, IValueConverter ikinci)
    {
        _ilk = ilk;
        _ikinci = ikinci;
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        _ikinci.Convert(_ilk.Convert(value, typeof(object), parameter, culture), targetType, parameter, culture);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>
/// Bir DataGrid'in altına yerleşen toplamlar satırı. Her hücre, görünür sütunların
/// <c>DisplayIndex</c> sırasına göre ilgili sütunun altına ve onun gerçek genişliğiyle gelir;
/// gridin yatay kaydırıcısı (<c>DG_ScrollViewer</c>) kaydıkça satır da aynı miktarda kaydırılır.
/// </summary>
public sealed class ToplamSatiri : Border
{
    private readonly DataGrid _tablo;
    /// <summary>
    /// The TranslateTransform is set up front so the scroll handler can move it by changing X, with
    /// no rebuild.
    /// </summary>
    private readonly Grid _izgara = new()
    {
        RenderTransform = new TranslateTransform()
    };
    /// <summary>
    /// Values are keyed by the column object, not by index, so they survive reordering and showing
    /// or hiding columns.
    /// </summary>
    private readonly Dictionary<DataGridColumn, string> _degerler = new();
    private ScrollViewer _kaydirici;

    /// <param name="tablo">
    /// Toplamın bağlı olduğu grid — yatay kaydırıcısı ve sütun düzeni buradan okunur.
    /// </param>
    public ToplamSatiri(DataGrid tablo)
    {
        _tablo = tablo;
        BorderThickness = new Thickness(0, 1, 0, 0);
        CornerRadius = new CornerRadius(0, 0, 11, 11);
        MinHeight = 40;
        ClipToBounds = true;
        SetResourceReference(BackgroundProperty, "HeaderBrush");
        SetResourceReference(BorderBrushProperty, "LineBrush");
        Child = _izgara;

        // Sütunlar eklenip çıkarıldığında ya da yer değiştirdiğinde satır yeniden kurulur
        _tablo.Columns.CollectionChanged += (_, _) => Kur();
        _tablo.ColumnDisplayIndexChanged += (_, _) => Kur();
        // The scroll viewer exists only once the template is applied, so hooking it waits for
        // Loaded. Kur runs again here so the widths come from real sizes.
        _tablo.Loaded += (_, _) =>
        {
            Kur();
            KaydiriciyiBagla();
        };

        // It is built at once so the row has its layout and values before the grid loads.
        Kur();
    }

    /// <summary>
    /// Gridin <paramref name="sutunSirasi"/> numaralı sütununun altındaki toplam metnini verir;
    /// geçersiz sırada bir şey yapmaz.
    /// </summary>
    public void Ayarla(int sutunSirasi, string metin)
    {
        // An out-of-range index is ignored quietly rather than throwing. The index is the Columns
        // collection position, not the DisplayIndex.
        if (sutunSirasi < 0 || sutunSirasi >= _tablo.Columns.Count)
        {
            return;
        }
        _degerler[_tablo.Columns[sutunSirasi]] = metin;
        Kur();
    }

    public void Ayarla(string sutunBasligi, string metin)
    {
        // The first header whose text matches ignoring current-culture case wins. A column with a
        // null header never matches.
        var bulunan = _tablo.Columns.FirstOrDefault(c => string.Equals(c.Header?.ToString(), sutunBasligi, StringComparison.CurrentCultureIgnoreCase));
        if (bulunan == null)
        {
            return;
        }

        _degerler[bulunan] = metin;
        Kur();
    }

    public void Ayarla(DataGridColumn sutun, string metin)
    {
        _degerler[sutun] = metin;
        Kur();
    }

    /// <summary>Tüm toplam metinlerini siler.</summary>
    public void Temizle()
    {
        _degerler.Clear();
        Kur();
    }

    /// <summary>
    /// Gridin yatay kaydırıcısını bulup kaydırma olayına bağlanır; bir kez bağlandıktan sonra tekrar denemez.
    /// </summary>
    private void KaydiriciyiBagla()
    {
        // It is bound only once, because Loaded can fire again each time the grid re-enters the
        // visual tree and would otherwise add duplicate ScrollChanged handlers.
        if (_kaydirici != null)
        {
            return;
        }
        // The template is applied first so that FindName can see DG_ScrollViewer even if the grid
        // has not applied it yet. If the name is not there, the first ScrollViewer child is used.
        _tablo.ApplyTemplate();
        _kaydirici = _tablo.Template?.FindName("DG_ScrollViewer", _tablo) as ScrollViewer
            ?? VeriTablosu.Cocuk<ScrollViewer>(_tablo);
        if (_kaydirici == null)
        {
            return;
        }
        // Only the inner grid is shifted, by the negative horizontal offset: scrolled 120 px
        // right, the totals move 120 px left. ClipToBounds on the border hides what slides out.
        _kaydirici.ScrollChanged += (_, _) =>
        {
            if (_izgara.RenderTransform is TranslateTransform donusum)
            {
                donusum.X = -_kaydirici.HorizontalOffset;
            }
        };
    }

    /// <summary>
    /// Izgarayı görünür sütunlardan yeniden kurar: her sütun için genişliği sütunun gerçek genişliğine
    /// bağlı bir kolon, değeri olan sütunlar için de bir toplam metni.
    /// </summary>
    private void Kur()
    {
        _izgara.Children.Clear();
        _izgara.ColumnDefinitions.Clear();

        // Yalnızca görünür sütunlar, gridin görünen sırasıyla
        var sirali = _tablo.Columns.Where(c => c.Visibility == Visibility.Visible).OrderBy(c => c.DisplayIndex).ToList();
        for (var i = 0; i < sirali.Count; i++)
        {
            var sutun = sirali[i];
            var kolon = new ColumnDefinition();
            // Each overlay column's width is bound to the grid column's ActualWidth, so the total
            // stays under its column as columns are resized. A zero, negative or non-double value
            // becomes a 0-wide column instead of an invalid GridLength.
            BindingOperations.SetBinding(kolon, ColumnDefinition.WidthProperty, new Binding("ActualWidth")
            {
                Source = sutun,
                Converter = new TemsilciDonusturucu(v => new GridLength(v is double d && d > 0 ? d : 0d))
            });
            _izgara.ColumnDefinitions.Add(kolon);
            // Entries with null or empty text add no TextBlock, but their column is still kept so
            // later cells stay aligned.
            if (_degerler.TryGetValue(sutun, out var metin) && !string.IsNullOrEmpty(metin))
            {
                var saga = VeriTablosu.GetSagaHizali(sutun);
                var yazi = new TextBlock
                {
                    Text = metin,
                    FontWeight = FontWeights.Bold,
                    FontSize = 12.8,
                    Margin = new Thickness(10, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = saga ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                yazi.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                Grid.SetColumn(yazi, i);
                _izgara.Children.Add(yazi);
            }
        }

        // Kalan boşluğu dolduran son kolon
        _izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    }
}
