/*
 * Shows administrators a filterable audit log, one page of up to 100 entries at a time, and shows
 * everyone else only a locked message. Any change in the filter bar resets the page to 1 and calls
 * Yenile, as do the page buttons after moving the page number. Yenile builds an
 * IslemGecmisiFiltresi from the filter choices and the current page and asks _app.IslemGecmisi for
 * that page. It turns each returned row into an IslemSatiri for the grid, then updates the
 * counters and the enabled state of both buttons.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ALMERO.Veri;

namespace ALMERO.Arayuz;

/// <summary>
/// İşlem geçmişi — tek izlenebilirlik ekranı: her şey, kim, ne zaman, neyi, nasıl değiştirdi.
/// </summary>
public sealed class IslemGecmisiGorunumu : UserControl, IYenilenebilir
{
    private readonly Uygulama _app;
    private readonly FiltreCubugu _filtre = new("Açıklama, kayıt adı, numara…");
    private readonly DataGrid _tablo = new();
    private readonly TextBlock _sayfaBilgi = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _onceki, _sonraki;
    /// <summary>
    /// Page numbers start at 1. After each load, both values are replaced by what the result
    /// reports, so the buttons follow the page that was actually returned.
    /// </summary>
    private int _sayfa = 1, _sayfaSayisi = 1;

    public IslemGecmisiGorunumu(Uygulama app)
    {
        _app = app;
        if (!app.Kimlik.Yonetici)
        {
            Content = Ui.Sayfa(Ui.Kart(Ui.Bos("İşlem geçmişini yalnız yönetici görebilir.", "kilit")));
            // Readonly fields must be assigned in the constructor. For non-admins, Yenile returns
            // at once, so these buttons are never shown or touched.
            _onceki = _sonraki = new Button();
            return;
        }
        _filtre.SecimEkle("donem", "Tüm zamanlar",
            new[] { new SecimOgesi("1", "Bugün"), new SecimOgesi("7", "Son 7 gün"), new SecimOgesi("30", "Son 30 gün"),
            new SecimOgesi("90", "Son 90 gün"), new SecimOgesi("365", "Son 1 yıl") }, 150);
        _filtre.SecimEkle("islem", "Tüm işlemler",
            new[] { "ekle", "guncelle", "sil", "giris", "cikis", "ayar", "ice", "disa", "yedek", "geri_yukle", "ek", "not" }
                .Select(i => new SecimOgesi(i, _app.IslemAdi(i))));
        _filtre.SecimEkle("kullanici", "Tüm kullanıcılar",
            app.Kullanicilar(true).Select(kv => new SecimOgesi(kv.Key.ToString(System.Globalization.CultureInfo.InvariantCulture), kv.Value)));
        _filtre.SecimEkle("varlik", "Tüm kayıt türleri",
            app.Tanim.Varliklar.Values.Where(v => v.KalemUst is null).Select(v => new SecimOgesi(v.Anahtar, v.Baslik)));
        // The 30-day default is set before the Degisti handler is attached, so it does not start a
        // load of its own.
        _filtre.SecimAyarla("donem", "30");
        // The old page number may be past the end of the new result set, so every filter change
        // goes back to page 1.
        _filtre.Degisti += (_, _) => { _sayfa = 1; Yenile(); };

        _tablo.Columns.Add(Sutun.Metin("Zaman", "Zaman", "135", 130));
        _tablo.Columns.Add(Sutun.Metin("Kullanıcı", "Kullanici", "1*", 110));
        _tablo.Columns.Add(Sutun.Rozet("İşlem", "Islem", "IslemRengi", "Auto", 120));
        _tablo.Columns.Add(Sutun.Metin("Kayıt türü", "KayitTuru", "1*", 110));
        _tablo.Columns.Add(Sutun.Metin("Açıklama", "Aciklama", "3.4*", 200));
        // The grid holds only the current page, so sorting a column would reorder just those rows
        // and not the whole log.
        foreach (var c in _tablo.Columns) c.CanUserSort = false;
        VeriTablosu.SetBosMesaj(_tablo, "Seçilen süzgeçlere uyan işlem yok.");
        VeriTablosu.CiftTiklama(_tablo, o =>
        {
            if (o is not IslemSatiri s) return;
            var varlik = s.Kayit.MetinVeyaNull("varlik");
            // A record opens only when the entry names a known record type and a positive id and
            // is not a delete. Deleted records have nothing left to open.
            if (varlik != null && s.Kayit.TamVeyaNull("kayit_id") is > 0
                && s.Kayit.Metin("islem") != "sil" && _app.VarlikVar(varlik))
                Gezgin.Ac(varlik, s.Kayit.Tam("kayit_id"));
        });

        // No bounds check happens here. The IsEnabled values set at the end of Yenile keep the
        // page inside 1 to _sayfaSayisi.
        _onceki = Ui.Buton("Önceki", "hayalet", "geri", () => { _sayfa--; Yenile(); });
        _sonraki = Ui.Buton("Sonraki", "hayalet", "ileri", () => { _sayfa++; Yenile(); });
        _sayfaBilgi.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        var alt = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        alt.ColumnDefinitions.Add(new ColumnDefinition()); alt.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        alt.Children.Add(_sayfaBilgi);
        var butonlar = Ui.Yatay(_onceki, _sonraki);
        Grid.SetColumn(butonlar, 1);
        alt.Children.Add(butonlar);

        var sayfa = new Grid { Margin = new Thickness(26, 20, 26, 22) };
        sayfa.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        sayfa.RowDefinitions.Add(new RowDefinition());
        sayfa.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        sayfa.Children.Add(_filtre);
        Grid.SetRow(_tablo, 1); sayfa.Children.Add(_tablo);
        Grid.SetRow(alt, 2); sayfa.Children.Add(alt);
        Content = sayfa;
        // The first load happens here. The ilk flag skips the Loaded event that follows it, so
        // only later Loaded events (the control being shown again) reload.
        Yenile();
        bool ilk = true;
        Loaded += (_, _) => { if (!ilk) Yenile(); ilk = false; };
    }

    public void Yenile()
    {
        if (!_app.Kimlik.Yonetici) return;
        var f = new IslemGecmisiFiltresi
        {
            Arama = _filtre.AramaMetni,
            Islem = _filtre.Secim("islem"),
            Varlik = _filtre.Secim("varlik"),
            KullaniciId = Cevir.TamVeyaNull(_filtre.Secim("kullanici")),
            Sayfa = _sayfa, Adet = 100
        };
        // "Tüm zamanlar" gives no number, so it sets no start date. For 7, if today is the 10th,
        // AddDays(-6) gives the 4th: seven days counting today. For 1, the start date is today.
        if (int.TryParse(_filtre.Secim("donem"), out var gun))
            f.Bas = DateTime.Today.AddDays(1 - gun).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var sonuc = _app.IslemGecmisi(f);
        _sayfa = sonuc.Sayfa; _sayfaSayisi = sonuc.SayfaSayisi;
        _tablo.ItemsSource = sonuc.Satirlar.Select(k =>
        {
            var islem = k.Metin("islem");
            var varlik = k.MetinVeyaNull("varlik");
            return new IslemSatiri
            {
                Kayit = k,
                Zaman = Tr.TarihSaatBicim(k["tarih"]),
                Kullanici = k.Metin("kullanici_ad"),
                Islem = _app.IslemAdi(islem),
                IslemRengi = islem switch { "ekle" => "yesil", "guncelle" => "mavi", "sil" => "kirmizi",
                    "giris" or "cikis" => "gri", "yedek" or "geri_yukle" => "mor", _ => "turkuaz" },
                KayitTuru = varlik is null || !_app.VarlikVar(varlik) ? varlik ?? "—" : _app.Varlik(varlik).Tekil,
                Aciklama = k.Metin("ozet")
            };
        }).ToList();
        _filtre.Sayac(sonuc.Satirlar.Count, sonuc.Toplam);
        _sayfaBilgi.Text = sonuc.Toplam.ToString("#,##0", Tr.Kultur) + " işlem  ·  sayfa " + sonuc.Sayfa + " / " + sonuc.SayfaSayisi
            + "  ·  ayrıntı için satıra çift tıklayın";
        _onceki.IsEnabled = _sayfa > 1;
        _sonraki.IsEnabled = _sayfa < _sayfaSayisi;
    }
}
