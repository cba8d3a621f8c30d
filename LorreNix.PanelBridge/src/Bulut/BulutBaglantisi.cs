/*
 * Keeps a client WebSocket to the cloud open, reconnecting in a loop until cancelled, and passes
 * panel commands received over it to PanelKomutIsleyici. Each round connects, sends a "kimlik"
 * message carrying the key and version, then reads JSON messages in DinleAsync. A "kimlikSonuc"
 * reply sets the shared flags _kimlikDogrulandi and _anahtarReddedildi. The first flag gates
 * command handling and the second picks the retry delay. "panelKomut" messages run as unawaited
 * tasks whose results go back through GonderAsync, where a semaphore lets only one send run on the
 * socket at a time. A watchdog task aborts the socket if no successful identity reply arrives
 * within 20 seconds.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using LorreNix.PanelProtokol;

namespace LorreNix.PanelBridge.Bulut;

/// <summary>Buluta giden WebSocket bağlantısını (gerektiğinde yeniden bağlanarak) sürdürür ve
/// buluttan gelen panel komutlarını PanelKomutIsleyici'ye verir.</summary>
public class BulutBaglantisi
{
    public static string Surum => typeof(BulutBaglantisi).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>Kimlik reddedildiğinde (yanlış köprü anahtarı) normal aralık yerine daha uzun beklenir.</summary>
    private static readonly TimeSpan YenidenDenemeAraligi = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan AnahtarReddedildiAraligi = TimeSpan.FromMinutes(5);

    private readonly ILogger<BulutBaglantisi> _logger;
    private readonly PanelKomutIsleyici _isleyici;
    /// <summary>
    /// ClientWebSocket allows only one SendAsync in flight at a time. The identity message and
    /// results from parallel command tasks all pass through this single-slot semaphore so their
    /// frames cannot overlap.
    /// </summary>
    private readonly SemaphoreSlim _gonderKilidi = new(1, 1);

    /// <summary>Kimlik onayı bu süre içinde gelmezse bağlantı atılıp yeniden kurulur.</summary>
    private static readonly TimeSpan ElSikismaZamanAsimi = TimeSpan.FromSeconds(20);
    /// <summary>WebSocket canlılık (keep-alive) aralığı ve zaman aşımı.</summary>
    private static readonly TimeSpan CanlilikAraligi = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan CanlilikZamanAsimi = TimeSpan.FromSeconds(20);

    public BulutBaglantisi(ILogger<BulutBaglantisi> logger, PanelKomutIsleyici isleyici)
    {
        _logger = logger;
        _isleyici = isleyici;
    }

    public async Task BaglanVeDinleAsync(string bulutWsUrl, string anahtar, CancellationToken ct)
    {
        // Guvenlik: anahtar WebSocket mesajiyla gonderiliyor — yalnizca guvenli adrese baglanilir.
        if (!AdresGuvenliMi(bulutWsUrl, out var hata))
        {
            // Returns without retrying, so nothing connects until the method is called again with
            // a wss address.
            _logger.LogCritical("Bulut adresi güvenli değil, bağlantı KURULMAYACAK: {Hata} (adres: {Url}). PanelBridge:BulutWsUrl 'wss://' ile başlamalı.", hata, bulutWsUrl);
            return;
        }
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Reset for every new socket so that approval from an earlier connection neither
                // satisfies this round's watchdog nor lets commands through before the new reply
                // arrives.
                _kimlikDogrulandi = false;
                using var ws = new ClientWebSocket();
                ws.Options.KeepAliveInterval = CanlilikAraligi;
                ws.Options.KeepAliveTimeout = CanlilikZamanAsimi;
                // Cancelled in the finally block so the watchdog of a finished round stops instead
                // of later aborting a disposed socket.
                using var gozcuIptal = new CancellationTokenSource();
                // Started before ConnectAsync, so the 20 s window covers connecting, sending the
                // identity and waiting for the reply. A rejected reply also leaves the flag false,
                // so that socket is aborted too. Abort makes the pending ReceiveAsync throw, which
                // lands in the catch below and leads to a retry.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(ElSikismaZamanAsimi, gozcuIptal.Token);
                        if (!_kimlikDogrulandi)
                        {
                            _logger.LogWarning("Bulut el sıkışması {Saniye} sn içinde tamamlanmadı (kimlik onayı gelmedi) — bağlantı atılıp yeniden kurulacak.", ElSikismaZamanAsimi.TotalSeconds);
                            ws.Abort();
                        }
                    }
                    catch (OperationCanceledException) { }
                }, CancellationToken.None);
                try
                {
                    await ws.ConnectAsync(new Uri(bulutWsUrl), ct);
                    _logger.LogInformation("Buluta bağlanıldı: {Url}", bulutWsUrl);
                    // The identity must be the first message, because DinleAsync ignores
                    // panelKomut until a successful kimlikSonuc arrives.
                    await GonderAsync(ws, new { cmd = "kimlik", anahtar, surum = Surum }, ct);
                    await DinleAsync(ws, ct);
                }
                finally
                {
                    gozcuIptal.Cancel();
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // Once ct is cancelled the filter no longer matches, and the exception leaves the
                // method instead of being logged.
                _logger.LogWarning(ex, "Bulut bağlantısı koptu/kurulamadı, tekrar denenecek.");
            }

            if (ct.IsCancellationRequested) break;
            if (_anahtarReddedildi)
                _logger.LogCritical("Köprü ÇALIŞMIYOR: sunucu köprü anahtarını reddediyor. Panelden (Köprüler sayfası) yeni anahtar üretip bu makinedeki ayara girin. {Dakika} dk sonra tekrar denenecek.", AnahtarReddedildiAraligi.TotalMinutes);
            // For example, after a rejected key the loop waits 5 minutes, and otherwise 5 seconds.
            // Cancellation during the wait ends the loop.
            try { await Task.Delay(_anahtarReddedildi ? AnahtarReddedildiAraligi : YenidenDenemeAraligi, ct); } catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Bulut adresinin güvenli olup olmadığını köprü ayar kurallarına göre denetler.</summary>
    public static bool AdresGuvenliMi(string bulutWsUrl, out string? hata)
        => KopruAyarKurallari.BulutAdresiGuvenliMi(bulutWsUrl, out hata);

    /// <summary>
    /// Set only by kimlikSonuc and not reset when reconnecting, so the long delay applies until a
    /// later reply reports success.
    /// </summary>
    private bool _anahtarReddedildi;
    /// <summary>Kimlik onayı başarılı geldiğinde ayarlanır; bkz. ElSikismaZamanAsimi.</summary>
    private bool _kimlikDogrulandi;

    /// <summary>Gelen mesajları okuyup panel komutlarını paralel çalıştırır; bağlantı kapanınca
    /// geri döner ve çağıran döngü yeniden bağlanır.</summary>
    private async Task DinleAsync(ClientWebSocket ws, CancellationToken ct)
    {
        // One receive fills at most 8192 bytes, and a message spread over several frames is
        // collected in ms until EndOfMessage.
        var tampon = new byte[8192];
        while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            using var ms = new MemoryStream();
            WebSocketReceiveResult sonuc;
            do
            {
                sonuc = await ws.ReceiveAsync(new ArraySegment<byte>(tampon), ct);
                // A Close frame ends listening, and any partly received message is dropped. The
                // outer loop then waits and reconnects.
                if (sonuc.MessageType == WebSocketMessageType.Close) return;
                ms.Write(tampon, 0, sonuc.Count);
                // Guvenlik: sinirsiz buyuyen mesaj OutOfMemory (DoS) — siniri isle.
                if (ms.Length > 64 * 1024) throw new InvalidDataException("Bulut mesajı çok büyük.");
            } while (!sonuc.EndOfMessage);

            var ham = Encoding.UTF8.GetString(ms.ToArray());
            // Empty or whitespace-only messages are skipped without parsing.
            if (string.IsNullOrWhiteSpace(ham)) continue;
            JsonNode? istek;
            try
            {
                istek = JsonNode.Parse(ham);
            }
            catch (JsonException)
            {
                _logger.LogWarning("Buluttan okunamayan (JSON olmayan) mesaj geldi — yok sayıldı.");
                continue;
            }
            // JsonNode.Parse returns null for the JSON literal null.
            if (istek is null) continue;

            // Messages with no cmd field or an unknown cmd match no case and are silently ignored.
            switch (istek["cmd"]?.ToString())
            {
                case "kimlikSonuc":
                    // Success only when "basarili" is a JSON value that reads as bool true. A
                    // missing field or any other value counts as a rejection.
                    var basarili = istek["basarili"] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
                    _kimlikDogrulandi = basarili;
                    _anahtarReddedildi = !basarili;
                    if (basarili) _logger.LogInformation("Bulut kimlik doğrulaması BAŞARILI.");
                    else _logger.LogError("Bulut kimlik doğrulaması BAŞARISIZ: {Mesaj}", istek["mesaj"]?.ToString());
                    break;
                case "panelKomut":
                    if (!_kimlikDogrulandi)
                    {
                        _logger.LogWarning("Kimlik doğrulanmadan panelKomut geldi — yok sayıldı.");
                        break;
                    }
                    // Not awaited, so a slow panel does not block reading. Results may go back in
                    // a different order than the requests, each tagged with its istekId.
                    _ = PanelKomutunuIsleAsync(ws, istek, ct); // paralel, beklenmiyor
                    break;
            }
        }
    }

    private async Task PanelKomutunuIsleAsync(ClientWebSocket ws, JsonNode istek, CancellationToken ct)
    {
        try
        {
            var sonuc = await _isleyici.IsleAsync(istek, ct);
            // The connection may have dropped while the panel was working, and in that case the
            // result is discarded.
            if (ws.State != WebSocketState.Open) return;

            if (sonuc.Basarili)
                await GonderAsync(ws, new { cmd = "panelKomutSonuc", istekId = sonuc.IstekId, basarili = true, yanit = sonuc.YanitHex }, ct);
            else
                await GonderAsync(ws, new { cmd = "panelKomutSonuc", istekId = sonuc.IstekId, basarili = false, hata = sonuc.Hata }, ct);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Errors are logged here because nothing awaits this task and an unobserved exception
            // would otherwise be lost.
            _logger.LogWarning(ex, "Panel komutunun sonucu buluta iletilemedi (bağlantı kopmuş olabilir).");
        }
    }

    private async Task GonderAsync(ClientWebSocket ws, object mesaj, CancellationToken ct)
    {
        await _gonderKilidi.WaitAsync(ct);
        try
        {
            // The anonymous object is serialized with its property names as written (cmd, istekId,
            // …), which form the wire field names.
            var govde = JsonSerializer.Serialize(mesaj);
            var bayt = Encoding.UTF8.GetBytes(govde);
            // Each message goes out as one complete Text frame (endOfMessage true).
            await ws.SendAsync(new ArraySegment<byte>(bayt), WebSocketMessageType.Text, true, ct);
        }
        finally
        {
            _gonderKilidi.Release();
        }
    }
}

/// <summary>Bir panel komutunun işlenme sonucu.</summary>
/// <param name="IstekId">Buluttan gelen isteğin kimliği.</param>
/// <param name="Basarili">Komut başarıyla yürütüldü mü.</param>
/// <param name="YanitHex">Başarılı yanıt hex'i.</param>
/// <param name="Hata">Başarısızlıkta hata açıklaması.</param>
public sealed record PanelKomutSonucu(string IstekId, bool Basarili, string? YanitHex, string? Hata);
