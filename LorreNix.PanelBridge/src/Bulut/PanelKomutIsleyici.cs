using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using LorreNix.PanelBridge.Panel;

namespace LorreNix.PanelBridge.Bulut;

/// <summary>
/// Buluttan gelen panel komutlarını panele uygular ve sonucu bulut için
/// hazırlar. Panel yanıtsız kalırsa o istek başarısız döner; servisi
/// düşürmez. Aynı panele giden istekler seri tutulur — panel aynı anda
/// bir komutu işler.
/// </summary>
public class PanelKomutIsleyici
{
    /// <summary>
    /// Panel protokolü çerçeve belirteci: her komut 55 55 CC CC ile başlar.
    /// </summary>
    private static readonly byte[] CerceveBasligi = [0x55, 0x55, 0xCC, 0xCC];

    /// <summary>Panel yanıtı istatistiği bu aralıkla özetlenip sıfırlanır.</summary>
    private const int OzetAraligi = 100;

    /// <summary>Bu süreyi geçen panel yanıtı ayrıca logla.</summary>
    private const long YavasKomutEsigiMs = 1000;

    /// <summary>
    /// Bulut isteğinde kabul edilen en uzun komut (hex karakter sayısı).
    /// </summary>
    public const int MaksKomutHexUzunlugu = 512;

    private readonly ILogger<PanelKomutIsleyici> _logger;
    private readonly IPanelIstemci _panel;
    private readonly IPanelAdresCozucu _adresler;

    /// <summary>
    /// The key is "ip:port", not the serial number, so two serial numbers mapped to the same
    /// address share one queue.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _panelSiralari = new();
    private readonly object _olcumKilidi = new();
    private int _olculenKomut;
    private long _toplamPanelMs;
    private long _enYavasPanelMs;

    public PanelKomutIsleyici(
        ILogger<PanelKomutIsleyici> logger,
        IPanelIstemci istemci,
        IPanelAdresCozucu adresCozucu)
    {
        _logger = logger;
        _panel = istemci;
        _adresler = adresCozucu;
    }

    /// <summary>
    /// Bulut isteğini uygular.
    /// Beklenen şema: { "istekId": str, "panelSeriNo": str, "komutHex": str }
    /// Yanıt şeması: { "istekId": str, "basarili": bool,
    ///                 "yanitHex": str|null, "hata": str|null }
    /// </summary>
    public async Task<PanelKomutSonucu> IsleAsync(JsonNode istek, CancellationToken ct)
    {
        // A missing field becomes an empty string rather than null, so the later steps never see
        // null; an empty serial number still goes to the resolver.
        var istekId = istek["istekId"]?.ToString() ?? "";
        var seriNo = istek["panelSeriNo"]?.ToString() ?? "";
        var komutHex = istek["komutHex"]?.ToString() ?? "";

        // 1) Panel adresini köprünün yerel eşlemesinden çöz (gizli IP'ler
        //    buluta hiç gitmez).
        var hedef = _adresler.Coz(seriNo);
        if (hedef is null)
        {
            _logger.LogWarning("Panel eşlemesi bulunamadı: {SeriNo} — PanelBridge:PanelEslesmeleri'ne eklenmeli.", seriNo);
            return new PanelKomutSonucu(istekId, false, null,
                $"'{seriNo}' için bu köprüde IP eşlemesi tanımlı değil.");
        }

        // 2) Komutu doğrula + boyutla.
        byte[] komut;
        try
        {
            komut = KomutuCoz(komutHex);
        }
        catch (ArgumentException ex)
        {
            _logger.LogWarning("Geçersiz panel komutu reddedildi ({SeriNo}): {Neden}", seriNo, ex.Message);
            return new PanelKomutSonucu(istekId, false, null, "Geçersiz komut.");
        }

        // 3) Aynı panele giden komutları seri işle. Panel aynı anda tek komut
        //    işliyor; üst üste binen iki gönderim birbirinin yanıtını okurdu.
        var sira = _panelSiralari.GetOrAdd($"{hedef.Value.Ip}:{hedef.Value.Port}", _ => new SemaphoreSlim(1, 1));
        try
        {
            // Cancellation while waiting is rethrown here, outside the try/finally below, so
            // Release is never called for a slot that was never taken.
            await sira.WaitAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        try
        {
            // 4) Panele ilet, yanıtı al.
            var sure = Stopwatch.StartNew();
            // zamanAsimi is left null, so the client decides how long to wait.
            var yanit = await _panel.KomutGonderVeYanitAlAsync(hedef.Value, komut, iptalToken: ct);
            sure.Stop();
            SureyiKaydet(sure.ElapsedMilliseconds, seriNo);
            return new PanelKomutSonucu(istekId, true, Convert.ToHexString(yanit), null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // kapanış akışı — yakalanmaz
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Panel komutu başarısız: {SeriNo} ({Ip}:{Port})", seriNo, hedef.Value.Ip, hedef.Value.Port);
            // Only these exception types get a specific message; anything else gets the generic
            // text, and the full detail stays in the log only.
            var mesaj = ex switch
            {
                TimeoutException => "Panel yanıt vermedi (zaman aşımı).",
                IOException or System.Net.Sockets.SocketException => "Panele ulaşılamadı.",
                _ => "Panel komutu işlenemedi."
            };
            return new PanelKomutSonucu(istekId, false, null, mesaj);
        }
        finally
        {
            // The slot is released on success and on every failure, or the next command to this
            // panel would wait forever.
            sira.Release();
        }
    }

    /// <summary>
    /// Komut hex metnini boyut ve çerçeve denetiminden geçirip bayta çevirir.
    /// Geçemeyen komut panele iletilmez.
    /// </summary>
    public static byte[] KomutuCoz(string? komutHex)
    {
        if (string.IsNullOrWhiteSpace(komutHex))
            throw new ArgumentException("Komut boş.");
        // Length is checked before decoding: 512 hex characters is at most 256 bytes.
        if (komutHex.Length > MaksKomutHexUzunlugu)
            throw new ArgumentException(
                $"Komut çok uzun ({komutHex.Length} karakter, üst sınır {MaksKomutHexUzunlugu}).");

        byte[] komut;
        // An odd length or a non-hex character throws FormatException. It is turned into
        // ArgumentException so the caller's single catch rejects it as an invalid command.
        try { komut = Convert.FromHexString(komutHex); }
        catch (FormatException) { throw new ArgumentException("Komut geçerli bir hex dizisi değil."); }

        // A valid command needs at least the 4-byte header plus 2 more bytes, so 6 bytes (12 hex
        // characters) is the shortest one accepted.
        if (komut.Length < CerceveBasligi.Length + 2
            || !komut.AsSpan(0, CerceveBasligi.Length).SequenceEqual(CerceveBasligi))
            throw new ArgumentException("Komut panel protokolünün çerçevesiyle (55 55 CC CC) başlamıyor.");

        return komut;
    }

    private void SureyiKaydet(long panelMs, string seriNo)
    {
        if (panelMs >= YavasKomutEsigiMs)
            _logger.LogWarning("Panel YAVAŞ yanıtladı: {Ms} ms (SN={SeriNo}).", panelMs, seriNo);

        int adet;
        long toplam, enYavas;
        lock (_olcumKilidi)
        {
            _olculenKomut++;
            _toplamPanelMs += panelMs;
            if (panelMs > _enYavasPanelMs) _enYavasPanelMs = panelMs;
            // Below the interval the sample is only added. At the interval the snapshot and the
            // reset happen together under the lock, so no measurement is counted twice or lost.
            if (_olculenKomut < OzetAraligi) return;
            adet = _olculenKomut;
            toplam = _toplamPanelMs;
            enYavas = _enYavasPanelMs;
            _olculenKomut = 0;
            _toplamPanelMs = 0;
            _enYavasPanelMs = 0;
        }
        // Logging happens outside the lock. Example: a total of 25000 ms over 100 commands gives
        // an average of 250 ms. The serial number is the panel whose command completed the batch,
        // not every panel in it.
        _logger.LogInformation(
            "Panel ölçümü (son {Sayi} komut): ortalama {Ortalama:0} ms, en yavaş {EnYavas} ms. SN={SeriNo}",
            adet, (double)toplam / adet, enYavas, seriNo);
    }
}
