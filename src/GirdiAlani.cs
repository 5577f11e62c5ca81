using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ALMERO.Arayuz;

/// <summary>
/// Bir etiket + denetim + yardım metni birimi. Tüm bileşenler bunu türetir
/// ve standart davranışları (etiket, hata, aktif/pasif, okunur) hepsine birden dağıtır.
/// Görünüş (yükseklik, kenarlık, arka plan) XAML stillerindedir; burada sadece
/// davranış vardır.
/// </summary>
public abstract class GirdiAlani : StackPanel
{
    private readonly TextBlock _etiket = new();
    private readonly TextBlock _yardim = new();
    private readonly TextBlock _hata = new();
    private string? _etiketMetni;
    private bool _zorunlu;
    private readonly Border _girdiKabi = new();

    protected GirdiAlani()
    {
        _etiket.SetResourceReference(FrameworkElement.StyleProperty, "FieldLabel");
        _etiket.Margin = new Thickness(0, 0, 0, 5);
        _etiket.TextWrapping = TextWrapping.Wrap;
        _etiket.Visibility = Visibility.Collapsed;
        _yardim.SetResourceReference(FrameworkElement.StyleProperty, "Hint");
        _yardim.Margin = new Thickness(0, 4, 0, 0);
        _yardim.Visibility = Visibility.Collapsed;
        _hata.SetResourceReference(FrameworkElement.StyleProperty, "ErrorText");
        _hata.Visibility = Visibility.Collapsed;

        // This child order sets the layout from top to bottom: label, control, help text, error.
        Children.Add(_etiket);
        Children.Add(_girdiKabi);
        Children.Add(_yardim);
        Children.Add(_hata);
    }

    public abstract object? DegerNesnesi { get; set; }

    public string? Anahtar { get; set; }

    public string? Etiket
    {
        get => _etiketMetni;
        set { _etiketMetni = value; EtiketiYaz(); }
    }

    public bool Zorunlu
    {
        get => _zorunlu;
        set { _zorunlu = value; EtiketiYaz(); }
    }

    public string? Yardim
    {
        get => _yardim.Text;
        set
        {
            _yardim.Text = value ?? string.Empty;
            _yardim.Visibility = string.IsNullOrWhiteSpace(value) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    public FrameworkElement Girdi { get; private set; } = null!;
    public string? HataMetni { get; private set; }

    /// <summary>
    /// Sıkışık yerlerde hata mesajı alan kaplamaz, denetimin araç ipucunda gösterilir.
    /// </summary>
    public bool SikisikHata { get; set; }

    public event EventHandler? Degisti;

    public virtual bool SaltOkunur
    {
        // Read-only is shown as a disabled control, so reading or setting it before GirdiAyarla
        // has run fails on a null Girdi.
        get => !Girdi.IsEnabled;
        set => Girdi.IsEnabled = !value;
    }

    /// <summary>Türeyen bileşenin denetimini (isteğe bağlı bir kabın içinde) yerleştirir.</summary>
    protected void GirdiAyarla(FrameworkElement girdi, UIElement? kap = null)
    {
        // GirdiAyarla must run in the derived constructor, since HataGoster, Odaklan and
        // SaltOkunur all use Girdi.
        Girdi = girdi;
        girdi.Margin = new Thickness(0);
        _girdiKabi.Child = kap ?? girdi;
    }

    /// <summary>Hata metnini gösterir; boş mesaj hatayı temizler. Sıkışık modda metin araç ipucuna yazılır.</summary>
    public void HataGoster(string? mesaj)
    {
        // Empty or whitespace-only messages count as no error, so null, empty or blank text clears
        // it.
        HataMetni = string.IsNullOrWhiteSpace(mesaj) ? null : mesaj;
        _hata.Text = HataMetni ?? string.Empty;
        _hata.Visibility = HataMetni == null || SikisikHata ? Visibility.Collapsed : Visibility.Visible;
        // The tooltip is written only in compact mode; a tooltip set before compact mode was
        // turned off keeps the old text.
        if (SikisikHata)
            Girdi.ToolTip = HataMetni;
        Dogrulama.SetHatali(Girdi, HataMetni != null);
    }

    public void Odaklan()
    {
        Girdi.Focus();
        if (Girdi is TextBox metin)
            metin.SelectAll();
    }

    /// <summary>
    /// Değer değişince varsa hatayı temizler ve Degisti olayını tetikler.
    /// </summary>
    protected void DegistiBildir()
    {
        // Any edit clears a shown error before listeners run, so a validator in Degisti can set a
        // new one.
        if (HataMetni != null)
            HataGoster(null);
        Degisti?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Etiketi yazar; alan zorunluysa tema renginden gelen kalın bir yıldız ekler.
    /// </summary>
    private void EtiketiYaz()
    {
        _etiket.Inlines.Clear();
        if (string.IsNullOrWhiteSpace(_etiketMetni))
        {
            _etiket.Visibility = Visibility.Collapsed;
            return;
        }
        _etiket.Inlines.Add(new Run(_etiketMetni));
        if (_zorunlu)
        {
            var yildiz = new Run(" *") { FontWeight = FontWeights.Bold };
            // A resource reference keeps the star following theme changes of DangerBrush.
            yildiz.SetResourceReference(TextElement.ForegroundProperty, "DangerBrush");
            _etiket.Inlines.Add(yildiz);
        }
        _etiket.Visibility = Visibility.Visible;
    }
}
