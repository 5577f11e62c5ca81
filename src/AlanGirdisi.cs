/*
 * Builds a form input control for a field definition and wraps it in an AlanKontrolu that reads,
 * writes and converts the field's value. AlanGirdisi.Olustur chooses the control from the field's
 * Tip string and applies its limits, label, required flag and placeholder. It then creates the
 * AlanKontrolu, fills its relation record cache, wires search for relation fields in search mode,
 * writes the initial value and only then applies read-only. AlanKontrolu forwards the control's
 * change event except during its own Yaz calls, which set the shared _yaziliyor flag around the
 * write. KayitDegeri and HesapDegeri derive the values used for saving and for calculation from
 * the raw Deger.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using ALMERO.Veri;

namespace ALMERO.Arayuz;

/// <summary>
/// Bir alan tanımını onu gösteren girdi öğesiyle bağlar; değeri okur, yazar ve kayda ya da hesaba hazırlar.
/// </summary>
public sealed class AlanKontrolu
{
    private readonly Uygulama _app;
    /// <summary>
    /// Set only while Yaz runs, so the change handler skips programmatic writes; it is cleared in a
    /// finally block so a throwing conversion cannot leave events muted.
    /// </summary>
    private bool _yaziliyor;
    /// <summary>
    /// Records by id for relation fields, filled from option lists, search results and Bul lookups;
    /// a later entry with the same id overwrites the earlier one.
    /// </summary>
    private readonly Dictionary<long, Kayit> _iliskiKayitlari = new();

    internal AlanKontrolu(Uygulama app, AlanTanim alan, GirdiAlani girdi)
    {
        _app = app;
        Alan = alan;
        Girdi = girdi;
        // Degisti is raised before IliskiSecildi, so listeners of the general change see the new
        // value before dependent fields are filled from the selected record.
        girdi.Degisti += (_, _) =>
        {
            if (_yaziliyor) return;
            Degisti?.Invoke(this, EventArgs.Empty);

            // Doldur tanımlı ilişki alanında seçilen kayıt bildirilir; bağlı alanlar ondan doldurulur.
            if (Alan.Tip == "iliski" && Alan.Doldur is { Count: > 0 })
                if (SeciliKayit() is Kayit ilgili)
                    IliskiSecildi?.Invoke(this, ilgili);
        };
    }

    public AlanTanim Alan { get; }
    public GirdiAlani Girdi { get; }
    public string Anahtar => Alan.Anahtar;

    public event EventHandler? Degisti;

    /// <summary>Doldur tanımlı ilişki alanında bir kayıt seçildiğinde o kaydı bildirir.</summary>
    public event EventHandler<Kayit>? IliskiSecildi;

    /// <summary>
    /// Hiding uses Collapsed, so the field gives up its layout space; a Hidden control also reads
    /// as not visible.
    /// </summary>
    public bool Gorunur { get => Girdi.Visibility == Visibility.Visible; set => Girdi.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }

    internal void IliskiKayitlariEkle(IEnumerable<IliskiSecenegi> secenekler)
    {
        // Options without a Kayit are skipped rather than cached as null, so SeciliKayit can still
        // fall back to Bul for them.
        foreach (var s in secenekler)
            if (s.Kayit is not null) _iliskiKayitlari[s.Id] = s.Kayit;
    }

    /// <summary>İlişki alanının o an gösterdiği kayıt — Doldur türetmesi için.</summary>
    public Kayit? SeciliKayit()
    {
        // No record when the control value does not convert to an integer or the id is zero or
        // negative, e.g. an empty selection.
        if (Cevir.TamVeyaNull(Girdi.DegerNesnesi) is not { } id || id <= 0) return null;
        if (_iliskiKayitlari.TryGetValue(id, out var k)) return k;
        // İlişki alanı tanımı yoksa (varlıksız liste) bulunamaz.
        if (Alan.Varlik is null) return null;
        // On a cache miss the record is looked up through the app and cached only if found, so a
        // missing id is queried again on the next call.
        var kayit = _app.Bul(Alan.Varlik, id);
        if (kayit is not null) _iliskiKayitlari[id] = kayit;
        return kayit;
    }

    /// <summary>Girdideki değer — çok türlü veri: metin, sayı, tarih, mantıksal, <see cref="DosyaDegeri"/>.</summary>
    public object? Deger
    {
        // An invalid number yields its trimmed raw text instead of a number, and empty text yields
        // null rather than an empty string.
        get => Girdi switch
        {
            SayiAlani s => s.GecerliMi ? s.Deger : s.Kutu.Text.Trim(),
            MetinAlani m when !string.IsNullOrEmpty(m.Kutu.Text) => m.Kutu.Text,
            MetinAlani => null,
            _ => Girdi.DegerNesnesi
        };
        set => Yaz(value);
    }

    /// <summary>
    /// Değeri programdan yazar; bu sırada <see cref="Degisti"/> olayı tetiklenmez.
    /// </summary>
    public void Yaz(object? deger)
    {
        _yaziliyor = true;
        try
        {
            switch (Girdi)
            {
                // Any non-numeric input, null included, clears the number control.
                case SayiAlani s: s.Deger = Cevir.SayisalMi(deger) ? Cevir.Ondalik(deger!) : null; break;
                case TarihAlani t: t.Deger = deger is DateTime d ? d : Cevir.Tarih(deger); break;
                case OnayAlani k: k.Deger = Cevir.Bool(deger); break;
                case AramaliSecimAlani a:
                    // An unreadable or non-positive id clears the selection; otherwise the
                    // existing option with the same invariant-culture id is reused, or a new one
                    // is made, labelled "#7" for id 7 when the field has no Varlik, else with the
                    // record's display name.
                    if (Cevir.TamVeyaNull(deger) is not { } aid || aid <= 0) a.SeciliAyarla(null);
                    else
                    {
                        var secenek = a.Secenekler.FirstOrDefault(x => x.Deger == aid.ToString(CultureInfo.InvariantCulture))
                                      ?? new SecimOgesi(aid.ToString(CultureInfo.InvariantCulture), Alan.Varlik is null ? $"#{aid}" : _app.GorunumAdi(Alan.Varlik, aid));
                        a.SeciliAyarla(secenek);
                    }
                    break;
                // An empty or null value clears the selection instead of selecting an empty key.
                case SecimAlani s: var dg = Cevir.MetinVeyaNull(deger); s.SeciliDeger = dg is { Length: > 0 } ? dg : null; break;
                // Null becomes an empty string; other values pass through Goruntu for phone or
                // IBAN formatting.
                case MetinAlani m: m.Deger = deger is null ? string.Empty : Goruntu(deger); break;
                default: Girdi.DegerNesnesi = deger; break;
            }
        }
        finally { _yaziliyor = false; }
    }

    /// <summary>Alan gösterim biçimine getirilir (telefon, IBAN) — değer kendisi değişmez.</summary>
    private string Goruntu(object deger)
    {
        var metin = Cevir.Metin(deger);
        return Alan.Tip switch
        {
            "telefon" => Tr.TelefonBicim(metin),
            "iban" => Veri.Alan.IbanBicim(metin),
            _ => metin
        };
    }

    /// <summary>Kayda yazılacak değer: dosya alanında seçilmiş dosya varsa kaydedilerek yolu, yoksa mevcut değer.</summary>
    public object? KayitDegeri(string varlik)
    {
        // A newly chosen file is saved first and the value returned by DosyaKaydet is stored;
        // without one, a removal request stores null and otherwise the existing value is kept.
        if (Deger is not DosyaDegeri d) return Deger;
        if (d.Secilen is not null) return _app.DosyaKaydet(d.Secilen, varlik, Alan);
        return d.Kaldir ? null : d.Mevcut;
    }

    /// <summary>Hesaplamalarda kullanılan değer.</summary>
    public object? HesapDegeri()
    {
        // No file is saved here: removal gives null, else the existing value, falling back to the
        // chosen file.
        if (Deger is DosyaDegeri d) return d.Kaldir ? null : d.Mevcut ?? d.Secilen;
        return Veri.Alan.GirdidenAl(Alan, Deger);
    }
}

/// <summary>Alan türüne göre doğru girdi öğesini üretir.</summary>
public static class AlanGirdisi
{
    /// <summary>
    /// kalemHucresi is the compact cell mode: no label, required mark, help or unit, and a shorter
    /// placeholder.
    /// </summary>
    public static AlanKontrolu Olustur(Uygulama app, AlanTanim a, object? mevcut, bool kalemHucresi = false)
    {
        GirdiAlani kontrol;
        IliskiListesi? iliskiListesi = null;
        var formdaSaltOkunur = a.FormdaSaltOkunur;

        switch (a.Tip)
        {
            case "uzunmetin":
                var mm = new MetinAlani(!kalemHucresi);
                // Height grows with the row count: Satir 3 gives Math.Max(40, 74) = 74, Satir 1
                // gives 34, which is raised to 40.
                if (a.Satir is > 0 and var satir && !kalemHucresi) mm.Kutu.MinHeight = Math.Max(40, satir * 20 + 14);
                kontrol = mm;
                break;

            case "sayi": case "para": case "ondalik": case "yuzde":
                // Plain "sayi" always has zero decimals; the other numeric types use EtkinBasamak,
                // and only "para" keeps a fixed decimal count.
                var ondalik = a.Tip == "sayi" ? 0 : a.EtkinBasamak;
                string? birim = a.Tip switch { "para" => a.Simge ?? "₺", "yuzde" => "%", _ => a.Birim };
                SayiAlani sayi = a.Tip == "para"
                    ? new ParaAlani(birim ?? "₺")
                    // Kalem hücresinde birim gösterilmez.
                    : new SayiAlani(kalemHucresi ? null : birim, ondalik);
                sayi.SabitBasamak = a.Tip == "para";
                sayi.BinlikAyrac = a.BinlikAyrac;
                sayi.EnAz = a.Min;
                sayi.EnCok = a.Max;
                kontrol = sayi;
                break;

            case "tarih": kontrol = new TarihAlani(); break;
            case "tarihsaat": kontrol = new TarihSaatAlani(); break;
            case "saat": kontrol = new SaatAlani(); break;
            case "evethayir": kontrol = new OnayAlani(a.OnayMetni ?? (kalemHucresi ? string.Empty : a.Etiket), null, false, !kalemHucresi); break;
            // Each option gets the colour from Renkler under its own key, or none when that key is
            // absent.
            case "secim": kontrol = new SecimAlani(a.Secenekler?.Select(kv => new SecimOgesi(kv.Key, kv.Value, a.Renkler is not null && a.Renkler.TryGetValue(kv.Key, out var r) ? r : null)) ?? Array.Empty<SecimOgesi>(), a.BosSecenek ?? "Seçiniz…"); break;
            case "coklusecim": kontrol = new CokluSecimAlani(a.Secenekler ?? new OrderedDictionary<string, string>()); break;

            case "kullanici":
                var kullanicilar = app.Kullanicilar(false).Select(kv => new SecimOgesi(kv.Key.ToString(CultureInfo.InvariantCulture), kv.Value)).ToList();
                var mid = Cevir.TamVeyaNull(mevcut);
                // A stored user missing from the list is added with its name, so the current value
                // still shows instead of an empty selection.
                if (mid is > 0 && kullanicilar.All(k => k.Deger != mid.Value.ToString(CultureInfo.InvariantCulture)))
                    kullanicilar.Add(new SecimOgesi(mid.Value.ToString(CultureInfo.InvariantCulture), app.KullaniciAdi(mid)));
                kontrol = new SecimAlani(kullanicilar, "Seçiniz…"); break;

            // A relation field without Varlik falls through to the default text input.
            case "iliski" when a.Varlik is not null:
                var arama = new AramaliSecimAlani();
                try { iliskiListesi = app.Motor.FormIliskiSecenekleri(a, mevcut); }
                catch (Hata) { iliskiListesi = new IliskiListesi(true, Array.Empty<IliskiSecenegi>()); }
                arama.Secenekler = iliskiListesi.Secenekler.Select(s => new SecimOgesi(s.Id.ToString(CultureInfo.InvariantCulture), s.Ad)).ToList();
                // Kalem hücresinde kısa yer tutucu gösterilir.
                arama.YerTutucuMetni = kalemHucresi
                    ? "Seçin…"
                    : (iliskiListesi.AramaKipi ? "Aramak için yazın…" : "Seçin ya da yazarak arayın…");
                kontrol = arama; break;

            case "dosya":
            case "resim":
                // Image fields get no extension filter; other file fields take theirs from
                // AlanUzantilari.
                kontrol = new DosyaAlani(a.Tip == "resim") { Uzantilar = a.Tip == "resim" ? null : Uygulama.AlanUzantilari(a) };
                break;

            case "renk":
                kontrol = new RenkAlani();
                break;

            default:
                // Suggestions are offered only when the field is editable in the form.
                if (a.Oneriler is { Count: > 0 } oneriler && !formdaSaltOkunur)
                    kontrol = new OneriliMetinAlani(a.Oneriler);
                else
                {
                    var metinAlani = new MetinAlani(false);
                    // Uzunluk overrides the per-type default, so "tckn" without Uzunluk gets 11
                    // characters; "iban" is never given a maximum here.
                    var enFazla = a.Uzunluk ?? (a.Tip switch { "tckn" or "vkn_tckn" => 11, "vkn" => 10, "iban" => 34, "plaka" => 12, _ => 0 });
                    if (enFazla > 0 && a.Tip != "iban") metinAlani.EnFazla = enFazla;
                    // Otomatik numara: kullanıcı yazmaz — kayıt sıradaki değeri kendisi verir.
                    if (a.Tip == "otomatik_no") metinAlani.YerTutucuMetni = "Kaydedince verilir";
                    kontrol = metinAlani;
                }
                break;
        }

        kontrol.Anahtar = a.Anahtar;
        kontrol.SikisikHata = kalemHucresi;
        if (!kalemHucresi)
        {
            // Evet/hayır alanında etiket yalnız istenirse gösterilir; onay metni adı zaten taşır.
            if (a.Tip != "evethayir" || a.EtiketGoster) kontrol.Etiket = a.Etiket;
            // Read-only fields and auto-number fields are never marked required, since the user
            // cannot fill them.
            kontrol.Zorunlu = a.Zorunlu && !formdaSaltOkunur && a.Tip != "otomatik_no";
            kontrol.Yardim = a.Yardim;
        }

        if (a.YerTutucu is not null)
        {
            switch (kontrol)
            {
                case MetinAlani m: m.YerTutucuMetni = a.YerTutucu; break;
                // A number control's placeholder is set on its inner text box.
                case SayiAlani sa: YerTutucu.SetMetin(sa.Kutu, a.YerTutucu!); break;
            }
        }

        var akon = new AlanKontrolu(app, a, kontrol);
        // İlişki seçeneklerinin kayıtları önbelleğe alınır; arama kipinde sorgu sonuçları da eklenir.
        if (iliskiListesi is not null)
        {
            akon.IliskiKayitlariEkle(iliskiListesi.Secenekler);
            // In search mode each query asks for at most 30 matches under the field's relation
            // condition, and the results are cached so SeciliKayit finds them without a lookup.
            if (iliskiListesi.AramaKipi && kontrol is AramaliSecimAlani aa && a.Varlik is { } hedef)
            {
                var kosul = a.IliskiKosul;
                aa.Sorgu = metin =>
                {
                    var sonuc = app.Motor.IliskiAra(hedef, metin, 30, kosul);
                    akon.IliskiKayitlariEkle(sonuc);
                    return sonuc.Select(x => new SecimOgesi(x.Id.ToString(CultureInfo.InvariantCulture), x.Ad));
                };
            }
        }

        // Dosya alanında yol yerine dosya adı gösterilir.
        if (kontrol is DosyaAlani d) d.AdCozucu = yol => Veri.Alan.DosyaAdi(yol);

        // The initial value is written through Yaz, so it raises no change event, and before
        // SaltOkunur is set.
        akon.Yaz(mevcut);
        if (formdaSaltOkunur) kontrol.SaltOkunur = true;
        return akon;
    }

    /// <summary>Alan türüne göre varsayılan 12'lik ızgara genişliği — AlanTanim.Genislik'le geçersiz kılınabilir.</summary>
    public static AlanGenisligi Genislik(AlanTanim a) => a.Genislik switch
    {
        "tam" => AlanGenisligi.Tam,
        "ucte" => AlanGenisligi.Ucte,
        "ceyrek" => AlanGenisligi.Ceyrek,
        "ikiucte" => AlanGenisligi.IkiUcte,
        _ => a.Tip is "uzunmetin" or "coklusecim" ? AlanGenisligi.Tam : AlanGenisligi.Yarim
    };
}
