namespace ALMERO.Veri;

/// <summary>Ürünün markası: ad, ürün kodu, renk, sürüm ve giriş ekranı maddeleri.</summary>
public sealed class Marka
{
    /// <summary>Görünen ürün adı.</summary>
    public string Ad { get; init; } = "";
    /// <summary>Dosya adlarına uygun ad (veri klasörü, örnek kurulum).</summary>
    public string AsciiAd { get; init; } = "";
    /// <summary>Lisans ve güncellemenin ürün kodu.</summary>
    public string UrunKodu { get; init; } = "";
    /// <summary>Sektör adı, örneğin "Oto Servis".</summary>
    public string? Sektor { get; init; }
    /// <summary>Giriş ekranının başlık cümlesi.</summary>
    public string? Slogan { get; init; }
    /// <summary>Vurgu rengi, "#RRGGBB".</summary>
    public string Renk { get; init; } = "#2563EB";
    /// <summary>Marka simgesi.</summary>
    public string Ikon { get; init; } = "kutu";
    /// <summary>Sürüm, "1.4.2" biçiminde.</summary>
    public string Surum { get; init; } = "1.0.0";
    /// <summary>Destek sayfasının adresi.</summary>
    public string? DestekAdresi { get; init; }
    /// <summary>Giriş ekranı maddeleri; "ikon|metin" ya da yalnız metin.</summary>
    public IReadOnlyList<string?> GirisMaddeleri { get; init; } = [];
}

/// <summary>Bir sektörün bütün tanımı (<c>tanim.json</c>): varlıklar, sayfalar, raporlar, belgeler, pano, menü.</summary>
public sealed class ProgramTanimi
{
    /// <summary>Marka.</summary>
    public required Marka Marka { get; init; }
    /// <summary>Varsayılan firma adı.</summary>
    public string Ad { get; init; } = "";
    /// <summary>Belgelerin vurgu rengi, "#RRGGBB".</summary>
    public string Renk { get; init; } = "#2563EB";
    /// <summary>Roller (anahtar → ad), tanım sırasıyla; ilki her zaman <c>yonetici</c>.</summary>
    public IReadOnlyDictionary<string, string> Roller { get; init; } = new OrderedDictionary<string, string>();
    /// <summary>Varlıklar, tanım sırasıyla.</summary>
    public IReadOnlyDictionary<string, VarlikTanim> Varliklar { get; init; } = new OrderedDictionary<string, VarlikTanim>();
    /// <summary>Özel sayfalar.</summary>
    public IReadOnlyDictionary<string, SayfaTanim> Sayfalar { get; init; } = new OrderedDictionary<string, SayfaTanim>();
    /// <summary>Raporlar.</summary>
    public IReadOnlyDictionary<string, RaporTanim> Raporlar { get; init; } = new OrderedDictionary<string, RaporTanim>();
    /// <summary>Belgeler (yazdırılabilir çıktılar).</summary>
    public IReadOnlyDictionary<string, BelgeTanim> Belgeler { get; init; } = new OrderedDictionary<string, BelgeTanim>();
    /// <summary>Pano öğeleri; <see cref="PanoOgesi.Sira"/> listedeki yeridir.</summary>
    public IReadOnlyList<PanoOgesi> Pano { get; init; } = [];
    /// <summary>Yan menü grupları.</summary>
    public IReadOnlyList<MenuGrubu> Menu { get; init; } = [];
}

/// <summary>Varlık (kayıt türü); anahtarı aynı zamanda tablo adıdır.</summary>
public sealed class VarlikTanim
{
    /// <summary>Anahtar.</summary>
    public string Anahtar { get; init; } = "";
    /// <summary>Çoğul başlık, "Müşteriler".</summary>
    public string Baslik { get; init; } = "";
    /// <summary>Tekil ad, "Müşteri".</summary>
    public string Tekil { get; init; } = "";
    /// <summary>Sayfa alt başlığı; yoksa "".</summary>
    public string Aciklama { get; init; } = "";
    /// <summary>Simge adı.</summary>
    public string Ikon { get; init; } = "belge";
    /// <summary>Yeni kayıt düğmesinin metni, "Yeni müşteri".</summary>
    public string YeniMetni { get; init; } = "";
    /// <summary>Alanlar, tanım sırasıyla.</summary>
    public IReadOnlyDictionary<string, AlanTanim> Alanlar { get; init; } = new OrderedDictionary<string, AlanTanim>();
    /// <summary>Listede gösterilen alanlar (hepsi <see cref="Alanlar"/>'da vardır).</summary>
    public IReadOnlyList<string> ListeAlanlari { get; init; } = [];
    /// <summary>Metin aramasının baktığı alanlar.</summary>
    public IReadOnlyList<string> AraAlanlari { get; init; } = [];
    /// <summary>Süzgeç çubuğundaki alanlar.</summary>
    public IReadOnlyList<string> Filtreler { get; init; } = [];
    /// <summary>Listenin bir sayfadaki kayıt sayısı.</summary>
    public int SayfaBasina { get; init; } = 50;
    /// <summary>Yeni kayıt, düzenleme ve içe aktarma yok.</summary>
    public bool SaltOkunur { get; init; }
    /// <summary>Kayıtları silinemez.</summary>
    public bool Silinemez { get; init; }
    /// <summary>Kayıt dökümü yazdırılabilir.</summary>
    public bool Yazdir { get; init; } = true;
    /// <summary>Rol matrisinde gösterilmez.</summary>
    public bool Gizli { get; init; }
    /// <summary>Kalemleri (satırları) varsa tanımı.</summary>
    public KalemTanim? Kalemler { get; init; }
    /// <summary>Kalem varlığıysa üst varlığın anahtarı (yükleyici doldurur).</summary>
    public string? KalemUst { get; internal set; }
    /// <summary>Kalem varlığıysa üst kaydın kimliğini tutan alan (yükleyici doldurur).</summary>
    public string? KalemBaglanti { get; internal set; }
    /// <summary>Kayıt işlemleri (detay düğmeleri).</summary>
    public IReadOnlyList<IslemTanim> Islemler { get; init; } = [];
    /// <summary>Rol → erişim seviyesi ("tam", "yaz", "oku"); listede olmayan rolün erişimi yoktur.
    /// <c>yonetici</c> her zaman "tam"dır.</summary>
    public IReadOnlyDictionary<string, string> Yetkiler { get; init; } = new OrderedDictionary<string, string>();
    /// <summary>Görünen ad şablonu, "{ad} {soyad}"; yoksa ilk liste alanı.</summary>
    public string? GorunumSablonu { get; init; }
    /// <summary>Satır rengini veren seçim alanı (renkleri <see cref="AlanTanim.Renkler"/>'den).</summary>
    public string? SatirRengiAlani { get; init; }
    /// <summary>Varsayılan sıralama: alan anahtarı, azalan için başında "-"; yoksa en yeni kayıt önce.</summary>
    public string? Siralama { get; init; }
    /// <summary>Hızlı oluşturma listesinde (pano, menü) yer alır.</summary>
    public bool Hizli { get; init; }

    /// <summary>Alan; bilinmeyen anahtar için null.</summary>
    public AlanTanim? Alan(string anahtar) => Alanlar.TryGetValue(anahtar, out var a) ? a : null;
}

/// <summary>Alan tanımı; anahtarı aynı zamanda sütun adıdır. Bazı üyeleri form, bir kopyada değiştirir.</summary>
public sealed class AlanTanim
{
    /// <summary>Anahtar.</summary>
    public string Anahtar { get; init; } = "";
    /// <summary>Görünen ad.</summary>
    public string Etiket { get; set; } = "";
    /// <summary>Tür: metin, uzunmetin, sayi, para, ondalik, yuzde, tarih, tarihsaat, saat, evethayir, secim,
    /// coklusecim, kullanici, iliski, dosya, resim, renk, telefon, eposta, url, iban, tckn, vkn, vkn_tckn,
    /// plaka, otomatik_no.</summary>
    public string Tip { get; set; } = "metin";
    /// <summary>Seçenekler (değer → etiket), tanım sırasıyla.</summary>
    public OrderedDictionary<string, string>? Secenekler { get; set; }
    /// <summary>Seçenek renkleri (değer → renk adı).</summary>
    public IReadOnlyDictionary<string, string>? Renkler { get; init; }
    /// <summary>Boş seçeneğin metni.</summary>
    public string? BosSecenek { get; init; }
    /// <summary>İlişkinin hedef varlığı.</summary>
    public string? Varlik { get; init; }
    /// <summary>İlişki seçeneklerini daraltan koşul.</summary>
    public Kosul? IliskiKosul { get; init; }
    /// <summary>İlişki seçilince kopyalanan değerler (kendi alanı → seçilen kaydın alanı).</summary>
    public IReadOnlyDictionary<string, string>? Doldur { get; init; }
    /// <summary>Hesap formülü, "miktar * birim_fiyat".</summary>
    public string? Formul { get; init; }
    /// <summary>Kalem toplamından beslenirse kalem alanının anahtarı (yükleyici <see cref="KalemTanim.Toplamlar"/>'dan doldurur).</summary>
    public string? ToplamKaynak { get; internal set; }
    /// <summary>Alan yalnız bu koşul tutunca görünür.</summary>
    public Kosul? GosterEger { get; init; }
    /// <summary>Varsayılan değer ("bugun" bugünün tarihi); <see cref="FnIsareti"/> ise <see cref="Davranis.VarsayilanFn"/>'den gelir.</summary>
    public object? Varsayilan { get; init; }
    /// <summary>Alanın varlığı (yükleyici doldurur).</summary>
    public string? SahipVarlik { get; internal set; }
    /// <summary>Birim, "kg".</summary>
    public string? Birim { get; init; }
    /// <summary>Para simgesi; yoksa "₺".</summary>
    public string? Simge { get; init; }
    /// <summary>Para biriminin tutulduğu alan.</summary>
    public string? DovizAlani { get; init; }
    /// <summary>Tanımda yazılan ondalık basamak.</summary>
    public int? Basamak { get; init; }
    /// <summary>Geçerli ondalık basamak: sayi 0, para 2, yoksa <see cref="Basamak"/> ya da 2.</summary>
    public int EtkinBasamak => Tip switch { "sayi" => 0, "para" => 2, _ => Math.Clamp(Basamak ?? 2, 0, 10) };
    /// <summary>Binlik ayracı gösterilir.</summary>
    public bool BinlikAyrac { get; init; } = true;
    /// <summary>En küçük değer.</summary>
    public decimal? Min { get; init; }
    /// <summary>En büyük değer.</summary>
    public decimal? Max { get; init; }
    /// <summary>Uzun metnin satır sayısı.</summary>
    public int? Satir { get; init; }
    /// <summary>En fazla uzunluk; 0 sınırsız.</summary>
    public int? Uzunluk { get; init; }
    /// <summary>Form genişliği: tam, ucte, ceyrek, ikiucte.</summary>
    public string? Genislik { get; init; }
    /// <summary>Evet/hayır kutusunun metni.</summary>
    public string? OnayMetni { get; init; }
    /// <summary>Evet/hayır alanında etiket de gösterilir.</summary>
    public bool EtiketGoster { get; init; }
    /// <summary>Metin alanının önerileri.</summary>
    public IReadOnlyList<string>? Oneriler { get; init; }
    /// <summary>Boş alandaki yer tutucu metin.</summary>
    public string? YerTutucu { get; init; }
    /// <summary>Yardım metni.</summary>
    public string? Yardim { get; set; }
    /// <summary>Boş bırakılamaz.</summary>
    public bool Zorunlu { get; set; }
    /// <summary>Elle salt okunur.</summary>
    public bool SaltOkunur { get; set; }
    /// <summary>Saklanan sütunu yok; sıralanmaz, toplanmaz.</summary>
    public bool Sanal { get; init; }
    /// <summary>Listenin toplam satırında toplanır.</summary>
    public bool Toplam { get; init; }
    /// <summary>KVKK: görmek ve düzenlemek <see cref="GorenRoller"/>/<see cref="DuzenleyenRoller"/>'e bağlı.</summary>
    public bool RolKisitli { get; init; }
    /// <summary>KVKK: alanı görebilen roller (yönetici her zaman).</summary>
    public IReadOnlyList<string>? GorenRoller { get; init; }
    /// <summary>KVKK: alanı düzenleyebilen roller (yönetici her zaman).</summary>
    public IReadOnlyList<string>? DuzenleyenRoller { get; init; }
    /// <summary>Form grubu ve detay bölümü başlığı.</summary>
    public string? Grup { get; init; }
    /// <summary>Tarih alanı hatırlatma üretir.</summary>
    public bool Hatirlatma { get; init; }
    /// <summary>Hatırlatmanın etiketi, "Vade"; yoksa alan etiketi.</summary>
    public string? HatirlatmaEtiketi { get; init; }
    /// <summary>Hatırlatma yalnız bu koşulu tutan kayıtlar için.</summary>
    public Kosul? HatirlatmaKosul { get; init; }
    /// <summary>Tarih alanı ajandada gösterilir.</summary>
    public bool Takvim { get; init; }
    /// <summary>Dosya alanının izinli uzantıları (noktasız); null ise belge süzgeci.</summary>
    public IReadOnlyList<string>? Uzantilar { get; init; }
    /// <summary>Otomatik numara kalıbı, "FT-{yil}-{sira:0000}".</summary>
    public string? NoBicimi { get; init; }
    /// <summary>Değer varlık içinde tekil olmalı.</summary>
    public bool Benzersiz { get; init; }

    /// <summary>Formda salt okunur: elle salt okunur, formüllü ya da kalem toplamından beslenen.</summary>
    public bool FormdaSaltOkunur => SaltOkunur || Formul is not null || ToplamKaynak is not null;
    /// <summary>Formdan kaydedilmeye gönderilir.</summary>
    public bool FormdaDuzenlenir => !FormdaSaltOkunur && !Sanal;
    /// <summary>Sayısal tür (sayi, para, ondalik, yuzde).</summary>
    public bool Sayisal => Tip is "sayi" or "para" or "ondalik" or "yuzde";

    /// <summary>Bağımsız kopya (form kısıtlamaları için).</summary>
    public AlanTanim Kopya() => (AlanTanim)MemberwiseClone();
}

/// <summary>Kalem (satır) tanımı: kalem varlığı ve üst kayda yazılan toplamlar.</summary>
public sealed class KalemTanim
{
    /// <summary>Kalem varlığının anahtarı.</summary>
    public string Varlik { get; init; } = "";
    /// <summary>Başlık.</summary>
    public string Baslik { get; init; } = "Kalemler";
    /// <summary>En az satır sayısı.</summary>
    public int EnAz { get; init; }
    /// <summary>Üst alan → toplanan kalem alanı.</summary>
    public IReadOnlyDictionary<string, string> Toplamlar { get; init; } = new OrderedDictionary<string, string>();
    /// <summary>Kalemde üst kaydın kimliğini tutan alan.</summary>
    public string Baglanti { get; init; } = "";
}

/// <summary>Özel sayfa; içeriği <see cref="Davranis.SayfaFn"/>'den gelir.</summary>
public sealed class SayfaTanim
{
    /// <summary>Anahtar.</summary>
    public string Anahtar { get; init; } = "";
    /// <summary>Başlık.</summary>
    public string Baslik { get; init; } = "";
    /// <summary>Açıklama; yoksa "".</summary>
    public string Aciklama { get; init; } = "";
    /// <summary>Simge adı.</summary>
    public string Ikon { get; init; } = "belge";
    /// <summary>Sayfayı açabilen roller; null ya da boş herkes.</summary>
    public IReadOnlyList<string>? Roller { get; init; }
}

/// <summary>Rapor: bir varlığın kayıtlarını gruplayıp ölçer, ya da <see cref="Ozel"/> ise işlevi çalıştırır.</summary>
public sealed class RaporTanim
{
    /// <summary>Anahtar.</summary>
    public string Anahtar { get; init; } = "";
    /// <summary>Başlık.</summary>
    public string Baslik { get; init; } = "";
    /// <summary>Açıklama; yoksa "".</summary>
    public string Aciklama { get; init; } = "";
    /// <summary>Simge adı.</summary>
    public string Ikon { get; init; } = "grafik";
    /// <summary>İçeriği <see cref="Davranis.RaporFn"/>'den gelir.</summary>
    public bool Ozel { get; init; }
    /// <summary>Çubuk grafik gösterilir.</summary>
    public bool Grafik { get; init; }
    /// <summary>Varlık anahtarı.</summary>
    public string? Varlik { get; init; }
    /// <summary>Gruplama: alan anahtarı, tarih alanı için "alan:ay" / "alan:gun" / "alan:yil".</summary>
    public string? Grup { get; init; }
    /// <summary>Dönem süzgecinin tarih alanı.</summary>
    public string? TarihAlani { get; init; }
    /// <summary>Varsayılan dönem: bu_ay, bu_yil, son_30_gun, son_12_ay, tumu.</summary>
    public string? Donem { get; init; }
    /// <summary>Ölçümler.</summary>
    public IReadOnlyList<RaporOlcum> Olcumler { get; init; } = [];
    /// <summary>Raporu görebilen roller; null ya da boş herkes.</summary>
    public IReadOnlyList<string>? Roller { get; init; }
    /// <summary>Kayıtları süzen koşul.</summary>
    public Kosul Kosul { get; init; } = new();
}

/// <summary>Rapor ölçümü: <c>say</c>, <c>topla</c>, <c>ortalama</c>, <c>en_az</c>, <c>en_cok</c>.</summary>
public sealed record RaporOlcum(string Islem, string Alan, string Etiket);

/// <summary>Belge (PDF çıktısı); üretici <see cref="Davranis.BelgeFn"/>'dir.</summary>
public sealed class BelgeTanim
{
    /// <summary>Anahtar.</summary>
    public string Anahtar { get; init; } = "";
    /// <summary>Başlık.</summary>
    public string Baslik { get; init; } = "";
    /// <summary>Varlık anahtarı.</summary>
    public string Varlik { get; init; } = "";
    /// <summary>Belgeyi üretebilen roller; null ya da boş herkes.</summary>
    public IReadOnlyList<string>? Roller { get; init; }
}

/// <summary>Pano öğesi: sayı kutucuğu (<c>sayi</c>) ya da kart (<c>grafik</c>, <c>liste</c>, <c>ozel</c>).</summary>
public sealed class PanoOgesi
{
    /// <summary>Listedeki yeri (0'dan); <see cref="Davranis.PanoOzelFn"/>'in anahtarı.</summary>
    public int Sira { get; init; }
    /// <summary>Tür.</summary>
    public string Tip { get; init; } = "sayi";
    /// <summary>Başlık.</summary>
    public string Baslik { get; init; } = "";
    /// <summary>Varlık anahtarı.</summary>
    public string? Varlik { get; init; }
    /// <summary>Toplanan alan (<c>topla</c>) ya da grafik değeri.</summary>
    public string? Alan { get; init; }
    /// <summary>"say" ya da "topla".</summary>
    public string Islem { get; init; } = "say";
    /// <summary>"para" ya da sayı.</summary>
    public string? Bicim { get; init; }
    /// <summary>Simge adı.</summary>
    public string? Ikon { get; init; }
    /// <summary>Renk adı.</summary>
    public string? Renk { get; init; }
    /// <summary>Alt satır metni.</summary>
    public string? Alt { get; init; }
    /// <summary>"tam" ise kart tam genişliktedir.</summary>
    public string? Genislik { get; init; }
    /// <summary>Kayıtları süzen koşul.</summary>
    public Kosul Kosul { get; init; } = new();
    /// <summary>İçeriği <see cref="Davranis.PanoOzelFn"/>'den gelir.</summary>
    public FnIsareti? Fn { get; init; }
    /// <summary>Liste kartının sütunları.</summary>
    public IReadOnlyList<string>? Sutunlar { get; init; }
    /// <summary>Liste kartının satır sayısı.</summary>
    public int Limit { get; init; } = 5;
    /// <summary>Grafik kartının (aylık seri) ve liste sıralamasının tarih alanı.</summary>
    public string? TarihAlani { get; init; }
    /// <summary>Grafik kartının ay sayısı.</summary>
    public int Aylar { get; init; } = 6;
}

/// <summary>Kayıt işlemi: özel sayfa açar ya da bağlantı açar.</summary>
public sealed class IslemTanim
{
    /// <summary>Görünen ad.</summary>
    public string Etiket { get; init; } = "";
    /// <summary>Simge adı.</summary>
    public string? Ikon { get; init; }
    /// <summary>ana, tehlike, basari, hayalet; yoksa ikincil.</summary>
    public string? Tur { get; init; }
    /// <summary>Açılan özel sayfa.</summary>
    public string? Sayfa { get; init; }
    /// <summary>Sayfaya ek parametreler.</summary>
    public IReadOnlyDictionary<string, object?>? Parametre { get; init; }
    /// <summary>Açılan adres; "{alan}" yer tutucuları kayıttan doldurulur.</summary>
    public string? Url { get; init; }
    /// <summary>İşlem yalnız bu koşulu tutan kayıtlarda görünür.</summary>
    public Kosul? Kosul { get; init; }
    /// <summary>İşlemi görebilen roller; null ya da boş herkes.</summary>
    public IReadOnlyList<string>? Roller { get; init; }
}

/// <summary>Menü grubu.</summary>
public sealed class MenuGrubu
{
    /// <summary>Grup başlığı.</summary>
    public string Grup { get; init; } = "";
    /// <summary>Öğeler.</summary>
    public IEnumerable<MenuOgesi> Ogeler { get; init; } = [];
}

/// <summary>Menü öğesi: <c>varlik</c>, <c>sayfa</c>, <c>rapor</c> ya da <c>baglanti</c>.</summary>
public sealed class MenuOgesi
{
    /// <summary>Tür.</summary>
    public string Tur { get; init; } = "";
    /// <summary>Anahtar.</summary>
    public string Anahtar { get; init; } = "";
    /// <summary>Başlık.</summary>
    public string Baslik { get; init; } = "";
    /// <summary>Simge adı.</summary>
    public string? Ikon { get; init; }
    /// <summary>Bağlantı adresi.</summary>
    public string? Url { get; init; }
}
