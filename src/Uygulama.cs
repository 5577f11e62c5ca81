/*
 * DisaAktar asks for a target file and writes rows as .xlsx through app.Excel or as
 * semicolon-separated CSV. It then logs the export, shows a notice and opens the file. Pdf saves a
 * document into the documents folder without a dialog. Both show the wait cursor while working and
 * turn the errors they catch into a message and a null result. Gezgin forwards navigation calls to
 * the shared static Hedef, converting loose parameter objects into dictionaries first; with no
 * Hedef set, the calls do nothing.
 */
using System.Collections;
using System.IO;
using System.Reflection;
using ALMERO.Belge;
using ALMERO.Lisans;
using ALMERO.Veri;

namespace ALMERO.Arayuz;

// =====================================================================
//  DisaAktar — tablo ve belgelerin Excel/CSV/PDF çıktısı
//
//  Kaydetme iletişim kutusu, bekleme imleci, başarı bildirimi ve açma.
// =====================================================================

public static class DisaAktar
{
    /// <summary>Bir tabloyu .xlsx (dosya türü CSV ise .csv) olarak dışarı verir; <c>null</c>
    /// kullanıcı vazgeçmiş ya da dosya yazılamamış. Dosya açılır.</summary>
    public static string? Tablo(Uygulama app, string dosyaAdi, string sayfaAdi,
                                IReadOnlyList<string> basliklar,
                                IEnumerable<IReadOnlyList<object?>> satirlar)
    {
        // The save dialog suggests the sanitized name with .xlsx; a null path means the user
        // cancelled, and nothing is written.
        var dosya = Ileti.DosyaKaydet(
            "Excel dosyası (*.xlsx)|*.xlsx|CSV dosyası (*.csv)|*.csv",
            BelgeBicim.GuvenliDosyaAdi(dosyaAdi) + ".xlsx", null);
        if (dosya == null) return null;

        try
        {
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            // Rows are enumerated once into a list, so the same rows feed the writer and the row
            // count shown afterwards.
            var tum = satirlar.ToList();
            // The format follows the chosen path's extension, ignoring case; anything other than
            // .csv goes to the Excel writer.
            if (Path.GetExtension(dosya).Equals(".csv", StringComparison.OrdinalIgnoreCase))
            {
                var csv = Csv(new[] { basliklar.Cast<object?>().ToList() }
                              .Concat(tum.Select(s => s.ToList())));
                // The encoding adds no preamble because Csv already starts the text with the
                // byte-order mark, so the mark is written once.
                File.WriteAllText(dosya, csv, new System.Text.UTF8Encoding(false));
            }
            else
            {
                app.Excel.TabloAktar(dosya, sayfaAdi, basliklar, tum);
            }
            System.Windows.Input.Mouse.OverrideCursor = null;

            app.KayitEkle("disa", null, null, Path.GetFileName(dosya));
            Bildirim.Basari("Dosya kaydedildi", $"{tum.Count} satır · {Path.GetFileName(dosya)}");
            Ileti.KabuklaAc(dosya);
            return dosya;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or Hata)
        {
            // Only I/O, access and Hata errors are reported here, and they yield null.
            System.Windows.Input.Mouse.OverrideCursor = null;
            Ileti.Hata("Dosya yazılamadı: " + e.Message);
            return null;
        }
        // Any other error escapes to the caller without leaving the wait cursor on.
        finally { System.Windows.Input.Mouse.OverrideCursor = null; }
    }

    /// <summary>Excel'in açabileceği CSV üretir: UTF-8 BOM, <c>;</c> ayraç, tırnak kaçışı.</summary>
    public static string Csv(IEnumerable<IEnumerable<object?>> satirlar)
    {
        var csv = new System.Text.StringBuilder("\uFEFF");
        foreach (var satir in satirlar)
            csv.Append(string.Join(';', satir.Select(h =>
            {
                var s = Cevir.Metin(h);
                // Formül enjeksiyonu: = + - @ ile başlayan hücreler Excel'de formül sayılır.
                if (System.Text.RegularExpressions.Regex.IsMatch(s, @"^[=+\-@]")) s = "'" + s;
                // Each cell is quoted and inner quotes are doubled: 5" ekran becomes "5"" ekran",
                // and =A1 becomes "'=A1". Every row ends with CRLF.
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            }))).Append("\r\n");
        return csv.ToString();
    }

    /// <summary>Bir belgeyi PDF olarak belgeler klasörüne kaydeder ve açar; hata verirse
    /// gerekçeyle gösterir.</summary>
    public static string? Pdf(Uygulama app, BelgeYazici belge, string dosyaAdi)
    {
        try
        {
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            // CreateDirectory does nothing when the folder exists, so saving works even before the
            // folder has been created.
            Directory.CreateDirectory(app.Yollar.BelgelerKlasoru);
            BelgeServisi.TablolariOnar(belge);
            var dosya = Yazdirici.KaydetVeAc(belge, app.Yollar.BelgelerKlasoru,
                                             BelgeBicim.GuvenliDosyaAdi(dosyaAdi) + ".pdf");
            app.KayitEkle("disa", null, null, Path.GetFileName(dosya));
            return dosya;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                      or InvalidOperationException)
        {
            // Other exception types reach the caller; the finally block still clears the wait
            // cursor.
            Ileti.Hata("Belge oluşturulamadı: " + e.Message);
            return null;
        }
        finally
        {
            System.Windows.Input.Mouse.OverrideCursor = null;
        }
    }
}

// =====================================================================
//  Gezgin — sayfa aksiyonlarının birleştiği tek kapı
//
//  Yer-gösterim (hangi sayfaya / pencereye gidileceği) uygulamanın
//  Shell'i hedef olarak sağlar. Hedef yoksa işlemler sessizce etkisiz
//  kalır.
// =====================================================================

public static class Gezgin
{
    /// <summary>Gezinti hareketlerinin hangi sayfa/pencereye düşeceğini bilen uygulama Shell'i.</summary>
    public static IGezginHedefi? Hedef { get; set; }

    /// <summary>
    /// Each forwarder uses a null-conditional call, so nothing happens without a Hedef. Liste and
    /// Sayfa receive string values, while YeniKayit keeps the original value types.
    /// </summary>
    public static void Ac(string varlik, long id) => Hedef?.Ac(varlik, id);
    public static void Liste(string varlik, object? filtre = null) => Hedef?.Liste(varlik, MetinSozlugu(filtre));
    public static void Sayfa(string sayfa, object? parametreler = null) => Hedef?.Sayfa(sayfa, MetinSozlugu(parametreler));
    public static long? YeniKayit(string varlik, object? onDegerler = null) => Hedef?.YeniKayit(varlik, NesneSozlugu(onDegerler));
    public static bool Duzenle(string varlik, long id) => Hedef?.Duzenle(varlik, id) ?? false;
    public static void Yazdir(string varlik, long id, string? belge = null) => Hedef?.Yazdir(varlik, id, belge, false);
    public static void YaziciyaGonder(string varlik, long id, string? belge = null) => Hedef?.Yazdir(varlik, id, belge, true);
    public static void Rapor(string rapor) => Hedef?.Rapor(rapor);
    public static void Rapor(string rapor, object parametreler)
    {
        // Parameters reach only a Hedef that implements IRaporGezginHedefi; any other Hedef gets
        // the plain report call, and the parameters are dropped.
        if (Hedef is IRaporGezginHedefi parametreliHedef) parametreliHedef.Rapor(rapor, MetinSozlugu(parametreler));
        else Hedef?.Rapor(rapor);
    }
    public static void Bildir(string tur, string mesaj) => Hedef?.Bildir(tur, mesaj);
    public static void Yenile() => Hedef?.Yenile();

    /// <summary>Gezgine geçirilen parametreleri metin sözlüğüne çevirir.</summary>
    public static Dictionary<string, string?>? MetinSozlugu(object? kaynak)
    {
        // Null values stay null and the others pass through Cevir.Metin; keys compare ordinally,
        // so "Id" and "id" are different keys.
        var nesne = NesneSozlugu(kaynak);
        return nesne == null
            ? null
            : nesne.ToDictionary(kv => kv.Key, kv => kv.Value == null ? null : Cevir.Metin(kv.Value),
                                 StringComparer.Ordinal);
    }

    public static Dictionary<string, object?>? NesneSozlugu(object? kaynak)
    {
        // Case order matters: a Dictionary<string, object?> takes the first branch and a
        // string-valued one the second. Other dictionaries, such as Dictionary<string, int>, fall
        // to the IDictionary branch. Duplicate keys in a pair sequence make ToDictionary throw.
        switch (kaynak)
        {
            case null:
                return null;
            case IEnumerable<KeyValuePair<string, object?>> nesne:
                return nesne.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
            case IEnumerable<KeyValuePair<string, string?>> metin:
                return metin.ToDictionary(kv => kv.Key, kv => (object?)kv.Value, StringComparer.Ordinal);
            case IDictionary sozluk:
            {
                var sonuc = new Dictionary<string, object?>(StringComparer.Ordinal);
                foreach (DictionaryEntry kv in sozluk)
                    sonuc[Convert.ToString(kv.Key) ?? string.Empty] = kv.Value;
                return sonuc;
            }
        }

        // Any other object, such as an anonymous one, is read by reflection: new { durum = "acik",
        // id = 5 } yields durum → "acik" and id → 5.
        var anonim = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var p in kaynak.GetType().GetProperties())
        {
            // Indexers are skipped because reading them needs index arguments.
            if (p.GetIndexParameters().Length > 0) continue;
            anonim[p.Name] = p.GetValue(kaynak);
        }
        return anonim;
    }
}
