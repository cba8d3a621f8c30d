/*
 * Runs once when the host starts and goes through fixed steps in order: it logs the version, scans
 * the network with UDP discovery, checks the configured serial-to-IP mappings against what the
 * scan saw, optionally sends one test command to a panel, and then either hands control to the
 * cloud connection or idles until shutdown. Each step is awaited before the next one starts.
 * Failures in the discovery scan and in the test command are logged and do not stop the later
 * steps. Configuration values are read here only once, at startup.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using LorreNix.PanelBridge.Bulut;
using LorreNix.PanelBridge.Panel;
using LorreNix.PanelProtokol;

namespace LorreNix.PanelBridge;

/// <summary>
/// Köprü ana iş parçacığı.
/// <list type="bullet">
/// <item><description>Başlangıçta panelleri keşfeder (Discover2 broadcast) ve bulunanları loglar — kurulumda doğrulama için.</description></item>
/// <item><description>Bulut yapılandırıldıysa (PanelBridge:BulutWsUrl + Token) bulut uç noktasına bağlanır ve dinler.</description></item>
/// </list>
/// Bulut yapılandırması yoksa servis panel keşfi + kanıt testiyle yetinir.
/// </summary>
public class Worker : BackgroundService
{
    private readonly ILogger<Worker> _logger;
    private readonly IConfiguration _config;
    private readonly IPanelIstemci _panelIstemci;
    private readonly PanelKesifServisi _kesif;
    private readonly BulutBaglantisi _bulut;

    public Worker(
        ILogger<Worker> logger,
        IConfiguration config,
        IPanelIstemci panelIstemci,
        PanelKesifServisi kesif,
        BulutBaglantisi bulut)
    {
        _logger = logger;
        _config = config;
        _panelIstemci = panelIstemci;
        _kesif = kesif;
        _bulut = bulut;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("LorreNix Panel Köprüsü {Surum} başlıyor.", BulutBaglantisi.Surum);

        await KesfetVeLogAsync(stoppingToken);

        // Test paneli tanımlıysa panele erişim bir kez denenir.
        var testIp = _config["PanelBridge:TestPanelIp"];
        // TestPanelIp accepts "ip" or "ip:port". A blank value skips the test; a malformed one is
        // rejected inside KanitTestiAsync.
        if (!string.IsNullOrWhiteSpace(testIp))
        {
            await KanitTestiAsync(testIp!, stoppingToken);
        }

        var bulutUrl = _config["PanelBridge:BulutWsUrl"];
        var token = _config["PanelBridge:Token"];

        // Both settings must be present. If either is missing, the worker neither connects nor
        // exits; it stays idle.
        if (string.IsNullOrWhiteSpace(bulutUrl) || string.IsNullOrWhiteSpace(token))
        {
            _logger.LogWarning("PanelBridge:BulutWsUrl / Token ayarlı değil — bulut bağlantısı kurulmuyor, köprü boşta bekliyor.");
            try
            {
                // Waiting on an infinite delay keeps ExecuteAsync from finishing until shutdown.
                // When the host stops, stoppingToken makes the delay throw
                // OperationCanceledException, and swallowing it makes the stop quiet instead of
                // being reported as a failure.
                await Task.Delay(Timeout.Infinite, stoppingToken);
            }
            catch (OperationCanceledException)
            {
            }
            return;
        }

        // The null-forgiving operators only silence nullable warnings, because the check above has
        // already ruled out blank values. The worker's lifetime after this point is whatever this
        // call's lifetime is.
        await _bulut.BaglanVeDinleAsync(bulutUrl!, token!, stoppingToken);
    }

    private async Task KesfetVeLogAsync(CancellationToken ct)
    {
        _logger.LogInformation(
            "UDP Discover2 (port {Port}) ile yerel ağ taranıyor...",
            PanelKesifServisi.Port);
        try
        {
            // Passing the stopping token lets a shutdown interrupt a scan that is still running.
            var bulunanlar = await _kesif.KesfetAsync(iptalToken: ct);
            if (bulunanlar.Count == 0)
            {
                _logger.LogInformation("Discover2 taramasında panel bulunamadı.");
            }
            foreach (var b in bulunanlar)
            {
                _logger.LogInformation(
                    "Panel bulundu: {Ip} ({Ad}, MAC {Mac}) — maske {Maske}, ağ geçidi {Gateway}",
                    b.IpAdresi, b.NetBiosAdi, b.MacAddress, b.SubnetMask, b.Gateway);

                // Ağ geçidi tanımsız (boş ya da 0.0.0.0) olan panel yerel ağın dışına çıkamaz.
                if (string.IsNullOrWhiteSpace(b.Gateway) || b.Gateway.Trim() == "0.0.0.0")
                {
                    _logger.LogWarning(
                        "Panel {Ip} için AĞ GEÇİDİ TANIMSIZ ({Gateway}). Panel yerel ağın dışına çıkamaz; " +
                        "kart okutma kayıtları sunucuya ULAŞMAZ. Panelin ağ ayarına modemin IP'sini ağ geçidi olarak yazın.",
                        b.IpAdresi, b.Gateway);
                }
            }

            // This only runs when the scan returns normally. If the scan throws, the mapping check
            // is skipped for this run.
            EslesmeleriDogrula(bulunanlar);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // The filter on the catch above swallows cancellation only when the stopping token
            // caused it. Any other OperationCanceledException, such as one from an internal
            // timeout, ends up here and is logged as an error.
            _logger.LogError(ex, "Discover2 taraması başarısız.");
        }
    }

    /// <summary>
    /// Yapılandırılmış panel eşlemelerini (panelSeriNo → "IP") keşifte bulunan panellerle
    /// karşılaştırır ve her eşleme için geçersiz, doğrulanmış ya da şüpheli olduğunu loglar.
    /// </summary>
    private void EslesmeleriDogrula(IReadOnlyCollection<PanelDiscoverBilgisi> bulunanlar)
    {
        // Each child's key is a serial number and its Value is the address string. A child that
        // has nested entries has a null Value, which Ayristir turns into null, so it is reported
        // as invalid.
        var eslesmeler = _config.GetSection("PanelBridge:PanelEslesmeleri").GetChildren().ToList();
        if (eslesmeler.Count == 0)
        {
            _logger.LogWarning(
                "PanelBridge:PanelEslesmeleri boş — bulut komutları hiçbir panele yönlendirilemez. " +
                "Her panel için \"SeriNo\": \"IP\" satırı eklenmeli.");
            return;
        }
        // When the scan finds nothing, no per-mapping result is logged at all, not even for
        // mappings that are malformed.
        if (bulunanlar.Count == 0)
        {
            return; // Discover2 tamamen sessizse eşleşen IP'yi doğrulama imkanı yok.
        }
        var gorunenIpler = bulunanlar.Select(b => b.IpAdresi).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var es in eslesmeler)
        {
            var hedef = ConfigPanelAdresCozucu.Ayristir(es.Value);
            if (hedef is null)
            {
                _logger.LogWarning("Eşleme GEÇERSİZ: {SeriNo} → '{Deger}' bir IPv4 adresi (ya da ip:port) değil.", es.Key, es.Value);
            }
            else if (gorunenIpler.Contains(hedef.Value.Ip))
            {
                _logger.LogInformation("Eşleme doğrulandı: {SeriNo} → {Ip} (panel ağda görünüyor).", es.Key, hedef.Value.Ip);
            }
            else
            {
                _logger.LogWarning(
                    "Eşleme ŞÜPHELİ: {SeriNo} → {Ip} adresinde panel görünmüyor (ağda bulunanlar: {Bulunanlar}). " +
                    "Panelin IP'si değişmiş olabilir; komutlar ulaşmaz.",
                    es.Key, hedef.Value.Ip, string.Join(", ", gorunenIpler));
            }
        }
    }

    /// <summary>
    /// GetDeviceInfo komutunu bir kez göndererek köprünün panele gerçekten
    /// ulaşıp ulaşamadığını log satırı olarak görülebilecek şekilde ispatlar.
    /// </summary>
    private async Task KanitTestiAsync(string panelIp, CancellationToken ct)
    {
        // This uses the same parser as the mappings, so the accepted formats are the same for
        // both.
        var hedef = ConfigPanelAdresCozucu.Ayristir(panelIp);
        if (hedef is null)
        {
            _logger.LogWarning("PanelBridge:TestPanelIp geçersiz ('{Ip}') — kanıt testi atlandı.", panelIp);
            return;
        }
        _logger.LogInformation("Kanıt testi: {Ip}:{Port} adresine bağlanılıyor...", hedef.Value.Ip, hedef.Value.Port);
        try
        {
            var komut = PanelCommandBuilder.CreateGetDeviceInfoCommand();
            byte[] yanit = await _panelIstemci.KomutGonderVeYanitAlAsync(hedef.Value, komut, iptalToken: ct);
            // A reply that cannot be parsed is logged as hex, so the raw bytes can be inspected
            // without running the code again.
            if (PanelCommandBuilder.TryParseDeviceInfoResponse(yanit, out byte okuyucuSayisi))
            {
                _logger.LogInformation(
                    "Kanıt testi BAŞARILI — panel yanıt verdi, okuyucu sayısı: {OkuyucuSayisi}", okuyucuSayisi);
            }
            else
            {
                _logger.LogWarning(
                    "Panel yanıt verdi ama ayrıştırılamadı, ham yanıt ({Uzunluk} bayt): {Yanit}",
                    yanit.Length, Convert.ToHexString(yanit));
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Kanıt testi BAŞARISIZ — {Ip}:{Port} bağlantısı kurulamadı.", hedef.Value.Ip, hedef.Value.Port);
        }
    }
}
