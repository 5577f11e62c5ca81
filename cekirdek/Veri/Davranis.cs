namespace ALMERO.Veri;

/// <summary>Sektörün C# davranışları: tanımda <c>"fn": true</c> ile işaretlenen yerlerin işlevleri,
/// örnek veri üreticisi ve varsayılan değerler. Sektör bunları <see cref="Sektor.DavranisKur"/>'da kaydeder.</summary>
public sealed class Davranis
{
    private readonly Dictionary<string, Action<object, Kayit, Uygulama>> _belgeler = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Func<Kayit, Uygulama, bool>> _belgeKosullari = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Func<Kayit, Uygulama, object?>> _detayEkleri = new(StringComparer.Ordinal);
    private readonly Dictionary<int, Func<Uygulama, object?>> _panoOzel = [];
    private readonly Dictionary<string, Func<Uygulama, SayfaBaglami, object?>> _sayfalar = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Func<Uygulama, SayfaBaglami, object?>> _raporlar = new(StringComparer.Ordinal);
    private readonly Dictionary<(string, string), Func<Uygulama, Kayit?, object?>> _varsayilanlar = [];

    /// <summary>Örnek veri üreticisi; null ise kurulumda örnek veri seçeneği yoktur.</summary>
    public Action<Uygulama>? DemoFn { get; set; }

    /// <summary>Örnek veri üreticisini kaydeder.</summary>
    public Davranis Demo(Action<Uygulama> fn) { DemoFn = fn; return this; }

    /// <summary>Belge üreticisini kaydeder; ilk bağımsız değişken <c>ALMERO.Belge.BelgeYazici</c>'dır.</summary>
    public Davranis Belge(string belge, Action<object, Kayit, Uygulama> fn) { _belgeler[belge] = fn; return this; }

    /// <summary>Belgenin hangi kayıtlarda sunulacağını kaydeder.</summary>
    public Davranis BelgeKosulu(string belge, Func<Kayit, Uygulama, bool> fn) { _belgeKosullari[belge] = fn; return this; }

    /// <summary>Kayıt detayının altına eklenen öğeyi (arayüz öğesi) kaydeder.</summary>
    public Davranis DetayEk(string varlik, Func<Kayit, Uygulama, object?> fn) { _detayEkleri[varlik] = fn; return this; }

    /// <summary>Panonun <paramref name="sira"/>. öğesinin içeriğini kaydeder.</summary>
    public Davranis PanoOzel(int sira, Func<Uygulama, object?> fn) { _panoOzel[sira] = fn; return this; }

    /// <summary>Özel sayfanın içeriğini kaydeder.</summary>
    public Davranis Sayfa(string sayfa, Func<Uygulama, SayfaBaglami, object?> fn) { _sayfalar[sayfa] = fn; return this; }

    /// <summary>Özel raporun içeriğini kaydeder.</summary>
    public Davranis Rapor(string rapor, Func<Uygulama, SayfaBaglami, object?> fn) { _raporlar[rapor] = fn; return this; }

    /// <summary>Bir alanın hesaplanan varsayılanını kaydeder (ikinci bağımsız değişken üst kayıt ya da null).</summary>
    public Davranis Varsayilan(string varlik, string alan, Func<Uygulama, Kayit?, object?> fn) { _varsayilanlar[(varlik, alan)] = fn; return this; }

    /// <summary>Belge üreticisi; yoksa null.</summary>
    public Action<object, Kayit, Uygulama>? BelgeFn(string belge) => _belgeler.GetValueOrDefault(belge);

    /// <summary>Belge koşulu; yoksa null (belge her kayıtta sunulur).</summary>
    public Func<Kayit, Uygulama, bool>? BelgeKosuluFn(string belge) => _belgeKosullari.GetValueOrDefault(belge);

    /// <summary>Varlığın detay eki; yoksa null.</summary>
    public Func<Kayit, Uygulama, object?>? DetayEkFn(string varlik) => _detayEkleri.GetValueOrDefault(varlik);

    /// <summary>Pano öğesinin içeriği; yoksa null.</summary>
    public Func<Uygulama, object?>? PanoOzelFn(int sira) => _panoOzel.GetValueOrDefault(sira);

    /// <summary>Özel sayfanın içeriği; yoksa null.</summary>
    public Func<Uygulama, SayfaBaglami, object?>? SayfaFn(string sayfa) => _sayfalar.GetValueOrDefault(sayfa);

    /// <summary>Özel raporun içeriği; yoksa null.</summary>
    public Func<Uygulama, SayfaBaglami, object?>? RaporFn(string rapor) => _raporlar.GetValueOrDefault(rapor);

    /// <summary>Alanın hesaplanan varsayılanı; yoksa null.</summary>
    public Func<Uygulama, Kayit?, object?>? VarsayilanFn(string varlik, string alan) => _varsayilanlar.GetValueOrDefault((varlik, alan));
}
