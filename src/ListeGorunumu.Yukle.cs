namespace ALMERO.Arayuz;

using System.Windows;
using ALMERO.Veri;

public sealed partial class ListeGorunumu
{
    /// <summary>Geçerli süzgeç, sıralama ve sayfayla listeyi motordan yeniden okur; seçili kayıt
    /// yeni sayfada da varsa seçili kalır.</summary>
    private void Yukle()
    {
        _yukleniyor = true;
        long? secili = SeciliId;
        try
        {
            _sonuc = _app.Listele(_t.Anahtar, Istek());
            // The engine clamps the page into range, so the pager follows what was really shown.
            _sayfa = _sonuc.Sayfa;
            var satirlar = _sonuc.Satirlar.Select(Satir).ToList();
            _tablo.ItemsSource = satirlar;
            if (secili is { } id && satirlar.FirstOrDefault(s => s.Id == id) is { } eski) _tablo.SelectedItem = eski;
            ToplamlariYaz(_sonuc, satirlar.Count);
            SayfalamayiYaz(_sonuc);
            _filtre.Sayac(satirlar.Count, _sonuc.Toplam);
            BilgiCubugunuYaz();
        }
        catch (Hata ex)
        {
            _tablo.ItemsSource = null;
            _sayfalama.Visibility = Visibility.Collapsed;
            _bilgiCubugu.Child = Ui.Uyari("Liste okunamadı: " + ex.Message, "hata");
            _bilgiCubugu.Visibility = Visibility.Visible;
        }
        finally { _yukleniyor = false; }
        _arac.SecimVar(_tablo.SelectedItem != null);
        if (_tablo.SelectedItem is null) _detay.BosGoster("Ayrıntıları görmek için listeden bir kayıt seçin.", "gelen");
    }
}
