using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ALMERO.Arayuz;

/// <summary>Düzenleme pencerelerinin temeli: simgeli başlık, 12 sütunlu alan ızgarası, hata şeridi,
/// Kaydet / Kaydet ve yeni / Sıfırla / Vazgeç düğmeleri ve kaydedilmemiş değişiklik sorusu.</summary>
public class DuzenlePenceresi : AppPencere
{
    private readonly FormIzgarasi _izgara = new();
    private readonly ScrollViewer _kaydirici;
    private readonly ContentControl _hataKabi = new() { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 12) };
    private readonly List<GirdiAlani> _alanlar = [];
    private readonly Button _kaydetYeni, _sifirla;
    private bool _degisti;

    protected DuzenlePenceresi(string baslik, string? altBaslik, string? simge, double genislik)
    {
        Title = baslik;
        Width = genislik;
        SizeToContent = SizeToContent.Height;
        MaxHeight = SystemParameters.WorkArea.Height * 0.94;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        EscIleKapat = true;

        var ust = new DockPanel { Margin = new Thickness(24, 20, 24, 14) };
        var karo = Ui.SimgeKarosu(simge ?? "belge", "ana", 40);
        karo.Margin = new Thickness(0, 0, 14, 0);
        DockPanel.SetDock(karo, Dock.Left);
        ust.Children.Add(karo);
        var basliklar = Ui.Dikey(2, Ui.Baslik(baslik, 2), string.IsNullOrWhiteSpace(altBaslik) ? null : Ui.Ipucu(altBaslik));
        basliklar.VerticalAlignment = VerticalAlignment.Center;
        ust.Children.Add(basliklar);

        var govde = new StackPanel { Margin = new Thickness(24, 4, 24, 16) };
        govde.Children.Add(_hataKabi);
        govde.Children.Add(_izgara);
        _kaydirici = new ScrollViewer { Content = govde, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };

        var kaydet = Ui.Buton("Kaydet", "ana", "kaydet", () => Kaydet(false));
        kaydet.IsDefault = true;
        _kaydetYeni = Ui.Buton("Kaydet ve yeni", "ikincil", "ekle", () => Kaydet(true));
        _sifirla = Ui.Buton("Sıfırla", "hayalet", "yenile", () => FormuSifirla?.Invoke());
        var vazgec = Ui.Buton("Vazgeç", "ikincil", null, () => Kapat(false));
        vazgec.IsCancel = false;
        var alt = new DockPanel { Margin = new Thickness(24, 12, 24, 18), LastChildFill = false };
        DockPanel.SetDock(_sifirla, Dock.Left);
        alt.Children.Add(_sifirla);
        foreach (var d in new[] { kaydet, _kaydetYeni, vazgec })
        {
            DockPanel.SetDock(d, Dock.Right);
            d.Margin = new Thickness(8, 0, 0, 0);
        }
        // Docked right in reverse: the last one added sits furthest left.
        alt.Children.Add(kaydet);
        alt.Children.Add(_kaydetYeni);
        alt.Children.Add(vazgec);

        var kok = new DockPanel();
        DockPanel.SetDock(ust, Dock.Top);
        DockPanel.SetDock(alt, Dock.Bottom);
        kok.Children.Add(ust);
        kok.Children.Add(alt);
        kok.Children.Add(_kaydirici);
        Content = kok;

        // "Kaydet ve yeni" and "Sıfırla" exist only where the form can start over (new records).
        Loaded += (_, _) =>
        {
            var yeni = FormuSifirla is not null ? Visibility.Visible : Visibility.Collapsed;
            _kaydetYeni.Visibility = yeni;
            _sifirla.Visibility = yeni;
        };
        CommandBindings.Add(new CommandBinding(Komutlar.Kaydet, (_, _) => Kaydet(false)));
        InputBindings.Add(new KeyBinding(Komutlar.Kaydet, Key.S, ModifierKeys.Control));
    }

    /// <summary>Kaydetme işlemi; true dönerse kayıt tamamdır.</summary>
    protected Func<bool>? KaydetIslemi { get; set; }

    /// <summary>Formu baştan doldurur; yalnız yeni kayıtta atanır ve "Kaydet ve yeni"yi açar.</summary>
    protected Action? FormuSifirla { get; set; }

    /// <summary>Bu pencerede başarıyla yapılan kayıt sayısı.</summary>
    public int KaydedilenSayisi { get; private set; }

    /// <summary>Alanı ızgaraya ekler; alandaki değişiklikler pencereyi "değişti" sayar.</summary>
    protected void Alan(GirdiAlani girdi, AlanGenisligi g)
    {
        FormIzgarasi.SetGenislik(girdi, g);
        _izgara.Children.Add(girdi);
        _alanlar.Add(girdi);
        girdi.Degisti += (_, _) => DegisiklikIsaretle();
    }

    /// <summary>Tam genişlikte, yeni satırdan başlayan grup başlığı.</summary>
    protected void GrupBasligi(string baslik, string? aciklama = null)
    {
        var blok = Ui.Dikey(2, Ui.UstBaslik(baslik), aciklama is null ? null : Ui.Ipucu(aciklama));
        blok.Margin = new Thickness(0, _izgara.Children.Count > 0 ? 10 : 0, 0, 0);
        TamGenislik(blok);
    }

    /// <summary>Öğeyi yeni satırda tam genişlikte ekler.</summary>
    protected void TamGenislik(FrameworkElement oge)
    {
        FormIzgarasi.SetGenislik(oge, AlanGenisligi.Tam);
        FormIzgarasi.SetYeniSatir(oge, true);
        _izgara.Children.Add(oge);
    }

    protected void DegisiklikIsaretle() => _degisti = true;

    /// <summary>Alan hatalarını ve hata şeridini temizler.</summary>
    protected void HatalariTemizle()
    {
        foreach (var a in _alanlar) a.HataGoster(null);
        HataGoster(null);
    }

    /// <summary>Hataları alan anahtarına göre alanlara dağıtır; karşılığı olmayanlar ve
    /// <paramref name="genel"/> şeritte gösterilir. İlk hataya kaydırılır.</summary>
    protected void HatalariGoster(IReadOnlyDictionary<string, string> alanHatalari, string? genel)
    {
        var serit = new List<string>();
        if (!string.IsNullOrWhiteSpace(genel)) serit.Add(genel);
        FrameworkElement? ilk = null;
        foreach (var (anahtar, mesaj) in alanHatalari)
        {
            if (anahtar == "_genel") continue;
            var alan = _alanlar.FirstOrDefault(a => a.Anahtar == anahtar && a.IsVisible);
            if (alan is null) { if (!anahtar.StartsWith("kalem.", StringComparison.Ordinal)) serit.Add(mesaj); continue; }
            alan.HataGoster(mesaj);
            ilk ??= alan;
        }
        // Line-item errors are shown on their grid rows; the banner only says that there are some.
        if (alanHatalari.Keys.Any(k => k.StartsWith("kalem.", StringComparison.Ordinal)))
            serit.Add("Kalem satırlarında düzeltilmesi gereken değerler var.");
        HataGoster(serit.Count > 0 ? string.Join("\n", serit.Distinct()) : null);
        if (serit.Count > 0) _kaydirici.ScrollToTop();
        else Kaydir(ilk);
    }

    /// <summary>Formun üstündeki hata şeridi; null şeridi gizler.</summary>
    protected void HataGoster(string? mesaj)
    {
        _hataKabi.Content = string.IsNullOrWhiteSpace(mesaj) ? null : Ui.Uyari(mesaj, "hata");
        _hataKabi.Visibility = _hataKabi.Content is null ? Visibility.Collapsed : Visibility.Visible;
        if (_hataKabi.Content is not null) _kaydirici.ScrollToTop();
    }

    /// <summary>Gövdeyi <paramref name="hedef"/> görünecek biçimde kaydırır.</summary>
    public void Kaydir(FrameworkElement? hedef)
    {
        if (hedef is null) return;
        UpdateLayout();
        hedef.BringIntoView();
    }

    private void Kaydet(bool yeni)
    {
        if (KaydetIslemi is null || !KaydetIslemi()) return;
        KaydedilenSayisi++;
        _degisti = false;
        if (yeni && FormuSifirla is not null)
        {
            FormuSifirla();
            _degisti = false;
            Bildirim.Basari("Kaydedildi", "Yeni kayıt için form temizlendi.", this);
            _kaydirici.ScrollToTop();
            return;
        }
        Kapat(true);
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        // Unsaved changes are confirmed only on a window that the user can see.
        if (!e.Cancel && _degisti && IsVisible && Sonuc != true
            && !Ileti.Sor("Kaydedilmemiş değişiklikler var. Kaydetmeden kapatılsın mı?", "Değişiklikler", "Kapat", "Geri dön"))
            e.Cancel = true;
    }
}
