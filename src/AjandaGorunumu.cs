/*
 * Shows a month calendar that is rebuilt from scratch on every refresh. Yenile reads the month
 * from _app.Takvim and replaces Content with a header (month navigation, title, colour legend per
 * source), a 6×7 day grid, and a right column listing the selected day's records and the whole
 * month's records. The fields _ay and _secili drive every rebuild: each navigation or click
 * handler changes them and then calls Yenile. Clicking an event chip or list row opens that record
 * through Gezgin.Ac.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ALMERO.Veri;

namespace ALMERO.Arayuz;

/// <summary>Takvim: ayın gridi + seçili günün olayları ve o ayın tüm kayıtları.</summary>
public sealed class AjandaGorunumu : UserControl, IYenilenebilir
{
    private readonly Uygulama _app;
    /// <summary>
    /// Always the first day of the displayed month; the code compares only its Year and Month.
    /// </summary>
    private DateTime _ay = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    /// <summary>
    /// Yenile keeps this inside the month of _ay.
    /// </summary>
    private DateTime _secili = DateTime.Today;

    /// <summary>
    /// The view is built once right away, so the flag makes the first Loaded event do nothing;
    /// every later Loaded (such as after the control is re-attached) rebuilds it with fresh data.
    /// </summary>
    public AjandaGorunumu(Uygulama app) { _app = app; Yenile(); bool ilk = true; Loaded += (_, _) => { if (!ilk) Yenile(); ilk = false; }; }

    /// <summary>
    /// Holds the last month that was read successfully; a failed read leaves the earlier value in
    /// place.
    /// </summary>
    public TakvimAyi Veri { get; private set; } = default!;

    public void Yenile()
    {
        TakvimAyi ay;
        // Only Hata and SqliteException are turned into an on-page warning; any other exception
        // escapes. The early return skips the selection adjustment and the layout build.
        try { ay = _app.Takvim.Ay(_ay.Year, _ay.Month); }
        catch (Exception ex) when (ex is Hata or Microsoft.Data.Sqlite.SqliteException)
        { Content = Ui.Sayfa(Ui.Uyari("Takvim okunamadı: " + ex.Message)); return; }
        Veri = ay;
        // If the selected day is outside the displayed month, it snaps to day 1 of that month:
        // selecting the 15th and then moving _ay one month ahead leaves the 1st of the new month
        // selected.
        if (_secili.Year != _ay.Year || _secili.Month != _ay.Month) _secili = _ay;

        // başlık + kaynak renkleri
        var baslik = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        baslik.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        baslik.ColumnDefinitions.Add(new ColumnDefinition());
        var sol = new StackPanel { Orientation = Orientation.Horizontal };
        var onceki = Ui.SimgeButon("geri", "Önceki ay", () => AyDegistir(-1));
        var sonraki = Ui.SimgeButon("ileri", "Sonraki ay", () => AyDegistir(1));
        // Today resets both the displayed month and the selection, so the grid and the day card
        // jump together.
        var bugun = Ui.Buton("Bugün", "ikincil", "takvim", () => { _ay = new(DateTime.Today.Year, DateTime.Today.Month, 1); _secili = DateTime.Today; Yenile(); });
        bugun.Margin = new(8, 0, 8, 0);
        var baslikMetni = new TextBlock { Text = ay.Baslik, FontSize = 18, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new(10, 0, 0, 0) };
        baslikMetni.SetResourceReference(TextBlock.FontFamilyProperty, "DisplayFont");
        sol.Children.Add(onceki); sol.Children.Add(bugun); sol.Children.Add(sonraki); sol.Children.Add(baslikMetni);
        baslik.Children.Add(sol);
        var lejant = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        foreach (var k in ay.Kaynaklar)
        {
            var rozet = Ui.Rozet(k.Etiket, k.Renk);
            rozet.Margin = new(6, 2, 0, 2);
            lejant.Children.Add(rozet);
        }
        Grid.SetColumn(lejant, 1);
        baslik.Children.Add(lejant);

        // hafta gövdesi
        var grid = new Grid();
        for (int i = 0; i < 7; i++) grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The columns run Monday to Sunday, and the cell dates below must match this order.
        string[] gunAdlari = { "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi", "Pazar" };
        for (int i = 0; i < 7; i++)
        {
            var gun = new TextBlock { Text = gunAdlari[i], FontSize = 11.5, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 10, 0, 10) };
            gun.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            Grid.SetColumn(gun, i);
            grid.Children.Add(gun);
        }
        // The grid starts IlkGunBosluk days before the 1st. With IlkGunBosluk 3, the first cell is
        // three days before the 1st, and the 1st lands in column 3 under the Thursday header.
        var baslangic = new DateTime(ay.Yil, ay.Ay, 1).AddDays(-ay.IlkGunBosluk);
        // There are always 6 rows (42 cells), so days of the previous and next months fill the
        // edges. Cells go in row satir + 1 because row 0 holds the day names.
        for (int satir = 0; satir < 6; satir++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 92 });
            for (int sutun = 0; sutun < 7; sutun++)
            {
                var gun = baslangic.AddDays(satir * 7 + sutun);
                var hucre = GunHucresi(ay, gun);
                Grid.SetRow(hucre, satir + 1); Grid.SetColumn(hucre, sutun);
                grid.Children.Add(hucre);
            }
        }
        var takvimKart = Ui.Kart(grid, null, null, null, new Thickness(12, 4, 12, 12));

        // seçili gün + ay özeti
        var key = _secili.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // A day with no key gets an empty list, which shows the "no records" hint.
        var gunOlaylari = ay.Olaylar.TryGetValue(key, out var o) ? o : new List<TakvimOlayi>();
        var gunGovde = Ui.Dikey(0);
        if (gunOlaylari.Count == 0) gunGovde.Children.Add(Ui.Ipucu("Bu günde kayıt yok."));
        foreach (var g in gunOlaylari) gunGovde.Children.Add(OlaySatiri(g, false));
        var gunKart = Ui.Kart(gunGovde, Tr.TarihUzun(_secili), null, gunOlaylari.Count + " kayıt");

        var ayGovde = Ui.Dikey(0);
        // Flattens every day's list; the order follows the dictionary's enumeration.
        var ayOlaylari = ay.Olaylar.SelectMany(kv => kv.Value).ToList();
        // No sources means no date field is set up, which is a different message from an empty
        // month.
        if (ayOlaylari.Count == 0) ayGovde.Children.Add(Ui.Ipucu(ay.Kaynaklar.Count == 0 ? "Takvimde gösterilecek tarih alanı tanımlı değil." : "Bu ay kayıt yok."));
        // At most 40 rows are listed. With 55 records you get 40 rows plus a "+15 kayıt daha"
        // hint.
        foreach (var g in ayOlaylari.Take(40)) ayGovde.Children.Add(OlaySatiri(g, true));
        if (ayOlaylari.Count > 40) ayGovde.Children.Add(Ui.Ipucu($"+{ayOlaylari.Count - 40} kayıt daha"));
        var ayKart = Ui.Kart(ayGovde, "Bu ay", null, ayOlaylari.Count + " kayıt");

        var sag = Ui.Dikey(16, gunKart, ayKart);
        var icerik = Ui.Kolonlar(18, (takvimKart, 2.4), (sag, 1));
        Content = Ui.Sayfa(0, baslik, icerik);
    }

    /// <summary>
    /// AddMonths on day 1 always gives day 1, and the selection moves to that day.
    /// </summary>
    private void AyDegistir(int fark) { _ay = _ay.AddMonths(fark); _secili = _ay; Yenile(); }

    private UIElement GunHucresi(TakvimAyi ay, DateTime gun)
    {
        bool ayIci = gun.Month == ay.Ay && gun.Year == ay.Yil;
        var key = gun.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // Days outside the displayed month are never looked up, so their cells show no events.
        var olaylar = ayIci && ay.Olaylar.TryGetValue(key, out var l) ? l : new List<TakvimOlayi>();
        var secili = gun.Date == _secili.Date;
        var cerceve = new Border
        {
            Margin = new(3), CornerRadius = new(9), BorderThickness = new(1), Padding = new(7, 5, 7, 5),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        cerceve.SetResourceReference(Border.BorderBrushProperty, secili ? "AccentBrush" : "LineBrush");
        // The selected cell gets the accent colours; days outside the month get the alternate card
        // background.
        cerceve.SetResourceReference(Border.BackgroundProperty, secili ? "AccentLightBrush" : ayIci ? "CardBrush" : "CardAltBrush");
        if (secili) cerceve.BorderThickness = new(1.6);

        var panel = new StackPanel();
        var ustSatir = new Grid();
        var gunNo = new TextBlock { Text = gun.Day.ToString(System.Globalization.CultureInfo.InvariantCulture), FontSize = 12.5, FontWeight = gun.Date == DateTime.Today ? FontWeights.Bold : FontWeights.SemiBold };
        gunNo.SetResourceReference(TextBlock.ForegroundProperty, !ayIci ? "LineStrongBrush" : gun.Date == DateTime.Today ? "AccentBrush" : "TextBrush");
        ustSatir.Children.Add(gunNo);
        if (olaylar.Count > 0)
        {
            var adet = new TextBlock { Text = olaylar.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), FontSize = 11, HorizontalAlignment = HorizontalAlignment.Right };
            adet.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            ustSatir.Children.Add(adet);
        }
        panel.Children.Add(ustSatir);

        // Each cell shows at most 3 chips. With 5 events you get 3 chips plus "+2 daha".
        foreach (var o in olaylar.Take(3))
        {
            var parca = new Border { CornerRadius = new(4), Padding = new(5, 1, 5, 2), Margin = new(0, 3, 0, 0), ToolTip = o.Etiket + ": " + o.Ad };
            parca.SetResourceReference(Border.BackgroundProperty, RenkPaleti.Anahtar(o.Renk, "Zemin"));
            var metin = new TextBlock { Text = (o.Saat.Length > 0 ? o.Saat + " " : string.Empty) + o.Ad, FontSize = 10.5, TextTrimming = TextTrimming.CharacterEllipsis };
            metin.SetResourceReference(TextBlock.ForegroundProperty, RenkPaleti.Anahtar(o.Renk, "Metin"));
            parca.Child = metin;
            var hedef = o;
            // Marking the event handled stops it from bubbling up to the cell's click handler, so
            // opening a record does not also change the selection and rebuild the view.
            parca.MouseLeftButtonUp += (_, e) => { e.Handled = true; Gezgin.Ac(hedef.Varlik, hedef.Id); };
            panel.Children.Add(parca);
        }
        if (olaylar.Count > 3)
        {
            var daha = Ui.Ipucu($"+{olaylar.Count - 3} daha");
            daha.FontSize = 10.5; daha.Margin = new(2, 3, 0, 0);
            panel.Children.Add(daha);
        }
        cerceve.Child = panel;
        var g = gun;
        cerceve.MouseLeftButtonUp += (_, _) =>
        {
            if (g.Month != _ay.Month || g.Year != _ay.Year) _ay = new(g.Year, g.Month, 1);
            _secili = g; Yenile();
        };
        return cerceve;
    }

    private UIElement OlaySatiri(TakvimOlayi o, bool tarihli)
    {
        // The month list (tarihli true) puts the date and any time first; the day list shows only
        // the time. An event at "09:30" in the day list reads "09:30  ·  " followed by its label.
        var bicim = (tarihli ? Tr.TarihBicim(o.Gun) + (o.Saat.Length > 0 ? " " + o.Saat : string.Empty) + "  ·  " : o.Saat.Length > 0 ? o.Saat + "  ·  " : string.Empty) + o.Etiket;
        return Ui.ListeOgesi(o.Ad, bicim, o.Renk, null, () => Gezgin.Ac(o.Varlik, o.Id));
    }
}
