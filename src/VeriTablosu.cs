/*
 * Attached properties and event helpers shared by DataGrid screens. SatirRengiBagla sets
 * SatirRengi on each row as it loads. Its change callback derives SeritFircasi and Soluk from the
 * color name, so other code can bind those instead of the raw name. CiftTiklama and EnterIleAc
 * turn a double click or the Enter key into an action on the row's item. Ata and Cocuk search up
 * and down the element tree.
 */
namespace ALMERO.Arayuz;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using ALMERO.Veri;

/// <summary>Veri tablolarında kullanılan ortak ekli özellikler ve yardımcılar.</summary>
public static class VeriTablosu
{
    /// <summary>
    /// Holds any object with no change callback; nothing here reads it.
    /// </summary>
    public static readonly DependencyProperty AltProperty =
        DependencyProperty.RegisterAttached("Alt", typeof(object), typeof(VeriTablosu), new FrameworkPropertyMetadata(null));

    /// <summary>Tablo boşken gösterilen mesaj.</summary>
    public static readonly DependencyProperty BosMesajProperty =
        DependencyProperty.RegisterAttached("BosMesaj", typeof(string), typeof(VeriTablosu),
            new FrameworkPropertyMetadata("Kayıt bulunamadı."));

    /// <summary>Satırın durum rengi adı; "gri" satırı soluk gösterir, diğerleri şerit fırçasına çevrilir.</summary>
    public static readonly DependencyProperty SatirRengiProperty =
        DependencyProperty.RegisterAttached("SatirRengi", typeof(string), typeof(VeriTablosu),
            new FrameworkPropertyMetadata(null, SatirRengiDegisti));

    public static readonly DependencyProperty SeritFircasiProperty =
        DependencyProperty.RegisterAttached("SeritFircasi", typeof(Brush), typeof(VeriTablosu), new FrameworkPropertyMetadata(null));

    public static readonly DependencyProperty SolukProperty =
        DependencyProperty.RegisterAttached("Soluk", typeof(bool), typeof(VeriTablosu), new FrameworkPropertyMetadata(false));

    public static readonly DependencyProperty SagaHizaliProperty =
        DependencyProperty.RegisterAttached("SagaHizali", typeof(bool), typeof(VeriTablosu), new FrameworkPropertyMetadata(false));

    public static object GetAlt(DependencyObject d) => d.GetValue(AltProperty);
    public static void SetAlt(DependencyObject d, object deger) => d.SetValue(AltProperty, deger);
    public static string GetBosMesaj(DependencyObject d) => (string)d.GetValue(BosMesajProperty);
    public static void SetBosMesaj(DependencyObject d, string deger) => d.SetValue(BosMesajProperty, deger);
    public static string GetSatirRengi(DependencyObject d) => (string)d.GetValue(SatirRengiProperty);
    public static void SetSatirRengi(DependencyObject d, string deger) => d.SetValue(SatirRengiProperty, deger);
    public static Brush GetSeritFircasi(DependencyObject d) => (Brush)d.GetValue(SeritFircasiProperty);
    public static void SetSeritFircasi(DependencyObject d, Brush deger) => d.SetValue(SeritFircasiProperty, deger);
    public static bool GetSoluk(DependencyObject d) => (bool)d.GetValue(SolukProperty);
    public static void SetSoluk(DependencyObject d, bool deger) => d.SetValue(SolukProperty, deger);
    public static bool GetSagaHizali(DependencyObject d) => (bool)d.GetValue(SagaHizaliProperty);
    public static void SetSagaHizali(DependencyObject d, bool deger) => d.SetValue(SagaHizaliProperty, deger);

    /// <summary>
    /// Blank clears both derived values. The normalized name "gri" clears the stripe and sets
    /// faded. Any other name sets the stripe from TemaYoneticisi.AdliFirca and clears faded.
    /// ClearValue removes the local value, so the property falls back to its default or style
    /// value.
    /// </summary>
    private static void SatirRengiDegisti(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var renk = e.NewValue as string;
        if (string.IsNullOrWhiteSpace(renk)) { d.ClearValue(SeritFircasiProperty); d.ClearValue(SolukProperty); return; }
        var normal = RenkPaleti.Normallestir(renk);
        if (normal == "gri") { d.ClearValue(SeritFircasiProperty); SetSoluk(d, true); return; }
        SetSeritFircasi(d, TemaYoneticisi.AdliFirca(normal));
        d.ClearValue(SolukProperty);
    }

    /// <summary>Her satır yüklenirken öğesine göre satır rengini atar.</summary>
    public static void SatirRengiBagla(DataGrid tablo, Func<object, string> renk)
        => tablo.LoadingRow += (_, e) => SetSatirRengi(e.Row, e.Row.Item == null ? null : renk(e.Row.Item));

    /// <summary>Sol çift tıklamada satırın öğesiyle eylemi çalıştırır.</summary>
    public static void CiftTiklama(DataGrid tablo, Action<object> eylem)
        => tablo.MouseDoubleClick += (_, e) =>
        {
            if (e.ChangedButton != MouseButton.Left) return;
            // Walks up from the clicked element to its row. Clicks on headers or empty space find
            // no row, and the blank new-item row is skipped.
            if (Ata<DataGridRow>(e.OriginalSource as DependencyObject)?.Item is { } oge && oge != CollectionView.NewItemPlaceholder)
                eylem(oge);
        };

    /// <summary>Enter ile seçili satırın öğesiyle eylemi çalıştırır.</summary>
    public static void EnterIleAc(DataGrid tablo, Action<object> eylem)
        => tablo.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter || tablo.SelectedItem == null) return;
            // Marked handled in the preview phase, so the grid's own Enter handling does not run.
            e.Handled = true;
            eylem(tablo.SelectedItem);
        };

    /// <summary>
    /// Returns the element itself if it already matches. Otherwise it walks parents, using the
    /// visual tree for Visual or Visual3D and the logical tree for anything else, such as text
    /// content elements.
    /// </summary>
    internal static T Ata<T>(DependencyObject d) where T : DependencyObject
    {
        while (d != null)
        {
            if (d is T t) return t;
            d = d is Visual or Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        }
        return null;
    }

    /// <summary>
    /// Depth-first search of the visual tree that returns the first match; a null name matches any
    /// name. Elements not yet in the visual tree are not found.
    /// </summary>
    internal static T Cocuk<T>(DependencyObject ust, string ad = null) where T : FrameworkElement
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(ust); i++)
        {
            var c = VisualTreeHelper.GetChild(ust, i);
            if (c is T t && (ad == null || t.Name == ad)) return t;
            if (Cocuk<T>(c, ad) is { } b) return b;
        }
        return null;
    }
}
