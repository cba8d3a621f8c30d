/*
 * Turns the bridge's setup into an ordered list of Kontrol results, and can turn such a list into
 * a plain-text status report. CalistirAsync reads the settings and checks them in a fixed order:
 * settings file, cloud address, key, service, recovery setting, TCP reach to the cloud host, the
 * latest cloud state found in today's log, then each defined panel over the network. DurumMetni
 * takes the finished list and adds the panel list, the output of AgBilgisi and the tail of today's
 * log. The only state the methods share is the settings object and the log file.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using LorreNix.PanelProtokol;

namespace LorreNix.KopruAyarlayici.Cekirdek;

/// <summary>"Neden çalışmıyor" sorusunu kontrol listesine döker.</summary>
public static class Teshis
{
    /// <summary>
    /// Results are appended in check order and the list is returned as it stands. Stopping early
    /// leaves a shorter list. A missing settings file yields one entry. No panels ends after the
    /// log check. A cancel between panels returns what has been collected so far.
    /// </summary>
    public static async Task<List<Kontrol>> CalistirAsync(KopruAyarlari ayarlar, CancellationToken iptal = default)
    {
        var sonuclar = new List<Kontrol>();

        // 1. Ayar dosyası
        if (!ayarlar.Bulundu)
        {
            // Every later step reads from this file, so nothing else is checked when it is
            // missing.
            sonuclar.Add(new Kontrol("Ayar dosyası", Seviye.Kotu, "Bulunamadı",
                "Köprü kurulu değil gibi görünüyor. Kurulum programını çalıştırın."));
            return sonuclar;
        }
        sonuclar.Add(new Kontrol("Ayar dosyası", Seviye.Iyi, $"{ayarlar.DosyaYolu} ({ayarlar.KaynakAciklamasi})"));

        // 2. Bulut adresi
        var bulut = ayarlar.BulutAdresi();
        // When KopruAyarKurallari.BulutAdresiGuvenliMi rejects the address, the reason it gives is
        // shown in front of the fixed note.
        if (string.IsNullOrWhiteSpace(bulut))
            sonuclar.Add(new Kontrol("Bulut adresi", Seviye.Kotu, "Boş",
                "Kurulum sekmesinden bulut adresini girin (wss://app.lorrenix.com/ws/bridge)."));
        else if (!KopruAyarKurallari.BulutAdresiGuvenliMi(bulut, out var uygunsuzluk))
            sonuclar.Add(new Kontrol("Bulut adresi", Seviye.Kotu, bulut, uygunsuzluk + " Köprü bu adresle bağlantı KURMAZ."));
        else
            sonuclar.Add(new Kontrol("Bulut adresi", Seviye.Iyi, bulut));

        // 3. Anahtar (değeri asla gösterilmez)
        var ozet = ayarlar.Oku();
        // ozet may be null, and the property pattern sends that to the "empty" branch. Only the
        // masked prefix from TokenGorunumu is displayed, never the key itself.
        sonuclar.Add(ozet is { TokenTanimli: true }
            ? new Kontrol("Bağlantı anahtarı", Seviye.Iyi,
                $"Tanımlı ({KopruAyarKurallari.TokenGorunumu(ozet.TokenOnEki)})")
            : new Kontrol("Bağlantı anahtarı", Seviye.Kotu, "Boş",
                "Firma paneli › Köprüler'den anahtar üretip Kurulum sekmesine yapıştırın."));

        // 4. Servis
        var servis = ServisYonetimi.Durum();
        // A null status is treated the same as "not installed".
        sonuclar.Add(servis == null || !servis.Kurulu
            ? new Kontrol("Köprü servisi", Seviye.Kotu, "Kurulu değil", "Kurulum programını çalıştırın.")
            : servis.Calisiyor
                ? new Kontrol("Köprü servisi", Seviye.Iyi, $"Çalışıyor (sürüm {ServisYonetimi.Surum()})")
                : new Kontrol("Köprü servisi", Seviye.Kotu, servis.Aciklama, "Durum sekmesindeki 'Başlat' düğmesine basın."));

        // 4b. Çökünce kendini toparlama (servisin kurtarma ayarı)
        if (servis?.Kurulu == true)
        {
            // The recovery setting only exists for an installed service, hence the guard above.
            // Not having it is a warning rather than a failure.
            var (toparlanma, ayrinti) = ServisYonetimi.KurtarmaAyari();
            sonuclar.Add(new Kontrol("Çökünce kendini toparlama", toparlanma ? Seviye.Iyi : Seviye.Uyari, ayrinti,
                toparlanma ? "" : "Kurulum programını tekrar çalıştırmak bu ayarı düzeltir."));
        }

        // 5. Bulut sunucusuna bu PC'den ulaşılıyor mu
        var (sunucu, port) = AdresiCoz(bulut);
        if (sunucu != null)
        {
            // This is only a TCP connect. Success says nothing about TLS or the key.
            var ulasiliyor = await SunucuyaUlasilirMiAsync(sunucu, port, iptal);
            sonuclar.Add(ulasiliyor
                ? new Kontrol("Bu bilgisayarın interneti", Seviye.Iyi, $"{sunucu}:{port} erişilebilir")
                : new Kontrol("Bu bilgisayarın interneti", Seviye.Kotu, $"{sunucu}:{port} erişilemiyor",
                    "Bu bilgisayarın internet bağlantısını ve güvenlik duvarını kontrol edin. " +
                    "Bu kanal çalışmazsa uzaktan kapı açma ve kart yazma çalışmaz."));
        }

        // 6. Günlükten son bulut bağlantı durumu
        sonuclar.Add(BulutBaglantisiKontrolu());

        // 7. Tanımlı paneller — panel yanıt verirse panelin KENDİ saatine de bakılır
        var paneller = ayarlar.PanelleriOku();
        // Without panels there is nothing left to probe, so the list ends here.
        if (paneller.Count == 0)
        {
            sonuclar.Add(new Kontrol("Tanımlı panel", Seviye.Kotu, "Hiç panel tanımlı değil",
                "Kurulum sekmesinden 'Ağı Tara' ile paneli bulup ekleyin."));
            return sonuclar;
        }
        foreach (var panel in paneller)
        {
            // Checked once per panel. The panel being probed when cancel arrives still gets its
            // result.
            if (iptal.IsCancellationRequested) break;
            var cozulmus = KopruAyarKurallari.PanelAdresiAyristir(panel.Adres);
            // A stored address that cannot be split into IP and port gets a bad entry. The loop
            // then moves on to the next panel rather than stopping.
            if (cozulmus == null)
            {
                sonuclar.Add(new Kontrol($"Panel {panel.SeriNo}", Seviye.Kotu,
                    $"Adres geçersiz: \"{panel.Adres}\"",
                    "Kurulum sekmesinde bu paneli düzenleyip IP adresini (gerekirse ip:port) düzeltin."));
                continue;
            }
            var bulunan = new BulunanPanel { Ip = cozulmus.Value.Ip, Port = cozulmus.Value.Port };
            // BilgileriOkuAsync fills the fields of bulunan in place. Okunabildi, SeriNo,
            // SunucuIp, PushPortu and SaatSapmasi below are all read from it afterwards.
            await PanelTarayici.BilgileriOkuAsync(bulunan, iptal);
            if (!bulunan.Okunabildi)
            {
                sonuclar.Add(new Kontrol($"Panel {panel.SeriNo}", Seviye.Kotu,
                    $"{panel.Adres} yanıt vermiyor ({bulunan.OkumaHatasi})",
                    "Panelin elektriği ve ağ kablosu takılı mı? IP değişmiş olabilir — 'Ağı Tara' ile panelin güncel IP'sini bulun."));
            }
            else if (!string.IsNullOrWhiteSpace(bulunan.SeriNo) &&
                     !bulunan.SeriNo.Equals(panel.SeriNo, StringComparison.OrdinalIgnoreCase))
            {
                // The serial numbers are compared ignoring case. A panel that reports no serial at
                // all is not treated as a mismatch.
                sonuclar.Add(new Kontrol($"Panel {panel.SeriNo}", Seviye.Kotu,
                    $"{panel.Adres} adresindeki panelin kimliği farklı: \"{bulunan.SeriNo}\"",
                    "Ayar dosyasındaki kimlik panelin kendi kimliğiyle aynı olmalı. Kurulum sekmesinde bu paneli silip 'Ağı Tara' ile yeniden ekleyin."));
            }
            else
            {
                // Only a panel that answered with a matching identity gets the server address,
                // port and clock sub-checks.
                sonuclar.Add(new Kontrol($"Panel {panel.SeriNo}", Seviye.Iyi, $"{panel.Adres} erişilebilir"));

                if (string.IsNullOrWhiteSpace(bulunan.SunucuIp) || bulunan.SunucuIp == "0.0.0.0" || !bulunan.SunucuIpAktif)
                    sonuclar.Add(new Kontrol($"Panel {panel.SeriNo} → sunucu adresi", Seviye.Kotu,
                        bulunan.SunucuIpAktif ? $"Geçersiz: {bulunan.SunucuIp}" : "Tanımlı değil",
                        "Panelin kart okutmalarını buluta gönderebilmesi için panel içinde sunucu adresi tanımlı olmalı. " +
                        "Firma paneli › Paneller › panel › Panel Ayarları › \"Sunucu Adresini Yaz\". " +
                        "Bu eksikken kapılar uzaktan açılır ama CANLI İZLEME BOŞ KALIR."));
                else
                    sonuclar.Add(new Kontrol($"Panel {panel.SeriNo} → sunucu adresi", Seviye.Iyi, bulunan.SunucuIp));

                // Push portu — sunucu adresi doğru olsa bile port yanlışsa olaylar buluta ulaşmaz
                // ve canlı izleme boş kalır.
                var beklenenPort = KopruAyarKurallari.BeklenenPushPortu(bulut);
                // When the cloud address yields no expected port, the port check is skipped
                // entirely. That avoids comparing against a made-up value.
                if (beklenenPort.HasValue)
                {
                    var beklenen = beklenenPort.Value;
                    // There are three outcomes. A matching port is good. A port the panel did not
                    // report is unknown, not bad. Any other value is bad and shows both numbers.
                    sonuclar.Add(bulunan.PushPortu is { } panelPort && panelPort == beklenen
                        ? new Kontrol($"Panel {panel.SeriNo} → sunucu portu", Seviye.Iyi, $"{panelPort}")
                        : bulunan.PushPortu == null
                            ? new Kontrol($"Panel {panel.SeriNo} → sunucu portu", Seviye.Bilinmiyor, "Okunamadı",
                                "Panel yazılımı port ayarını bildirmiyor olabilir. Canlı izleme boşsa Firma paneli › Paneller › Panel Ayarları'ndan portu kontrol edin.")
                            : new Kontrol($"Panel {panel.SeriNo} → sunucu portu", Seviye.Kotu,
                                $"{bulunan.PushPortu} (olması gereken {beklenen})",
                                "Panel kart okutmalarını yanlış porta gönderiyor; CANLI İZLEME BOŞ KALIR. " +
                                $"Firma paneli › Paneller › panel › Panel Ayarları › \"Push Portunu Eşitle\" ile {beklenen} yapın."));
                }

                // A panel that reports no clock offset gets no clock entry.
                if (bulunan.SaatSapmasi is { } sapma)
                {
                    var mutlak = Math.Abs(sapma);
                    // The threshold uses the absolute value, so ±120 s counts as good. Beyond that
                    // the signed value is shown in minutes, so an offset of -300 s reads "-5
                    // dakika fark".
                    sonuclar.Add(mutlak <= 120
                        ? new Kontrol($"Panel {panel.SeriNo} → saat", Seviye.Iyi, $"{sapma:0} sn fark")
                        : new Kontrol($"Panel {panel.SeriNo} → saat", Seviye.Uyari,
                            $"{sapma / 60.0:0} dakika fark",
                            "Giriş-çıkış kayıtları yanlış saatle görünür. Panel programdan saat aldığında düzelir; düzelmezse SDK aracıyla saati ayarlayın."));
                }
            }
        }
        return sonuclar;
    }

    /// <summary>Günlükten son bulut bağlantı durumunu okur; en yeni satırdan geriye doğru bakar.</summary>
    private static Kontrol BulutBaglantisiKontrolu()
    {
        // With no log for today, the outcome is unknown rather than bad.
        var gunluk = GunlukOkuyucu.Bugun();
        if (gunluk == null)
            return new Kontrol("Bulut kimlik doğrulaması", Seviye.Bilinmiyor, "Henüz günlük yok",
                "Servisi başlatıp yaklaşık 1 dakika bekleyin.");

        // Up to 2000 lines are requested from GunlukOkuyucu.
        var satirlar = GunlukOkuyucu.Satirlar(gunluk.Yol, 2000);
        // The scan walks backwards, so the newest line that classifies decides the result. Lines
        // whose class matches no case are skipped.
        for (var i = satirlar.Count - 1; i >= 0; i--)
        {
            var satir = satirlar[i];
            switch (KopruAyarKurallari.GunlukSatiriniSiniflandir(satir))
            {
                case BulutGunlukDurumu.Basarili:
                    return new Kontrol("Bulut kimlik doğrulaması", Seviye.Iyi, $"{ZamanDamgasi(satir)} başarılı");
                // This label falls through into AnahtarReddedildi, so both produce the same bad
                // entry.
                case BulutGunlukDurumu.Basarisiz:
                // A key the server keeps refusing gets the same advice as a failed authentication:
                // produce a new key.
                case BulutGunlukDurumu.AnahtarReddedildi:
                    return new Kontrol("Bulut kimlik doğrulaması", Seviye.Kotu,
                        $"{ZamanDamgasi(satir)} BAŞARISIZ",
                        "Bağlantı anahtarı yanlış ya da firma panelinde yenilenmiş/silinmiş. Firma paneli › Köprüler'den yeni anahtar üretip Kurulum sekmesine yapıştırın.");
                // A dropped connection is only a warning, since the message tells the user the
                // bridge reconnects on its own.
                case BulutGunlukDurumu.Koptu:
                    return new Kontrol("Bulut kimlik doğrulaması", Seviye.Uyari,
                        $"{ZamanDamgasi(satir)} bağlantı koptu, tekrar deneniyor",
                        "İnternet kesintisi olabilir. Köprü kendi kendine tekrar bağlanır; 1 dakika sonra 'Yeniden Kontrol Et' deyin.");
                // This means the bridge never tried to connect, so it points at the address and
                // key rather than at the network.
                case BulutGunlukDurumu.AyarEksik:
                    return new Kontrol("Bulut kimlik doğrulaması", Seviye.Kotu,
                        $"{ZamanDamgasi(satir)} köprü bağlanmayı denemedi",
                        "Bulut adresi ya da anahtar eksik/güvensiz. Kurulum sekmesinde düzeltip 'Kaydet ve Uygula' deyin.");
            }
        }
        // Reached when none of the lines fetched classifies as a cloud state.
        return new Kontrol("Bulut kimlik doğrulaması", Seviye.Bilinmiyor, "Günlükte kayıt yok",
            "Servis yeni başlatıldıysa 1 dakika bekleyip tekrar kontrol edin.");
    }

    /// <summary>Günlük satırının ilk 19 karakteri (zaman damgası) — yalnızca gösterim için</summary>
    private static string ZamanDamgasi(string gunlukSatiri) =>
        gunlukSatiri.Length >= 19 ? gunlukSatiri[..19] : "";

    /// <summary>"wss://host/ws/bridge" → ("host", portu). Portu açık verilmemişse şemaya göre 443/80.</summary>
    private static (string? Host, int Port) AdresiCoz(string? wsUrl)
    {
        // Any parse failure, such as a relative or malformed URL, returns (null, 0). The caller
        // then skips the reachability probe.
        try
        {
            if (string.IsNullOrWhiteSpace(wsUrl)) return (null, 0);
            var uri = new Uri(wsUrl);
            var port = uri.IsDefaultPort
                ? (uri.Scheme.Equals("wss", StringComparison.OrdinalIgnoreCase) ? 443 : 80)
                : uri.Port;
            return (uri.Host, port);
        }
        catch { return (null, 0); }
    }

    /// <summary>Bu bilgisayardan sunucuya TCP bağlantısı kurulabiliyor mu (en fazla 6 sn beklenir).
    /// Bağlantı kurulabilmesi TLS ve HTTP adımlarının da geçeceği anlamına gelmez — ama kurulamıyorsa
    /// köprü de buluta ulaşamaz.</summary>
    private static async Task<bool> SunucuyaUlasilirMiAsync(string sunucu, int port, CancellationToken iptal)
    {
        try
        {
            using var istemci = new TcpClient();
            // If the connect takes longer than 6 s, WaitAsync throws. The catch below turns that,
            // a cancel or a refused connect into false.
            await istemci.ConnectAsync(sunucu, port, iptal).AsTask().WaitAsync(TimeSpan.FromSeconds(6), iptal);
            return istemci.Connected;
        }
        catch { return false; }
    }

    /// <summary>Kontroller, tanımlı paneller, ağ bilgisi ve günlüğün son satırlarından oluşan durum raporu</summary>
    public static string DurumMetni(KopruAyarlari ayarlar, IEnumerable<Kontrol> kontroller)
    {
        var sb = new StringBuilder();
        sb.AppendLine("=== LORRENIX KÖPRÜ DURUM RAPORU ===");
        // The time is shifted from UTC by a fixed +3 hours, whatever time zone this machine is set
        // to.
        sb.AppendLine($"Tarih (TR) : {DateTime.UtcNow.AddHours(3):dd.MM.yyyy HH:mm:ss}");
        sb.AppendLine($"Bilgisayar : {Environment.MachineName}");
        sb.AppendLine($"Windows    : {Environment.OSVersion.VersionString}");
        sb.AppendLine($"Köprü sürüm: {ServisYonetimi.Surum()}");
        sb.AppendLine();
        sb.AppendLine("--- KONTROLLER ---");
        foreach (var k in kontroller)
        {
            sb.AppendLine($"[{k.Isik}] {k.Baslik}: {k.Aciklama}");
            // Only results that carry a remedy get the indented arrow line.
            if (!string.IsNullOrWhiteSpace(k.Cozum)) sb.AppendLine($"      → {k.Cozum}");
        }
        sb.AppendLine();
        sb.AppendLine("--- TANIMLI PANELLER ---");
        // The panel list is read again from the settings, not taken from the results. So it also
        // shows panels whose checks were skipped by a cancel.
        var paneller = ayarlar.PanelleriOku();
        if (paneller.Count == 0) sb.AppendLine("(yok)");
        foreach (var p in paneller) sb.AppendLine($"{p.SeriNo}  →  {p.Adres}");

        sb.AppendLine();
        sb.AppendLine("--- BU BİLGİSAYARIN AĞI ---");
        // Append is used instead of AppendLine because AgBilgisi's text already ends with a
        // newline, including its placeholder.
        sb.Append(AgBilgisi());

        sb.AppendLine();
        sb.AppendLine("--- GÜNLÜĞÜN SONU (son 40 satır) ---");
        var gunluk = GunlukOkuyucu.Bugun();
        if (gunluk == null) sb.AppendLine("(günlük dosyası yok)");
        else foreach (var satir in GunlukOkuyucu.Satirlar(gunluk.Yol, 40)) sb.AppendLine(satir);
        return sb.ToString();
    }

    /// <summary>Bu bilgisayarın bağlı ağ kartları — IP, alt ağ, varsayılan ağ geçidi, DNS.
    /// Yalnızca çalışan ve IPv4 adresi olan kartlar alınır; geri dönüş (loopback) kartları dışarıda kalır.</summary>
    public static string AgBilgisi()
    {
        var sb = new StringBuilder();
        // An exception is caught, and its message is appended after whatever adapters were already
        // written.
        try
        {
            foreach (var arabirim in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (arabirim.OperationalStatus != OperationalStatus.Up) continue;
                if (arabirim.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

                var ozellik = arabirim.GetIPProperties();
                var v4 = ozellik.UnicastAddresses
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).ToList();
                // Adapters that are up but have no IPv4 address are left out entirely, including
                // their name.
                if (v4.Count == 0) continue;

                sb.AppendLine($"{arabirim.Name}:");
                foreach (var ip in v4)
                    sb.AppendLine($"  IP        : {ip.Address} / {ip.IPv4Mask}");

                // Only the first IPv4 gateway is shown. IPv6 gateways are ignored.
                var agGecidi = ozellik.GatewayAddresses
                    .FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork);
                sb.AppendLine($"  Ağ geçidi : {agGecidi?.Address.ToString() ?? "(yok)"}");

                var dns = ozellik.DnsAddresses
                    .Where(d => d.AddressFamily == AddressFamily.InterNetwork)
                    .Select(d => d.ToString());
                // An adapter with no IPv4 DNS servers prints an empty DNS line.
                sb.AppendLine($"  DNS       : {string.Join(", ", dns)}");
            }
        }
        catch (Exception ex) { sb.AppendLine("Ağ bilgisi okunamadı: " + ex.Message); }
        // The placeholder appears only when nothing was written at all. It ends with a newline so
        // the report's layout stays the same.
        return sb.Length > 0 ? sb.ToString() : "(bağlı ağ kartı yok)" + Environment.NewLine;
    }
}
