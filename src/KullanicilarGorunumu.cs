/*
 * Provides the user management screen, which only administrators can use: a user table with a "new
 * user" button, a read-only role permission matrix, and an edit form on the right. Each selection
 * in the table rebuilds the form for that record. Saves and deletes go through `_app.Kimlik`, then
 * Yenile rebuilds the rows and restores the selection by Id. The form's save closure reads
 * `_duzenlenen` when it is clicked, so the form and that field must be set together by
 * FormuGoster.
 */
namespace ALMERO.Arayuz;

using System.Windows;
using System.Windows.Controls;
using ALMERO.Belge;
using ALMERO.Veri;
using static ALMERO.Arayuz.Ui;

/// <summary>
/// One table row built by Yenile; the text and colour fields are already formatted for display, and
/// Kayit keeps the source record for the form.
/// </summary>
public sealed class KullaniciSatiri {
    public required Kayit Kayit { get; init; }
    public long Id => Kayit.Id;
    public required string Ad { get; init; }
    public required string KullaniciAdi { get; init; }
    public required string Rol { get; init; }
    public required string RolRengi { get; init; }
    public required string Eposta { get; init; }
    public required string SonGiris { get; init; }
    public required string Durum { get; init; }
    public required string DurumRengi { get; init; }
}

public sealed class KullanicilarGorunumu : UserControl, IYenilenebilir {
    private readonly Uygulama _app;
    private readonly DataGrid _tablo = new();
    private readonly ContentControl _form = new() { Focusable = false };
    /// <summary>
    /// Id of the user the form is editing; null means the form creates a new user.
    /// </summary>
    private long? _duzenlenen;

    public KullanicilarGorunumu(Uygulama app) {
        _app = app;
        // Non-administrators get only a lock message; the table and form are never built, and
        // Yenile returns early for them too.
        if (!app.Kimlik.Yonetici) {
            Content = Sayfa(Kart(Bos("Kullanıcıları yalnız yönetici yönetebilir.", "kilit")));
            return;
        }
        _tablo.Columns.Add(Sutun.Metin("Ad soyad", nameof(KullaniciSatiri.Ad), "1.6*", 150, true));
        _tablo.Columns.Add(Sutun.Metin("Kullanıcı adı", nameof(KullaniciSatiri.KullaniciAdi), "1.1*", 110));
        _tablo.Columns.Add(Sutun.Rozet("Rol", nameof(KullaniciSatiri.Rol), nameof(KullaniciSatiri.RolRengi), "Auto", 120));
        _tablo.Columns.Add(Sutun.Metin("E-posta", nameof(KullaniciSatiri.Eposta), "1.4*", 130, false, true));
        _tablo.Columns.Add(Sutun.Metin("Son giriş", nameof(KullaniciSatiri.SonGiris), "130", 120));
        _tablo.Columns.Add(Sutun.Rozet("Durum", nameof(KullaniciSatiri.Durum), nameof(KullaniciSatiri.DurumRengi), "Auto", 90));
        // Clearing the selection passes no KullaniciSatiri, so the form stays as it is instead of
        // resetting.
        _tablo.SelectionChanged += (_, _) => { if (_tablo.SelectedItem is KullaniciSatiri s) FormuGoster(s.Kayit); };

        // Clearing the selection first fires SelectionChanged with null, which does nothing, and
        // then an empty form is shown.
        var yeni = Buton("Yeni Kullanıcı", "ana", "kullanici_ekle", () => { _tablo.SelectedItem = null; FormuGoster(null); });
        yeni.HorizontalAlignment = HorizontalAlignment.Left;
        var sol = new Grid();
        sol.RowDefinitions.Add(new() { Height = GridLength.Auto });
        sol.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star), MinHeight = 220 });
        sol.RowDefinitions.Add(new() { Height = GridLength.Auto });
        sol.Children.Add(yeni);
        _tablo.Margin = new(0, 12, 0, 16);
        Grid.SetRow(_tablo, 1); sol.Children.Add(_tablo);
        var yetkiKart = YetkiKarti(); Grid.SetRow(yetkiKart, 2); sol.Children.Add(yetkiKart);

        var ana = new Grid { Margin = new(26, 20, 26, 22) };
        ana.ColumnDefinitions.Add(new());
        ana.ColumnDefinitions.Add(new() { Width = new GridLength(18) });
        // Fixed 380-pixel column for the form, separated from the table by an 18-pixel gap.
        ana.ColumnDefinitions.Add(new() { Width = new GridLength(380) });
        ana.Children.Add(sol);
        var kaydirici = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _form, Focusable = false };
        Grid.SetColumn(kaydirici, 2); ana.Children.Add(kaydirici);
        Content = ana;
        Yenile();
        FormuGoster(null);
    }

    public void Yenile() {
        if (!_app.Kimlik.Yonetici) return;
        // Rows are recreated on each refresh, so the selection is remembered by Id rather than by
        // object.
        var secili = (_tablo.SelectedItem as KullaniciSatiri)?.Id;
        var liste = _app.Kimlik.TumKullanicilar().Select(k => new KullaniciSatiri {
            Kayit = k, Ad = k.Metin("ad"), KullaniciAdi = k.Metin("kullanici_adi"),
            Rol = _app.Kimlik.RolAdi(k.Metin("rol")),
            RolRengi = k.Metin("rol") == "yonetici" ? "mavi" : "mor",
            Eposta = k.Metin("eposta"),
            SonGiris = k.Var("son_giris") ? Tr.TarihSaatBicim(k["son_giris"]) : "—",
            Durum = k.Tam("aktif") == 1 ? "Aktif" : "Pasif",
            DurumRengi = k.Tam("aktif") == 1 ? "yesil" : "gri",
        }).ToList();
        _tablo.ItemsSource = liste;
        // Reselecting the row fires SelectionChanged, which rebuilds the form from the fresh
        // record and discards unsaved edits; if the user no longer exists, nothing is selected.
        if (secili is { } s) _tablo.SelectedItem = liste.FirstOrDefault(x => x.Id == s);
    }

    /// <summary>
    /// Builds new input controls on every call; a null record means "new user".
    /// </summary>
    private void FormuGoster(Kayit? k) {
        _duzenlenen = k?.Id;
        var ad = Metin("Ad soyad", k?.Metin("ad"), alan: "ad", zorunlu: true);
        var kadi = Metin("Kullanıcı adı", k?.Metin("kullanici_adi"), yer: "ör. ayse.kaya", zorunlu: true, ipucu: "Giriş ekranında yazılır (harf, rakam, nokta, tire).", alan: "kullanici_adi");
        var eposta = Metin("E-posta", k?.Metin("eposta"), alan: "eposta");
        var tel = Metin("Telefon", k == null ? null : Tr.TelefonBicim(k.Metin("telefon")), alan: "telefon");
        // A new user defaults to the second role key in Roller; with fewer than two roles it falls
        // back to "yonetici".
        var rol = Secim("Rol", _app.Tanim.Roller.Select(kv => new SecimOgesi(kv.Key, kv.Value)), k?.Metin("rol") ?? _app.Tanim.Roller.Keys.Skip(1).FirstOrDefault() ?? "yonetici", alan: "rol");
        // The password is required only when creating; when editing, an empty value is passed to
        // KullaniciKaydet.
        var sifre = Sifre(k == null ? "Şifre" : "Yeni şifre", zorunlu: k == null,
            ipucu: k == null ? "En az 8 karakter; harf ve rakam içermeli." : "Değiştirmek istemiyorsanız boş bırakın.", alan: "sifre");
        var aktif = Anahtar("Aktif (giriş yapabilir)", k == null || k.Tam("aktif") == 1);
        var alanlar = new GirdiAlani[] { ad, kadi, eposta, tel, rol, sifre };
        var butonlar = new List<UIElement> { Buton("Kaydet", "ana", "kaydet", () => {
            foreach (var a in alanlar) a.HataGoster(null);
            try {
                var id = _app.Kimlik.KullaniciKaydet(new Veri.KullaniciBilgisi {
                    Ad = ad.Deger, KullaniciAdi = kadi.Deger, Eposta = eposta.Deger, Telefon = tel.Deger,
                    Rol = rol.SeciliDeger ?? "", Aktif = aktif.Deger, Sifre = sifre.Deger
                }, _duzenlenen);
                Bildirim.Basari(_duzenlenen == null ? "Kullanıcı eklendi" : "Kullanıcı güncellendi", ad.Deger);
                Yenile();
                // Selecting the saved row by the returned id reloads the form with that record, so
                // a new user switches the form into edit mode.
                _tablo.SelectedItem = _tablo.Items.OfType<KullaniciSatiri>().FirstOrDefault(s => s.Id == id);
            } catch (DogrulamaHatasi h) {
                // Each validation message goes to the input whose key matches; keys with no
                // matching input, such as the active switch, are dropped.
                foreach (var (alan, mesaj) in h.Hatalar) alanlar.FirstOrDefault(a => a.Anahtar == alan)?.HataGoster(mesaj);
            } catch (Hata er) { Ileti.Uyari(er.Message); }
        }) };
        // Delete is offered only for existing users.
        if (k != null)
            butonlar.Add(Buton("Sil", "tehlike", "sil", () => {
                if (!Ileti.SilmeOnayi(k.Metin("ad"), "Kullanıcının işlem geçmişi korunur.")) return;
                // After deleting, the table is refreshed and the form resets to a new, empty user.
                try { _app.Kimlik.KullaniciSil(k.Id); Bildirim.Basari("Kullanıcı silindi", k.Metin("ad")); Yenile(); FormuGoster(null); }
                catch (Hata er) { Ileti.Uyari(er.Message); }
            }));
        _form.Content = Kart(Dikey(12, [ad, kadi, eposta, tel, rol, sifre, aktif, Yatay(butonlar.ToArray())]),
            k == null ? "Yeni kullanıcı" : "Kullanıcıyı düzenle", null, k == null ? "Programa giriş yapabilecek kişi" : k.Metin("kullanici_adi"));
    }

    /// <summary>Varlık tanımından üretilen yetki matrisi (read-only özet).</summary>
    private UIElement YetkiKarti() {
        // The administrator role is left out of the matrix because the footnote says it has full
        // access.
        var roller = _app.Tanim.Roller.Where(r => r.Key != "yonetici").ToList();
        // If only the administrator role exists, a note replaces the table.
        if (roller.Count == 0) return Kart(Ipucu("Bu programda yalnız yönetici rolü var; tüm kullanıcılar her ekranı görür."), "Yetki seviyeleri");
        var sutunlar = new List<TabloSutunu> { new("Kayıt türü", false, "1.6*") };
        sutunlar.AddRange(roller.Select(r => new TabloSutunu(r.Value, false, "*")));
        // Only entities whose KalemUst is null and that are not hidden get a row. The card is
        // built once in the constructor, so Yenile does not update it.
        var satirlar = _app.Tanim.Varliklar.Values.Where(v => v.KalemUst == null && !v.Gizli).Select(v => {
            var h = new List<object?> { v.Baslik };
            foreach (var (anahtar, _) in roller) {
                var seviye = _app.Kimlik.RolSeviyesi(anahtar, v.Anahtar);
                // Any level other than "tam", "yaz" or "oku" is shown as a red "Yok".
                h.Add(Rozet(seviye switch { "tam" => "Tam", "yaz" => "Yazma", "oku" => "Okuma", _ => "Yok" },
                                seviye switch { "tam" => "yesil", "yaz" => "mavi", "oku" => "gri", _ => "kirmizi" }));
            }
            // The cast makes each row fit the row type that Tablo expects.
            return (IEnumerable<object?>)h;
        }).ToList();
        return Kart(Tablo(sutunlar, satirlar, null, null, "Kayıt türü yok.", true), "Yetki seviyeleri", null,
            "Yönetici her şeye yetkilidir. Okuma: görür · Yazma: ekler/düzenler · Tam: siler.");
    }
}
