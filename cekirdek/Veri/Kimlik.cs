/*
 * Keeps the signed-in user's row in one field and answers permission questions from it. The
 * "yonetici" role passes every check; any other role gets a per-entity level from the definition's
 * Yetkiler map, and role-restricted fields check their viewer and editor role lists. Giris and
 * OturumAc load the row, stamp son_giris and write a history entry; Adina swaps the user for one
 * action and always restores the previous one. Account methods collect field errors and throw them
 * together as DogrulamaHatasi, and they refuse any change that would leave no active
 * administrator. Passwords are stored as PBKDF2-SHA256 strings, each with its own random salt.
 */
using System.Security.Cryptography;

namespace ALMERO.Veri;

/// <summary>Oturum, roller, yetkiler ve kullanıcı hesapları.</summary>
public sealed class Kimlik
{
    /// <summary>Yetkisiz işlemin iletisi.</summary>
    internal const string YetkiYok = "Bu işlem için yetkiniz yok. Yöneticinizle görüşün.";
    /// <summary>
    /// The list has no "sifre" column, so rows from Oku, TumKullanicilar and the session never hold
    /// the password hash; only AdIleBul reads it.
    /// </summary>
    private const string KullaniciSutunlari = "id, kullanici_adi, ad, eposta, telefon, rol, aktif, son_giris, olusturma";
    private readonly Uygulama _app;
    /// <summary>
    /// The field is only ever replaced with a new reference, never changed in place; volatile makes
    /// each new reference visible to other threads.
    /// </summary>
    private volatile Kayit? _kullanici;

    internal Kimlik(Uygulama app) => _app = app;

    /// <summary>Açık oturum var.</summary>
    public bool Girisli => _kullanici != null;
    /// <summary>Oturumdaki kullanıcının satırı (şifre bilgisi olmadan).</summary>
    public Kayit? Kullanici => _kullanici;
    /// <summary>Oturumdaki kullanıcının id'si.</summary>
    public long? KullaniciId => _kullanici?.Id;
    /// <summary>Oturumdaki kullanıcının rol anahtarı; oturum yoksa "".</summary>
    public string Rol => _kullanici?.Metin("rol") ?? "";
    /// <summary>Rol "yonetici".</summary>
    public bool Yonetici => Rol == "yonetici";

    /// <summary>Rolün tanımdaki adı.</summary>
    public string RolAdi(string rol) => _app.Tanim.Roller.TryGetValue(rol, out var ad) ? ad : rol.Length == 0 ? "—" : rol;

    // ---- Oturum -----------------------------------------------------------

    /// <summary>Şifreyle giriş; başarıda <c>null</c>, yoksa gösterilecek ileti.</summary>
    public string? Giris(string kullaniciAdi, string sifre)
    {
        // An unknown name and a wrong password give the same message. A null password is treated
        // as "".
        var satir = AdIleBul(kullaniciAdi);
        if (satir == null || !SifreDogru(sifre ?? "", satir.Metin("sifre"))) return "Kullanıcı adı veya şifre hatalı.";
        // Checked after the password, so the inactive-account message only appears when the
        // credentials are correct.
        if (satir.Tam("aktif") != 1) return "Bu kullanıcı pasif. Yöneticinizle görüşün.";
        OturumAc(satir.Id);
        return null;
    }

    /// <summary>Şifresiz oturum (örnek veri ve ekran görüntüsü kipi); bilinmeyen id için <see cref="Hata"/>.</summary>
    public void OturumAc(long kullaniciId)
    {
        var k = Oku(kullaniciId) ?? throw new Hata("Kullanıcı bulunamadı.");
        if (k.Tam("aktif") != 1) throw new Hata("Bu kullanıcı pasif. Yöneticinizle görüşün.");
        // The timestamp is written before the row is read again, so the session row already holds
        // the new son_giris.
        _app.Db.Calistir("UPDATE sistem_kullanici SET son_giris = @p0 WHERE id = @p1", Db.Simdi(), kullaniciId);
        // If the row disappears between the two reads, the session ends up closed (null).
        _kullanici = Oku(kullaniciId);
        _app.KayitEkle("giris", null, null, k.Metin("kullanici_adi") + " giriş yaptı");
    }

    /// <summary>Oturumu kapatır.</summary>
    public void Cikis()
    {
        if (_kullanici is not { } k) return;
        // Written while the session user is still set; the field is cleared only afterwards.
        _app.KayitEkle("cikis", null, null, k.Metin("kullanici_adi") + " çıkış yaptı");
        _kullanici = null;
    }

    /// <summary>Kurulumun örnek veri adımı gibi işleri, geçmişe giriş/çıkış yazmadan bir kullanıcı adına çalıştırır.</summary>
    internal void Adina(long kullaniciId, Action is_)
    {
        var onceki = _kullanici;
        // Uses the row without checking aktif. An unknown id leaves the session null while is_
        // runs, so every Izin check inside it fails.
        _kullanici = Oku(kullaniciId);
        try { is_(); }
        finally { _kullanici = onceki; }
    }

    // ---- Yetkiler ---------------------------------------------------------

    /// <summary>Varlık üzerinde "oku", "yaz" ya da "sil" yetkisi. Kalem varlıkları üst varlığın yetkisini izler.</summary>
    public bool Izin(string varlik, string islem)
    {
        // No session or an unknown entity always means no access, even for an administrator.
        if (!Girisli || !_app.VarlikVar(varlik)) return false;
        if (Yonetici) return true;
        // Line-item entities use their parent's permission. Levels are cumulative: a role at "yaz"
        // may read and write but not delete; only "tam" may delete. Any other action string is
        // denied.
        var seviye = RolSeviyesi(Rol, _app.Varlik(varlik).KalemUst ?? varlik);
        return islem switch
        {
            "oku" => seviye is "oku" or "yaz" or "tam",
            "yaz" => seviye is "yaz" or "tam",
            "sil" => seviye == "tam",
            _ => false,
        };
    }

    /// <summary>Rolün varlıktaki seviyesi: "tam", "yaz", "oku" ya da yetkisizlik için <c>null</c>.</summary>
    public string? RolSeviyesi(string rol, string varlik)
    {
        // "yonetici" gets "tam" even for an entity name that does not exist. A role missing from
        // Yetkiler gets null, meaning no access.
        if (rol == "yonetici") return "tam";
        if (!_app.VarlikVar(varlik)) return null;
        return _app.Varlik(varlik).Yetkiler.TryGetValue(rol, out var s) ? s : null;
    }

    /// <summary>Rol listesi boşsa herkes, yoksa listedeki roller ve yönetici.</summary>
    public bool RolIzinli(IEnumerable<string>? roller)
        => roller == null || !roller.Any() || Yonetici || (Girisli && roller.Contains(Rol));

    /// <summary>KVKK kısıtlı alanın değerini görebilir.</summary>
    public bool AlaniGorur(AlanTanim a) => !a.RolKisitli || Yonetici || (Girisli && a.GorenRoller?.Contains(Rol) == true);

    /// <summary>Kısıtlı alanı formda düzenleyebilir: düzenleyen rollerden biri (liste yoksa gören roller).
    /// Yeni kayıtta gören roller de ilk değeri yazabilir.</summary>
    public bool AlaniDuzenler(AlanTanim a, bool yeni)
    {
        if (!a.RolKisitli || Yonetici) return true;
        if (!AlaniGorur(a)) return false;
        // On an existing record DuzenleyenRoller falls back to GorenRoller when it is null; if
        // both are null, the answer is false.
        return yeni || (a.DuzenleyenRoller ?? a.GorenRoller)?.Contains(Rol) == true;
    }

    // ---- Kullanıcılar -----------------------------------------------------

    /// <summary>Pasifler dahil tüm kullanıcılar.</summary>
    public IEnumerable<Kayit> TumKullanicilar() => _app.Db.Satirlar($"SELECT {KullaniciSutunlari} FROM sistem_kullanici ORDER BY ad COLLATE NOCASE, id");

    /// <summary>Kullanıcı ekler (<paramref name="id"/> null) ya da günceller; id'yi döndürür. Yalnız yönetici.</summary>
    public long KullaniciKaydet(KullaniciBilgisi b, long? id)
    {
        if (!Yonetici) throw new Hata(YetkiYok);
        // A given id that matches no user fails at once, before any field checks.
        var mevcut = id is { } i ? Oku(i) ?? throw new Hata("Kullanıcı bulunamadı.") : null;
        var hatalar = new Dictionary<string, string>();
        if (string.IsNullOrWhiteSpace(b.Ad)) hatalar["ad"] = "Ad soyad yazın.";
        var ad = AdDenetle(b.KullaniciAdi, hatalar);
        // Skipped when the name is already invalid. Comparing with id lets a user keep their own
        // name; for a new user id is null, so any match counts as a duplicate.
        if (!hatalar.ContainsKey("kullanici_adi") && AdIleBul(ad) is { } ayni && ayni.Id != id)
            hatalar["kullanici_adi"] = "Bu kullanıcı adı kullanılıyor.";
        var eposta = (b.Eposta ?? "").Trim();
        if (eposta.Length > 0 && !EpostaGecerli(eposta)) hatalar["eposta"] = "Geçerli bir e-posta adresi yazın.";
        // Only the digits are kept: "+90 555 000 00 00" becomes 12 digits and passes. An empty
        // phone is allowed.
        var telefon = new string((b.Telefon ?? "").Where(char.IsDigit).ToArray());
        if (telefon.Length > 0 && telefon.Length is < 10 or > 13) hatalar["telefon"] = "Geçerli bir telefon numarası yazın.";
        if (string.IsNullOrEmpty(b.Rol) || !_app.Tanim.Roller.ContainsKey(b.Rol)) hatalar["rol"] = "Bir rol seçin.";
        // A password is required only for a new user; when editing, leaving it empty keeps the
        // stored hash (see the sifre key below).
        if (mevcut == null || !string.IsNullOrEmpty(b.Sifre)) SifreDenetle(b.Sifre ?? "", "sifre", hatalar);
        if (hatalar.Count > 0) throw new DogrulamaHatasi(hatalar);

        // The program must keep one active administrator who can log in.
        if (mevcut != null && mevcut.Metin("rol") == "yonetici" && mevcut.Tam("aktif") == 1 && (b.Rol != "yonetici" || !b.Aktif) && EtkinYoneticiSayisi() <= 1)
            throw new Hata("En az bir etkin yönetici kalmalıdır.");
        var degerler = new Dictionary<string, object?>
        {
            ["ad"] = b.Ad.Trim(), ["kullanici_adi"] = ad, ["eposta"] = eposta, ["telefon"] = telefon,
            ["rol"] = b.Rol, ["aktif"] = b.Aktif ? 1L : 0L,
        };
        // The sifre column is included only when a new password was typed, so an update without
        // one does not touch the stored hash.
        if (!string.IsNullOrEmpty(b.Sifre)) degerler["sifre"] = SifreOzeti(b.Sifre);
        long sonuc;
        if (mevcut == null)
        {
            // Creation time is set only on insert; updates keep the original value.
            degerler["olusturma"] = Db.Simdi();
            sonuc = _app.Db.Ekle("sistem_kullanici", degerler);
        }
        else
        {
            _app.Db.Guncelle("sistem_kullanici", mevcut.Id, degerler);
            sonuc = mevcut.Id;
            // When users edit their own account, the session row is refreshed so Rol and Yonetici
            // reflect the new role at once.
            if (KullaniciId == sonuc) _kullanici = Oku(sonuc);
        }
        _app.KayitEkle("ayar", null, null, "Kullanıcı " + (mevcut == null ? "eklendi: " : "güncellendi: ") + ad);
        return sonuc;
    }

    /// <summary>Kullanıcıyı siler; işlem geçmişindeki adı korunur. Kendini ve son etkin yöneticiyi silmez.</summary>
    public void KullaniciSil(long id)
    {
        if (!Yonetici) throw new Hata(YetkiYok);
        var k = Oku(id) ?? throw new Hata("Kullanıcı bulunamadı.");
        if (id == KullaniciId) throw new Hata("Kendi hesabınızı silemezsiniz.");
        // The count includes this user, so a result of 1 or less means they are the last active
        // administrator.
        if (k.Metin("rol") == "yonetici" && k.Tam("aktif") == 1 && EtkinYoneticiSayisi() <= 1)
            throw new Hata("En az bir etkin yönetici kalmalıdır.");
        _app.Db.Calistir("DELETE FROM sistem_kullanici WHERE id = @p0", id);
        _app.KayitEkle("ayar", null, null, "Kullanıcı silindi: " + k.Metin("kullanici_adi"));
    }

    /// <summary>Şifre sıfırlama kodundan sonra yöneticinin şifresini yeniler.</summary>
    public void SifreSifirla(string kullaniciAdi, string yeniSifre)
    {
        // Uses the same dotted/dotless-i tolerant name lookup as Giris; the history entry records
        // the normalized name.
        var id = AdIleBul(kullaniciAdi)?.Id ?? throw new Hata("Kullanıcı bulunamadı.");
        var hatalar = new Dictionary<string, string>();
        SifreDenetle(yeniSifre, "sifre", hatalar);
        if (hatalar.Count > 0) throw new DogrulamaHatasi(hatalar);
        _app.Db.Calistir("UPDATE sistem_kullanici SET sifre = @p0 WHERE id = @p1", SifreOzeti(yeniSifre), id);
        _app.KayitEkle("ayar", null, null, "Şifre sıfırlandı: " + Normal(kullaniciAdi));
    }

    /// <summary>Oturumdaki kullanıcının kendi şifresini değiştirir. Hata anahtarları "eski_sifre", "yeni_sifre".</summary>
    public void SifreDegistir(string eskiSifre, string yeniSifre)
    {
        if (KullaniciId is not { } id) throw new Hata("Oturum açık değil.");
        var hatalar = new Dictionary<string, string>();
        // The hash is read directly because the session row does not carry it. A missing value
        // becomes "", which never verifies.
        if (!SifreDogru(eskiSifre ?? "", _app.Db.DegerMetin("SELECT sifre FROM sistem_kullanici WHERE id = @p0", id) ?? ""))
            hatalar["eski_sifre"] = "Mevcut şifre hatalı.";
        // Both checks run before the throw, so the form can show both errors at once.
        SifreDenetle(yeniSifre ?? "", "yeni_sifre", hatalar);
        if (hatalar.Count > 0) throw new DogrulamaHatasi(hatalar);
        // yeniSifre cannot be null here, because SifreDenetle would have recorded an error for a
        // null or empty value.
        _app.Db.Calistir("UPDATE sistem_kullanici SET sifre = @p0 WHERE id = @p1", SifreOzeti(yeniSifre!), id);
        _app.KayitEkle("ayar", null, null, "Şifre değiştirildi");
    }

    /// <summary>Kurulumun ilk yöneticisi; yarım kalmış bir kurulumdan aynı adla kalan hesap güncellenir.</summary>
    internal long YoneticiOlustur(string ad, string kullaniciAdi, string sifre)
    {
        // No name or password checks run here. A matching existing row is overwritten with the
        // role, the active flag and the new hash, and keeps its olusturma.
        var kadi = Normal(kullaniciAdi);
        var degerler = new Dictionary<string, object?>
        {
            ["ad"] = ad, ["kullanici_adi"] = kadi, ["rol"] = "yonetici", ["aktif"] = 1L, ["sifre"] = SifreOzeti(sifre),
        };
        if (AdIleBul(kadi) is { } mevcut) { _app.Db.Guncelle("sistem_kullanici", mevcut.Id, degerler); return mevcut.Id; }
        degerler["olusturma"] = Db.Simdi();
        return _app.Db.Ekle("sistem_kullanici", degerler);
    }

    // ---- Kurallar ---------------------------------------------------------

    /// <summary>Kullanıcı adı küçük harfe (Türkçe) çevrilip saklanır ve öyle aranır.</summary>
    internal static string Normal(string? kullaniciAdi) => Tr.TrKucuk((kullaniciAdi ?? "").Trim());

    internal static string AdDenetle(string? kullaniciAdi, Dictionary<string, string> hatalar)
    {
        // The normalized name is returned even when it is invalid; callers must check hatalar
        // before using it. The 50-character limit applies after trimming and lowercasing.
        var ad = Normal(kullaniciAdi);
        if (ad.Length == 0) hatalar["kullanici_adi"] = "Kullanıcı adı yazın.";
        else if (ad.Length > 50 || !ad.All(c => char.IsLetterOrDigit(c) || c is '.' or '-' or '_'))
            hatalar["kullanici_adi"] = "Kullanıcı adında yalnız harf, rakam, nokta ve tire olabilir.";
        return ad;
    }

    internal static void SifreDenetle(string? sifre, string anahtar, Dictionary<string, string> hatalar)
    {
        // "parola12" passes; "12345678" fails because it has no letter. Letters and digits are
        // judged by Unicode categories.
        if (string.IsNullOrEmpty(sifre)) hatalar[anahtar] = "Şifre yazın.";
        else if (sifre.Length < 8 || !sifre.Any(char.IsLetter) || !sifre.Any(char.IsDigit))
            hatalar[anahtar] = "Şifre en az 8 karakter olmalı; harf ve rakam içermeli.";
    }

    private static bool EpostaGecerli(string e)
    {
        int at = e.IndexOf('@');
        return at > 0 && at == e.LastIndexOf('@') && e.IndexOf('.', at) > at + 1 && !e.EndsWith('.') && !e.Any(char.IsWhiteSpace);
    }

    /// <summary>
    /// Affects only new hashes: SifreDogru reads the count stored in each hash.
    /// </summary>
    private const int Tekrar = 100_000;

    /// <summary>"pbkdf2$tekrar$tuz$özet" (SHA-256, base64).</summary>
    internal static string SifreOzeti(string sifre)
    {
        var tuz = RandomNumberGenerator.GetBytes(16);
        var ozet = Rfc2898DeriveBytes.Pbkdf2(sifre, tuz, Tekrar, HashAlgorithmName.SHA256, 32);
        // Example shape: pbkdf2$100000$<16-byte salt>$<32-byte key>, each part base64.
        return $"pbkdf2${Tekrar}${Convert.ToBase64String(tuz)}${Convert.ToBase64String(ozet)}";
    }

    internal static bool SifreDogru(string sifre, string kayitli)
    {
        var p = kayitli.Split('$');
        // A malformed stored value returns false instead of throwing.
        if (p.Length != 4 || p[0] != "pbkdf2" || !int.TryParse(p[1], out var tekrar)) return false;
        try
        {
            var tuz = Convert.FromBase64String(p[2]);
            var beklenen = Convert.FromBase64String(p[3]);
            // The key is derived at the stored hash's length, so hashes with other lengths or
            // counts still verify.
            var ozet = Rfc2898DeriveBytes.Pbkdf2(sifre, tuz, tekrar, HashAlgorithmName.SHA256, beklenen.Length);
            // FixedTimeEquals compares every byte, so the time taken does not show where the first
            // difference is.
            return CryptographicOperations.FixedTimeEquals(ozet, beklenen);
        }
        catch (FormatException) { return false; }
    }

    /// <summary>Adı büyük/küçük harf (ı/i dahil) gözetmeden eşleşen kullanıcı; kullanıcı tablosu küçüktür.</summary>
    private Kayit? AdIleBul(string? kullaniciAdi)
    {
        // Turning ı into i after lowercasing makes names that differ only in dotted or dotless i
        // compare equal.
        static string Anahtar(string? ad) => Normal(ad).Replace('ı', 'i');
        var aranan = Anahtar(kullaniciAdi);
        // Every user row is loaded and matched in memory; with no ORDER BY, the first match in
        // query order wins if two names are equal after normalization.
        return _app.Db.Satirlar("SELECT id, kullanici_adi, aktif, sifre FROM sistem_kullanici").FirstOrDefault(k => Anahtar(k.Metin("kullanici_adi")) == aranan);
    }

    /// <summary>
    /// Returns null for an unknown id; callers turn that into "Kullanıcı bulunamadı."
    /// </summary>
    private Kayit? Oku(long id) => _app.Db.Satir($"SELECT {KullaniciSutunlari} FROM sistem_kullanici WHERE id = @p0", id);

    /// <summary>
    /// Counts the stored rows, including the user being changed or deleted.
    /// </summary>
    private long EtkinYoneticiSayisi() => _app.Db.DegerTam("SELECT COUNT(*) FROM sistem_kullanici WHERE rol = 'yonetici' AND aktif = 1");

}
