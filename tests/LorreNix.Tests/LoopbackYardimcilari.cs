// Stand-ins for the tests: a panel (TCP command port) and the LorreNix cloud (the bridge's WebSocket
// end point). Both listen on 127.0.0.1 only; neither broadcasts nor reaches another address.
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LorreNix.Tests;

/// <summary>Sahte panel: her bağlantıda bir çerçeve okur ve istek kodu + 1 ile yanıt verir.</summary>
sealed class SahtePanel : IDisposable
{
    private readonly TcpListener _dinleyici = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _iptal = new();
    private int _baglanti;

    public int Port => ((IPEndPoint)_dinleyici.LocalEndpoint).Port;
    public int BaglantiSayisi => Volatile.Read(ref _baglanti);

    /// <param name="yanitsizKapat">İlk bu kadar bağlantı çerçeve okunduktan sonra yanıtsız kapatılır
    /// (<paramref name="sessiz"/> ise kapatılmaz, panel susar).</param>
    public SahtePanel(int yanitsizKapat = 0, bool sessiz = false)
    {
        _dinleyici.Start();
        _ = Task.Run(async () =>
        {
            while (!_iptal.IsCancellationRequested)
            {
                var istemci = await _dinleyici.AcceptTcpClientAsync(_iptal.Token);
                var no = Interlocked.Increment(ref _baglanti);
                _ = Task.Run(() => HizmetEtAsync(istemci, no > yanitsizKapat, sessiz));
            }
        });
    }

    private async Task HizmetEtAsync(TcpClient istemci, bool yanitla, bool sessiz)
    {
        using (istemci)
        {
            var s = istemci.GetStream();
            var baslik = new byte[6];
            await s.ReadExactlyAsync(baslik, _iptal.Token);
            await s.ReadExactlyAsync(new byte[Math.Max(0, baslik[5] - 6)], _iptal.Token);
            if (yanitla)
                await s.WriteAsync(Yanit(baslik[4]), _iptal.Token);
            else if (sessiz)
                await Task.Delay(Timeout.Infinite, _iptal.Token);
        }
    }

    /// <summary>Yanıt: istek kodu + 1 ve tek veri baytı 2 (GetDeviceInfo için okuyucu sayısı).</summary>
    public static byte[] Yanit(byte istekKodu) => [0x55, 0x55, 0xCC, 0xCC, (byte)(istekKodu + 1), 7, 2];

    public void Dispose()
    {
        _iptal.Cancel();
        _dinleyici.Stop();
    }
}

/// <summary>Sahte bulut: köprünün WebSocket bağlantısını elle yapılan el sıkışmasıyla kabul eder.</summary>
sealed class SahteBulut : IDisposable
{
    private readonly TcpListener _dinleyici = new(IPAddress.Loopback, 0);

    public SahteBulut() => _dinleyici.Start();

    public string Url => $"ws://127.0.0.1:{((IPEndPoint)_dinleyici.LocalEndpoint).Port}/ws/bridge";

    public async Task<WebSocket> KabulEtAsync(CancellationToken ct)
    {
        var s = (await _dinleyici.AcceptTcpClientAsync(ct)).GetStream();
        // The upgrade request is read up to its blank line; only the key is needed for the answer.
        var istek = new StringBuilder();
        var b = new byte[1];
        while (!istek.ToString().EndsWith("\r\n\r\n"))
        {
            await s.ReadExactlyAsync(b, ct);
            istek.Append((char)b[0]);
        }
        var anahtar = Regex.Match(istek.ToString(), @"Sec-WebSocket-Key:\s*(\S+)", RegexOptions.IgnoreCase).Groups[1].Value;
        var kabul = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(anahtar + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        await s.WriteAsync(Encoding.ASCII.GetBytes(
            $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {kabul}\r\n\r\n"), ct);
        return WebSocket.CreateFromStream(s, true, null, Timeout.InfiniteTimeSpan);
    }

    public static Task GonderAsync(WebSocket ws, object mesaj, CancellationToken ct) =>
        ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(mesaj), WebSocketMessageType.Text, true, ct);

    public static async Task<JsonNode> AlAsync(WebSocket ws, CancellationToken ct)
    {
        var tampon = new byte[8192];
        using var ms = new MemoryStream();
        ValueWebSocketReceiveResult r;
        do
        {
            r = await ws.ReceiveAsync(tampon.AsMemory(), ct);
            ms.Write(tampon, 0, r.Count);
        } while (!r.EndOfMessage);
        return JsonNode.Parse(ms.ToArray())!;
    }

    public void Dispose() => _dinleyici.Stop();
}
