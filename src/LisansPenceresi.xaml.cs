/*
 * Licence screen: it shows the machine code, accepts a key and summarises the current state. The
 * constructor fills the fixed content and calls Yenile. Yenile rebuilds the heading, text, button
 * captions and badge colours from the service's Durum, and callers can run it again after the
 * licence changes. Etkinlestir_Click treats a null result from the service as success and closes
 * with true. Devam_Click closes with true, except in blocking mode, where the result is whether
 * the licence is currently usable. The backup button appears only when a backup callback was given
 * and the state is neither trial nor licensed.
 */
using System.Windows;
using System.Windows.Controls;

namespace ALMERO.Arayuz;

/// <summary>Lisans ekranı: bilgisayar kodu, anahtar girişi, durum özeti.</summary>
public partial class LisansPenceresi : AppPencere
{
    private readonly ILisansHizmeti _lisans;
    private readonly Action? _yedekAl;
    /// <summary>
    /// When true, the Continue button reports KullanilabilirMi as the dialog result instead of
    /// always true.
    /// </summary>
    private readonly bool _engelleyici;

    public LisansPenceresi(ILisansHizmeti lisans, MarkaBilgisi? marka = null, bool engelleyici = false, Action? yedekAl = null)
    {
        _lisans = lisans;
        _yedekAl = yedekAl;
        _engelleyici = engelleyici;

        var m = marka ?? MarkaBilgisi.Etkin;
        InitializeComponent();

        Title = $"{m.Ad} — Lisans";
        MarkaAlani.Marka = m;
        KodText.Text = lisans.BilgisayarKodu;
        YerTutucu.SetMetin(AnahtarKutusu, lisans.AnahtarOrnegi);

        var destek = m.DestekSatiri;
        // DestekSatiri is null when neither a support phone nor an email is set, and the support
        // text is then left untouched.
        if (destek is not null)
        {
            DestekText.Text = $"Lisans ve destek: {destek}";
            DestekText.Visibility = Visibility.Visible;
        }

        Yenile();
    }

    /// <summary>Dış katman lisansı değiştirdiyse (ör. yeni anahtar) ekranı yenileyin.</summary>
    public void Yenile()
    {
        var d = _lisans.Durum;

        DurumText.Text = d.Ozet;
        // These defaults are reset on every call, so a refresh after a state change does not keep
        // an old caption or a visible backup button.
        DevamDugmesi.Content = "Denemeye devam et";
        YedekDugmesi.Visibility = Visibility.Collapsed;

        string rozetRengi;
        switch (d.Tur)
        {
            case LisansDurumTuru.Deneme:
                rozetRengi = "sari";
                BaslikText.Text = "Programı etkinleştirin";
                // A missing day count is shown as 0.
                BilgiText.Text = $"Deneme sürümünü kullanıyorsunuz. Tüm özellikler {d.KalanGun ?? 0} gün daha açık. " +
                                 "Lisans almak için bilgisayar kodunu programı aldığınız firmaya iletin; size bir lisans anahtarı gönderilir.";
                break;

            case LisansDurumTuru.Lisansli:
                rozetRengi = "yesil";
                BaslikText.Text = "Programınız lisanslı";
                // No end date is shown as an unlimited licence.
                BilgiText.Text = $"Lisans sahibi: {d.Sahip ?? "—"}\nLisans no: {d.LisansNo ?? "—"}" +
                                 (d.BitisTarihi is { } bitis
                                     ? $"\nGeçerlilik: {Bicim.Tarih(bitis)} tarihine kadar"
                                     : "\nGeçerlilik: süresiz") +
                                 "\nBilgisayar değiştirdiğinizde yeni anahtar için bizimle iletişime geçin.";
                DevamDugmesi.Content = "Kapat";
                break;

            // Covers DenemeBitti and every other state. The heading only tells an expired trial
            // apart from the rest, and the backup offer depends only on whether a callback exists.
            default:
                rozetRengi = "kirmizi";
                BaslikText.Text = d.Tur == LisansDurumTuru.DenemeBitti ? "Deneme süreniz doldu" : "Lisans anahtarı gerekli";
                BilgiText.Text = "Programı kullanmaya devam etmek için lisans anahtarı girin. Verileriniz silinmez" +
                                 (_yedekAl is null ? "." : "; dilerseniz aşağıdan hemen yedeğini alabilirsiniz.");
                DevamDugmesi.Content = "Kapat";
                if (_yedekAl is not null)
                {
                    YedekDugmesi.Visibility = Visibility.Visible;
                }
                break;
        }

        // Resource references rather than fixed brushes, keyed by the colour name plus an optional
        // suffix, so the badge follows later changes to those resources.
        DurumRozeti.SetResourceReference(Border.BackgroundProperty, RenkPaleti.Anahtar(rozetRengi, "Zemin"));
        DurumText.SetResourceReference(TextBlock.ForegroundProperty, RenkPaleti.Anahtar(rozetRengi, "Metin"));
        DurumNoktasi.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, RenkPaleti.Anahtar(rozetRengi));
    }

    public void HataGoster(string? mesaj)
    {
        HataText.Text = mesaj ?? string.Empty;
        HataKutusu.Visibility = string.IsNullOrWhiteSpace(mesaj) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Kopyala_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(KodText.Text);
            Bildirim.Basari("Bilgisayar kodu kopyalandı", "WhatsApp veya e-posta ile gönderebilirsiniz.", this);
        }
        catch (Exception)
        {
            // Pano başka bir işlem tarafından kullanılıyorsa sessizce geç.
        }
    }

    private void Etkinlestir_Click(object sender, RoutedEventArgs e)
    {
        var anahtar = AnahtarKutusu.Text.Trim();
        // A key made only of spaces counts as empty after trimming.
        if (anahtar.Length == 0)
        {
            HataGoster("Lisans anahtarını yapıştırın.");
            AnahtarKutusu.Focus();
            return;
        }

        string? hata;
        try
        {
            // An exception is turned into a message and shown the same way as a rejected key.
            hata = _lisans.Etkinlestir(anahtar);
        }
        catch (Exception ex)
        {
            hata = $"Anahtar doğrulanamadı: {ex.Message}";
        }

        if (hata is not null)
        {
            HataGoster(hata);
            return;
        }

        // Clears any earlier error before the success message and closing.
        HataGoster(null);
        Ileti.Basari("Lisans etkinleştirildi. Teşekkür ederiz!", "Lisans");
        Kapat(true);
    }

    private void Devam_Click(object sender, RoutedEventArgs e)
    {
        var kullanilabilir = _lisans.Durum.KullanilabilirMi;
        // Reads Durum again at click time. For example, in blocking mode with an expired trial
        // whose KullanilabilirMi is false, this calls Kapat(false).
        Kapat(_engelleyici ? kullanilabilir : true);
    }

    private void Yedek_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _yedekAl?.Invoke();
        }
        catch (Exception ex)
        {
            Ileti.Hata($"Yedek alınamadı: {ex.Message}", "Hata");
        }
    }
}
