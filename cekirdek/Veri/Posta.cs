using System.Globalization;
using System.Net;
using System.Net.Mail;
using System.Text;

namespace ALMERO.Veri;

/// <summary>SMTP ile e-posta: günlük hatırlatma özeti ve ayarlar ekranının deneme iletisi. Ayarlar
/// <c>posta_sunucu</c>, <c>posta_port</c>, <c>posta_ssl</c> (STARTTLS), <c>posta_kullanici</c>,
/// <c>posta_sifre</c>, <c>posta_alici</c> (virgül ya da noktalı virgülle birden çok) ve
/// <c>posta_gunluk_ozet</c>; son özetin günü <c>posta_son_ozet</c>'te tutulur.</summary>
public sealed class PostaHizmeti
{
    private readonly Uygulama _app;
    private readonly object _kilit = new();

    public PostaHizmeti(Uygulama app) => _app = app;

    // Configured: a server and at least one recipient.
    private bool Ayarli => !string.IsNullOrWhiteSpace(_app.Ayar("posta_sunucu")) && Alicilar().Count > 0;

    /// <summary>Günlük özet açık, e-posta ayarlı ve bugün henüz gönderilmemişse bugünün ve gecikmiş
    /// hatırlatmaların özetini gönderir. Havuz iş parçacığından çağrılabilir; gönderilemezse fırlatır.</summary>
    public void GunlukOzetGerekirse()
    {
        lock (_kilit)
        {
            if (!_app.PostaBildirimiOtomatik || !_app.AyarBool("posta_gunluk_ozet", false) || !Ayarli) return;
            var bugun = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (_app.Ayar("posta_son_ozet") == bugun) return;

            var liste = _app.Hatirlatmalar().Where(h => h.Gun <= 0).ToList();
            var firma = FirmaAdi();
            var govde = new StringBuilder()
                .Append(firma).Append(" · Günlük hatırlatma özeti · ").AppendLine(Tr.TarihUzun(DateTime.Today)).AppendLine();
            if (liste.Count == 0) govde.AppendLine("Bugün için hatırlatma yok.");
            Bolum(govde, "Gecikenler", liste.Where(h => h.Gun < 0).ToList());
            Bolum(govde, "Bugün", liste.Where(h => h.Gun == 0).ToList());
            govde.AppendLine().Append("Bu ileti ").Append(_app.Marka.Ad).AppendLine(" tarafından otomatik gönderildi.");

            Gonder(firma + ": bugün " + liste.Count + " hatırlatma", govde.ToString());
            _app.AyarYaz("posta_son_ozet", bugun);
        }
    }

    /// <summary>Ayarları denemek için alıcıya kısa bir ileti gönderir; hata <see cref="Hata"/> olarak gelir.</summary>
    public void DenemeGonder()
    {
        if (!Ayarli) throw new Hata("Önce SMTP sunucusunu ve alıcı adresini girin.");
        Gonder(FirmaAdi() + ": deneme e-postası",
            "E-posta ayarlarınız çalışıyor. Bu ileti " + _app.Marka.Ad + " ayarlar ekranından gönderildi.");
    }

    private static void Bolum(StringBuilder sb, string baslik, List<Hatirlatma> liste)
    {
        if (liste.Count == 0) return;
        sb.Append(baslik).Append(" (").Append(liste.Count).AppendLine(")");
        foreach (var h in liste)
            sb.Append("  • ").Append(Tr.TarihBicim(h.Tarih)).Append("  ").Append(h.Etiket).Append(" · ").Append(h.Ad)
              .Append(" (").Append(h.DurumMetni).AppendLine(")");
        sb.AppendLine();
    }

    private string FirmaAdi() => _app.Ayar("firma_adi", _app.Marka.Ad);

    private List<string> Alicilar() => (_app.Ayar("posta_alici") ?? "")
        .Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    private void Gonder(string konu, string govde)
    {
        var sunucu = _app.Ayar("posta_sunucu")?.Trim() ?? "";
        var port = (int)Math.Clamp(_app.AyarTam("posta_port", 587), 1, 65535);
        var kullanici = _app.Ayar("posta_kullanici")?.Trim() ?? "";
        var alicilar = Alicilar();
        try
        {
            using var ileti = new MailMessage
            {
                // The login is the sender when it is an address; otherwise the first recipient.
                From = new MailAddress(kullanici.Contains('@') ? kullanici : alicilar[0], FirmaAdi()),
                Subject = konu, Body = govde,
                SubjectEncoding = Encoding.UTF8, BodyEncoding = Encoding.UTF8,
            };
            foreach (var a in alicilar) ileti.To.Add(a);
            using var smtp = new SmtpClient(sunucu, port)
            {
                EnableSsl = _app.AyarBool("posta_ssl", true),
                DeliveryMethod = SmtpDeliveryMethod.Network,
                Timeout = 30_000,
            };
            if (kullanici.Length > 0) smtp.Credentials = new NetworkCredential(kullanici, _app.Ayar("posta_sifre") ?? "");
            smtp.Send(ileti);
        }
        catch (FormatException ex) { throw new Hata("E-posta adresi geçersiz: " + ex.Message); }
        catch (SmtpException ex) { throw new Hata("E-posta gönderilemedi: " + (ex.InnerException?.Message ?? ex.Message)); }
    }
}
