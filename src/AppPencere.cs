using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;

namespace ALMERO.Arayuz;

/// <summary>
/// Uygulamadaki pencerelerin ortak temeli: tema stili, Türkçe dil ve başlık çubuğunun temaya uyması.
/// </summary>
public class AppPencere : Window
{
    /// <summary>
    /// Tema kurulur, pencere stili kaynağa bağlanır ve dil tr-TR olarak ayarlanır. Tema değişiminde
    /// başlık çubuğu güncellenir; abonelik pencere kapanınca bırakılır.
    /// </summary>
    public AppPencere()
    {
        // Theme setup runs before the style lookup so that the "AppWindowStyle" resource can
        // resolve; SetResourceReference keeps the binding live, so a later theme swap restyles the
        // window.
        TemaYoneticisi.GerekirseKur();
        SetResourceReference(FrameworkElement.StyleProperty, "AppWindowStyle");
        Language = XmlLanguage.GetLanguage("tr-TR");
        TemaYoneticisi.TemaDegisti += TemaDegisti;
        // The static event would otherwise keep every closed window reachable and keep calling the
        // title-bar update on it.
        Closed += (_, _) => TemaYoneticisi.TemaDegisti -= TemaDegisti;
    }

    /// <summary>
    /// true ise Escape tuşu pencereyi sonuç false olarak kapatır. Varsayılan kapalıdır.
    /// </summary>
    public bool EscIleKapat { get; set; }

    private void TemaDegisti(object? sender, EventArgs e) => TemaYoneticisi.BaslikCubugunuAyarla(this);

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The title bar can only be adjusted once a native window handle exists, which is first
        // true here.
        TemaYoneticisi.BaslikCubugunuAyarla(this);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // The bubbling event reaches the window after the controls inside it, so a grid cell edit
        // or an open drop-down that consumed Escape wins; the window closes only when no one else
        // handled the key.
        if (!e.Handled && EscIleKapat && e.Key == Key.Escape)
        {
            e.Handled = true;
            Kapat(false);
        }
    }

    /// <summary>
    /// Pencerenin ShowDialog ile açılıp açılmadığı. <see cref="Window.DialogResult"/> yalnızca bu
    /// durumda atanabilir.
    /// </summary>
    public bool ModalMi =>
        ModalAlani?.GetValue(this) is bool ac && ac;

    /// <summary>
    /// Pencereyi sonuçla birlikte kapatır. Modal pencerede sonuç <c>DialogResult</c>'a atanır; bu
    /// mümkün değilse ya da pencere modal değilse pencere doğrudan kapatılır.
    /// </summary>
    public void Kapat(bool? sonuc)
    {
        // Sonuc is recorded before any close attempt, so it is readable even when the DialogResult
        // assignment throws.
        Sonuc = sonuc;
        if (ModalMi)
        {
            try
            {
                // Assigning DialogResult on a modal window closes it by itself, but only when the
                // value changes; an unchanged value (null on a fresh window) falls through to Close.
                if (DialogResult != sonuc)
                {
                    DialogResult = sonuc;
                    return;
                }
            }
            catch (InvalidOperationException)
            {
            }
        }
        // Reached for modeless windows, for modal ones whose DialogResult already holds the value,
        // and for modal ones when the DialogResult assignment throws InvalidOperationException.
        Close();
    }

    /// <summary>
    /// Kapatılan pencerenin sonucu (bkz. <see cref="Kapat"/>); modal olmayan pencerelerde de okunabilir.
    /// </summary>
    public bool? Sonuc { get; private set; }

    /// <summary>
    /// A private WPF field is read through reflection; if it is not found, the field is null and
    /// ModalMi is always false.
    /// </summary>
    private static readonly FieldInfo? ModalAlani =
        typeof(Window).GetField("_showingAsDialog", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Etkin ve görünür pencere; yoksa görünür ana pencere, o da yoksa görünür son pencere.
    /// </summary>
    public static Window? EtkinPencere() =>
        Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsVisible)
        ?? (Application.Current?.MainWindow is { IsVisible: true } ana ? ana : null)
        ?? Application.Current?.Windows.OfType<Window>().LastOrDefault(w => w.IsVisible);
}
