namespace ALMERO.Veri;

public sealed partial class Uygulama
{
    private Yedekleme? _yedekleme;
    private PostaHizmeti? _posta;
    private ExcelHizmeti? _excel;

    // Created once even when the first reads race (backups and mail run on pool threads).
    /// <summary>Yedek alma ve geri yükleme.</summary>
    public Yedekleme Yedekleme => LazyInitializer.EnsureInitialized(ref _yedekleme, () => new Yedekleme(this));

    /// <summary>E-posta gönderimi (günlük özet).</summary>
    public PostaHizmeti Posta => LazyInitializer.EnsureInitialized(ref _posta, () => new PostaHizmeti(this));

    /// <summary>Çalışma boyunca otomatik e-posta bildirimleri (günlük özet) gönderilsin mi.</summary>
    public bool PostaBildirimiOtomatik { get; set; } = true;

    /// <summary>Excel/CSV dışa ve içe aktarma.</summary>
    public ExcelHizmeti Excel => LazyInitializer.EnsureInitialized(ref _excel, () => new ExcelHizmeti(this));
}
