/*
 * Builds a record add/edit window from engine-prepared form data. It creates one input control per
 * field under group headings, plus an optional line-item grid, and reruns a recalculation pass on
 * every change. Recalculation copies the record, overlays current control values, sums item
 * columns into total fields, runs formulas, then writes back computed fields, visibility and
 * currency unit. Saving collects form-editable values, hands them with the item rows to the
 * engine, and maps validation errors back to fields and item rows. Role limits turn fields
 * read-only or masked, which shapes recalculation, reset and saving.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ALMERO.Veri;

namespace ALMERO.Arayuz;

/// <summary>Kayıt ekleme/düzenleme penceresi: grup ızgaraları + kalem taslakları + canlı hesaplama + onay denetimi.</summary>
public sealed class KayitFormu : DuzenlePenceresi
{
    private readonly Uygulama _app;
    private readonly VarlikTanim _t;
    private readonly long? _id;
    private readonly IReadOnlyDictionary<string, object>? _onDegerler;
    private readonly KalemDuzenleyici? _kalem;
    private readonly Dictionary<string, AlanKontrolu> _kontroller = new(StringComparer.Ordinal);
    /// <summary>
    /// _kisitli holds keys of fields the user may not edit, so their loaded values stay in the
    /// calculation candidate; _maskeli is the subset shown as masked text.
    /// </summary>
    private readonly HashSet<string> _kisitli = new(StringComparer.Ordinal), _maskeli = new(StringComparer.Ordinal);
    private Kayit _kayit;
    /// <summary>
    /// Guards against re-entry, since writing into controls during a pass can raise change events
    /// that would call Hesapla again.
    /// </summary>
    private bool _hesaplaniyor;

    /// <summary>Motordan hazırlanmış veriyle bir kayıt formu kurar.</summary>
    public static KayitFormu Olustur(Uygulama app, string v, long? id = null,
        IReadOnlyDictionary<string, object>? onDegerler = null)
    {
        var fv = app.Motor.FormHazirla(v, id, onDegerler);
        return new KayitFormu(app, fv, onDegerler);
    }

    private KayitFormu(Uygulama app, FormVerisi fv, IReadOnlyDictionary<string, object>? onDegerler)
        : base(fv.Baslik, AltBaslikMetni(app, fv), fv.Varlik.Ikon, Genislik(fv))
    {
        _app = app;
        _t = fv.Varlik;
        _id = fv.Id;
        _onDegerler = onDegerler;
        _kayit = fv.Kayit;

        // --- Grup ızgaraları ---
        foreach (var (baslik, alanlar) in fv.Gruplar)
        {
            if (baslik.Length > 0) GrupBasligi(baslik);
            foreach (var a in alanlar)
            {
                // The record counts as new when Id is null or not positive, so an Id of 0 is
                // treated as new.
                var (gorunen, deger) = RolGirdisi(app, a, fv.Kayit[a.Anahtar], fv.Id is null or <= 0);
                var k = AlanGirdisi.Olustur(app, gorunen, deger);
                Alan(k.Girdi, AlanGirdisi.Genislik(a));
                _kontroller[a.Anahtar] = k;
                k.Degisti += (_, _) => Hesapla();
                // İlişki seçimi eşlenen alanları doldurur ve hesaplama yeniden çalışır
                k.IliskiSecildi += (_, kayit) => Doldur(k.Alan, kayit);
            }
        }

        // Kalem taslakları — detay izgarası formun en altında, tam genişlikte
        if (_t.Kalemler is { } kt && fv.KalemSutunlari is { } kSut)
        {
            GrupBasligi(kt.Baslik, kt.EnAz > 0 ? $"En az {kt.EnAz} satır girilmelidir." : null);
            _kalem = new KalemDuzenleyici(app, kt, kSut, fv.Kalemler);
            // Item changes mark the form dirty here before recalculating; field changes only
            // recalculate in this class.
            _kalem.Degisti += () => { DegisiklikIsaretle(); Hesapla(); };
            TamGenislik(_kalem);
        }

        KaydetIslemi = KaydetIsle;
        // Reset is offered only for new records; an edited record has no reset action.
        if (_id is null) FormuSifirla = Sifirla;
        // The initial pass fills computed fields, visibility and currency units before the first
        // edit.
        Hesapla();
    }

    /// <summary>Kaydetme sonrası atanan kayıt kimliği.</summary>
    public long? KayitId { get; private set; }
    /// <summary>Varlık anahtarı.</summary>
    public string Varlik => _t.Anahtar;
    /// <summary>Anahtar → alan kontrolü (test tanılaması).</summary>
    public IReadOnlyDictionary<string, AlanKontrolu> Kontroller => _kontroller;
    /// <summary>Kalem ızgarası (test tanılaması).</summary>
    public KalemDuzenleyici? KalemTablosu => _kalem;

    private static string AltBaslikMetni(Uygulama app, FormVerisi fv)
    {
        if (fv.Id is { } id) return fv.Varlik.Tekil + " · #" + id.ToString(CultureInfo.InvariantCulture);
        return !string.IsNullOrWhiteSpace(fv.Varlik.Aciklama) ? Tr.Kisalt(fv.Varlik.Aciklama!, 140) : fv.Varlik.Baslik;
    }

    /// <summary>Kalem tablosu varsa pencere sütun sayısına göre büyür.</summary>
    private static double Genislik(FormVerisi fv)
    {
        var ekran = SystemParameters.WorkArea.Width * 0.92;
        // With 8 item columns the width is 150 + 8 * 128 = 1174; with 3 columns, 534 is raised to
        // 980; both are capped at 92% of the work area.
        if (fv.KalemSutunlari is { Count: > 0 } s) return Math.Min(ekran, Math.Max(980, 150 + s.Count * 128));
        // More than 14 fields across all groups selects the wider 820 layout.
        var yogun = fv.Gruplar.SelectMany(g => g.Alanlar).Count() > 14;
        return Math.Min(ekran, yogun ? 820 : 760);
    }

    /// <summary>Hesapsal davranış: formül + toplam kaynağı → değer yazılır, gösterEğer → görünürlük.</summary>
    private void Hesapla()
    {
        if (_hesaplaniyor) return;
        _hesaplaniyor = true;
        try
        {
            // Works on a copy so _kayit keeps the loaded values; restricted fields are skipped and
            // keep those values in the candidate.
            var aday = _kayit.Kopya();
            foreach (var k in _kontroller.Values)
                if (!_kisitli.Contains(k.Anahtar)) aday[k.Anahtar] = k.HesapDegeri();
            if (_kalem is not null && _t.Kalemler is { } kd)
            {
                var satirlar = _kalem.Hesapla();
                foreach (var (alan, alt) in kd.Toplamlar)
                {
                    var hedef = _t.Alan(alan);
                    if (hedef is null) continue;
                    // Each total field gets the decimal sum of its item column over all rows,
                    // rounded by the target field's type; a total whose field is not defined is
                    // skipped.
                    aday[alan] = _app.Motor.TipeGoreYuvarla(hedef, satirlar.Sum(s => Cevir.Ondalik(s[alt])));
                }
            }
            try { _app.Motor.FormulHesapla(_t, aday); } catch (Exception) { /* eksik değerle hesap sessiz geçer */ }
            foreach (var k in _kontroller.Values)
            {
                var a = k.Alan;
                // Only formula or total fields are written back, so a field the user typed into is
                // never overwritten by the candidate; a masked field keeps its masked text.
                if ((!string.IsNullOrEmpty(a.Formul) || !string.IsNullOrEmpty(a.ToplamKaynak)) && !_maskeli.Contains(a.Anahtar)) k.Yaz(aday[a.Anahtar]);
                // Visibility is judged against the candidate, so it follows unsaved values and
                // computed results.
                if (a.GosterEger is not null) k.Gorunur = _app.Motor.GorunurMu(a, aday);
                if (a.Tip == "para" && a.DovizAlani is not null && k.Girdi is SayiAlani sa)
                    sa.Birim = ALMERO.Veri.Alan.ParaSimgesi(a, aday);           // döviz alanına bağlı para birimi anında
            }
        }
        finally { _hesaplaniyor = false; }
    }

    private void Doldur(AlanTanim a, Kayit iliskili)
    {
        // Each mapping pair names a form field and a column of the related record; read-only
        // targets and columns the related record lacks are skipped.
        if (a.Doldur is null) return;
        foreach (var (alan, alt) in a.Doldur)
            if (_kontroller.TryGetValue(alan, out var k) && !k.Alan.FormdaSaltOkunur && iliskili.ContainsKey(alt))
                k.Yaz(iliskili[alt]);
        // Recalculation runs once all mapped values are written.
        Hesapla();
    }

    private bool KaydetIsle()
    {
        HatalariTemizle();
        _kalem?.HatalariTemizle();
        // Only fields editable on the form are sent to the engine.
        var k = new Kayit();
        try
        {
            // KayitDegeri copies a chosen file into storage, which throws Hata for a refused type.
            foreach (var kp in _kontroller.Values)
                if (kp.Alan.FormdaDuzenlenir) k[kp.Anahtar] = kp.KayitDegeri(_t.Anahtar);
            var krs = _kalem?.KayitSatirlari();
            // KayitId is set only when the engine accepts the save.
            KayitId = _app.Motor.FormKaydet(_t.Anahtar, _id, k, krs);
            return true;
        }
        catch (DogrulamaHatasi ex)
        {
            var alanH = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var kp in ex.Hatalar)
            {
                // A key such as kalem.2.miktar yields row 2 and field miktar; NumberStyles.None
                // rejects signs and spaces in the row part. Every error, item ones included, is
                // also added to alanH.
                if (kp.Key.StartsWith("kalem.", StringComparison.Ordinal))
                {
                    var p = kp.Key.Split('.');       // kalem.<satır>.<alan>
                    if (p.Length >= 3 && int.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out var r))
                        _kalem?.HataGoster(r, p[2], kp.Value);
                }
                alanH[kp.Key] = kp.Value;
            }
            // The _genel key carries a form-level message with no field attached.
            HatalariGoster(alanH, ex.Hatalar.TryGetValue("_genel", out var g) ? g : null);
            return false;
        }
        catch (Hata ex)
        {
            // Any other Hata, such as a refused file type, is shown as a single message and the
            // form stays open.
            HataGoster(ex.Message);
            return false;
        }
    }

    /// <summary>KVKK alan kısıtlaması: düzenleme yetkisi yoksa salt-okunur; görme yetkisi de yoksa
    /// (yeni kayıt dışında) maskelenmiş salt-okunur metin.</summary>
    private (AlanTanim alan, object? deger) RolGirdisi(Uygulama app, AlanTanim a, object? deger, bool yeni)
    {
        // Unrestricted fields, or ones the user may edit, keep their definition and value
        // unchanged.
        if (!a.RolKisitli || app.Kimlik.AlaniDuzenler(a, yeni))
            return (a, deger);                        // tam erişim
        // Changes go to a copy so the shared field definition is not altered.
        var kopya = a.Kopya();
        kopya.SaltOkunur = true;
        // Not required, since the user cannot fill a read-only field.
        kopya.Zorunlu = false;
        _kisitli.Add(a.Anahtar);                      // hesaplamada kaydet-zamanı aday korunur
        // On a new record a restricted field is read-only but shown unmasked.
        if (yeni || app.Kimlik.AlaniGorur(a)) return (kopya, deger);
        kopya.Tip = "metin";
        kopya.Secenekler = null;
        kopya.Yardim = "KVKK: bu alanı görme yetkiniz yok.";
        _maskeli.Add(a.Anahtar);
        return (kopya, ALMERO.Veri.Alan.Maskele(a, deger));
    }

    private void Sifirla()
    {
        var fv = _app.Motor.FormHazirla(_t.Anahtar, null, _onDegerler);
        _kayit = fv.Kayit;
        // The guard stops each write from triggering a recalculation mid-reset; a single pass runs
        // afterwards.
        _hesaplaniyor = true;
        try
        {
            foreach (var kp in _kontroller.Values)
                kp.Yaz(_maskeli.Contains(kp.Anahtar) && _t.Alan(kp.Anahtar) is { } m
                    ? ALMERO.Veri.Alan.Maskele(m, fv.Kayit[kp.Anahtar])
                    : fv.Kayit[kp.Anahtar]);
            _kalem?.Temizle();
        }
        finally { _hesaplaniyor = false; }
        Hesapla();
    }

    /// <summary>Test tanılaması: alan değerini ayarlar, hesaplama koşar.</summary>
    public void DegerYaz(string alan, object? deger)
    {
        // An unknown field key is ignored without recalculating.
        if (!_kontroller.TryGetValue(alan, out var k)) return;
        k.Yaz(deger);
        Hesapla();
    }
}
