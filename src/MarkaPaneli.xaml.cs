/*
 * Shows the brand's symbol, name, sector, heading, feature items and version. Uygula copies these
 * values into the child controls on construction and on every Marka assignment, and assigning null
 * falls back to the shared Etkin brand. Clicking the signature passes DestekAdresi to
 * Ileti.Baglanti.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ALMERO.Arayuz;

public partial class MarkaPaneli : UserControl
{
    private MarkaBilgisi _marka = MarkaBilgisi.Etkin;

    public MarkaPaneli()
    {
        InitializeComponent();
        Uygula();
    }

    public MarkaBilgisi Marka
    {
        get => _marka;
        set
        {
            _marka = value ?? MarkaBilgisi.Etkin;
            Uygula();
        }
    }

    private void Uygula()
    {
        MarkaSimgesi.Ad = _marka.Simge;
        AdText.Text = _marka.Ad;
        SektorText.Text = _marka.Sektor;
        BaslikText.Text = _marka.Baslik;
        MaddeListesi.ItemsSource = _marka.GosterilecekMaddeler;
        SurumText.Text = "Sürüm " + _marka.Surum;
    }

    private void Imza_Click(object sender, MouseButtonEventArgs e) => Ileti.Baglanti(_marka.DestekAdresi);
}

public sealed record MarkaMaddesi(string Simge, string Metin);
