/*
 * A new-version notice that shows the current and new version, the download size and the release
 * notes, and can install the update through the update service. While an install is running, both
 * buttons and Esc are disabled, and the _calisiyor flag makes the Closing handler cancel any
 * close. On success the flag is cleared before Kapat(true). On failure the window restores its
 * controls and shows the error.
 */
using System.Windows;

namespace ALMERO.Arayuz;

/// <summary>
/// Yeni sürüm bildirimi: sürüm/değişiklikler + indir ve kur.
/// </summary>
public partial class GuncellemePenceresi : AppPencere
{
    private readonly GuncellemeBilgisi _bilgi;
    private readonly IGuncellemeHizmeti _hizmet;
    private bool _calisiyor;

    public GuncellemePenceresi(GuncellemeBilgisi bilgi, IGuncellemeHizmeti hizmet, MarkaBilgisi? marka = null)
    {
        _bilgi = bilgi;
        _hizmet = hizmet;
        MarkaBilgisi m = marka ?? MarkaBilgisi.Etkin;
        InitializeComponent();
        EscIleKapat = true;
        Title = m.Ad + " — Yeni Sürüm";

        BaslikText.Text = m.Ad + " " + bilgi.YeniSurum + " yayınlandı";
        SurumText.Text = "Kullandığınız sürüm: " + bilgi.MevcutSurum
            + (bilgi.Boyut > 0 ? "  •  İndirme boyutu: " + Bicim.DosyaBoyutu(bilgi.Boyut) : string.Empty);
        NotlarText.Text = string.IsNullOrWhiteSpace(bilgi.Notlar)
            ? "Hata düzeltmeleri ve iyileştirmeler."
            : bilgi.Notlar.Trim();

        // İndirme sırasında kapatılarak akış bölünmesin.
        Closing += (_, e) => e.Cancel = _calisiyor;
    }

    private void Sonra_Click(object sender, RoutedEventArgs e) => Kapat(false);

    private async void Guncelle_Click(object sender, RoutedEventArgs e)
    {
        _calisiyor = true;
        GuncelleDugmesi.IsEnabled = false;
        SonraDugmesi.IsEnabled = false;
        EscIleKapat = false;
        Ilerleme.Visibility = Visibility.Visible;
        DurumSimgesi.Ad = "yenile";
        DurumSimgesi.SetResourceReference(Simge.RenkProperty, "AccentBrush");

        try
        {
            await _hizmet.Guncelle(
                _bilgi,
                new Progress<double>(p => Ilerleme.Value = Math.Clamp(p, 0, 1)),
                new Progress<string>(d => DurumText.Text = d));
            // The flag must be cleared before closing, or the Closing handler would cancel this
            // close.
            _calisiyor = false;
            Kapat(true);
        }
        catch (Exception ex)
        {
            _calisiyor = false;
            Ilerleme.Visibility = Visibility.Collapsed;
            DurumSimgesi.Ad = "uyari";
            DurumSimgesi.SetResourceReference(Simge.RenkProperty, "DangerBrush");
            DurumText.Text = "Güncelleme yapılamadı: " + ex.Message;
            // After a failure everything is re-enabled, so the user can retry or choose Later.
            GuncelleDugmesi.IsEnabled = true;
            SonraDugmesi.IsEnabled = true;
            EscIleKapat = true;
        }
    }
}
