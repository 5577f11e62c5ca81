/*
 * Lets a form edit file attachments and suggestion-backed text. DosyaAlani holds three pieces of
 * state: the stored path, a newly picked path and a removal flag. It packs them into a DosyaDegeri
 * whenever its value is read. The file dialog and the Kaldır button change that state, redraw the
 * label through Yaz and raise DegistiBildir. OneriliMetinAlani wraps an editable combo box whose
 * typed or chosen text becomes its trimmed value.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ALMERO.Veri;

namespace ALMERO.Arayuz;

/// <summary>Bir yüklenecek dosyanın (yeni seçim / silme / dokunulmadı) üç durumu. Secilen varsa yeni dosya,
/// Kaldir ise silme, ikisi de değilse mevcut yol olduğu gibi kalır.</summary>
public sealed record DosyaDegeri(string? Mevcut, string? Secilen, bool Kaldir)
{
    /// <summary>
    /// Empty means no file will remain: with Kaldir set only a fresh selection counts, so ("a.pdf",
    /// null, true) is empty while ("a.pdf", null, false) is not.
    /// </summary>
    public bool Bos => Kaldir ? Secilen == null : Mevcut == null && Secilen == null;
}

/// <summary>Resim ya da herhangi bir dosya seçen (ve yeni seçilmemişse zaten bağlı olanı gösteren) alan.
/// Değeri <see cref="DosyaDegeri"/>.</summary>
public class DosyaAlani : GirdiAlani
{
    private readonly Button _sec, _kaldir;
    private string? _mevcut, _secilen;
    private bool _kaldirildi;
    private readonly TextBlock _ad = new() { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };

    public DosyaAlani(bool resim)
    {
        Resim = resim;
        _sec = Ui.Buton(resim ? "Resim seç…" : "Dosya seç…", "ikincil", resim ? "resim" : "ek", Sec);
        // Removing also drops any pending pick, so the packed value becomes (Mevcut, null, true)
        // with the stored path left untouched.
        _kaldir = Ui.Buton("Kaldır", "hayalet", "kapat", delegate
        {
            _secilen = null;
            _kaldirildi = true;
            Yaz();
            DegistiBildir();
        });
        _sec.Margin = new Thickness(0, 0, 8, 0);
        var kutu = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition(),
            },
        };
        kutu.Children.Add(_sec);
        Grid.SetColumn(_kaldir, 1);
        kutu.Children.Add(_kaldir);
        _ad.Margin = new Thickness(10, 0, 0, 0);
        _ad.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        Grid.SetColumn(_ad, 2);
        kutu.Children.Add(_ad);
        GirdiAyarla(_sec, kutu);
        Yaz();
    }

    public bool Resim { get; }

    /// <summary>İzinli uzantılar (noktasız). Boşsa varsayılan belge süzgeci kullanılır.</summary>
    public IReadOnlyList<string>? Uzantilar { get; set; }

    /// <summary>Kayıtlı yol yerine gösterilecek adı üreten işlev.</summary>
    public Func<string, string>? AdCozucu { get; set; }

    private void Sec()
    {
        var uzantilar = Uzantilar;
        // Image mode ignores Uzantilar; otherwise extensions ["pdf", "docx"] give the filter
        // İzinli dosyalar|*.pdf;*.docx|Tüm dosyalar|*.*.
        var filtre = Resim
            ? "Resimler|*.jpg;*.jpeg;*.png;*.gif;*.webp"
            : uzantilar is { Count: > 0 }
                ? $"İzinli dosyalar|{string.Join(";", uzantilar.Select(x => "*." + x))}|Tüm dosyalar|*.*"
                : "Belgeler|*.pdf;*.jpg;*.jpeg;*.png;*.gif;*.webp;*.doc;*.docx;*.xls;*.xlsx;*.csv;*.txt;*.odt;*.ods;*.zip;*.xml;*.udf|Tüm dosyalar|*.*";
        // A cancelled dialog returns without touching state or notifying.
        if (Ileti.DosyaSec(filtre) is not { } yol) return;
        _secilen = yol;
        _kaldirildi = false;
        Yaz();
        DegistiBildir();
    }

    private void Yaz()
    {
        // Label priority: a pending pick wins, then removal or no stored path shows Dosya yok, and
        // only then is the stored path turned into a display name, through AdCozucu when it is
        // set.
        _ad.Text = _secilen != null
            ? "Yeni: " + Path.GetFileName(_secilen)
            : _kaldirildi || _mevcut == null ? "Dosya yok" : (AdCozucu?.Invoke(_mevcut) ?? Alan.DosyaAdi(_mevcut));
        // The button shows whenever something can be removed: a pending pick, or a stored path not
        // already removed.
        _kaldir.Visibility = _secilen != null || (!_kaldirildi && _mevcut != null) ? Visibility.Visible : Visibility.Collapsed;
    }

    public override object? DegerNesnesi
    {
        get => new DosyaDegeri(_mevcut, _secilen, _kaldirildi);
        set
        {
            // Any non-DosyaDegeri value is treated as a stored path, so a plain string such as
            // "ekler/a.pdf" becomes Mevcut with no pick, while text that converts to empty maps to
            // null.
            _mevcut = value is DosyaDegeri d ? d.Mevcut : value == null ? null : Cevir.MetinVeyaNull(value) is { Length: > 0 } m ? m : null;
            _secilen = (value as DosyaDegeri)?.Secilen;
            // A DosyaDegeri keeps its removal request; any other value is an unremoved file.
            _kaldirildi = (value as DosyaDegeri)?.Kaldir ?? false;
            // The setter redraws but does not call DegistiBildir, so loading a value reports no
            // change.
            Yaz();
        }
    }

    public override bool SaltOkunur { get => !_sec.IsEnabled; set { _sec.IsEnabled = !value; _kaldir.IsEnabled = !value; } }
}

/// <summary>Önerili metin alanı; kullanıcı bir öneri seçebilir veya serbest metin yazabilir.</summary>
public class OneriliMetinAlani : GirdiAlani
{
    public ComboBox Kutu { get; }

    public OneriliMetinAlani(IEnumerable<string> oneriler)
    {
        Kutu = new ComboBox { IsEditable = true, IsTextSearchEnabled = true, StaysOpenOnEdit = true };
        Kutu.ItemsSource = oneriler.ToList();
        // TextChanged comes from the combo box's inner editor, so it is attached as a routed
        // handler to catch typing; SelectionChanged covers picks from the list.
        Kutu.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(delegate { DegistiBildir(); }));
        Kutu.SelectionChanged += delegate { DegistiBildir(); };
        GirdiAyarla(Kutu);
    }

    public override object? DegerNesnesi
    {
        get => string.IsNullOrWhiteSpace(Kutu.Text) ? null : Kutu.Text.Trim();
        set => Kutu.Text = value == null ? string.Empty : Cevir.Metin(value);
    }
    public override bool SaltOkunur { get => !Kutu.IsEnabled; set => Kutu.IsEnabled = !value; }
}
