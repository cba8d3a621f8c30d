// Stand-in: LorreNix bulutu (the cloud server that commands the bridge over a WebSocket).
// The real server is not here; this one accepts the bridge on /ws/bridge, checks its key
// (kimlik → kimlikSonuc) and sends it panel commands typed on standard input.
//
// Kullanım: dotnet Bulut.dll --urls http://127.0.0.1:5080 --anahtar <köprü anahtarı>
// Standart girdideki her satır "SERINO KOMUTHEX" bir panelKomut olarak gönderilir;
// dönen her panelKomutSonuc tek satır yazılır.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

// Only the most recently accepted connection is stored as the command target, so a later
// successful key replaces an earlier one, and a closing connection clears that slot only if it
// still holds that socket. Every send, whether a key reply or a typed command, goes through one
// shared semaphore, so two messages are never written to a socket at the same time.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var beklenenAnahtar = app.Configuration["anahtar"] ?? "";

// Kimliği doğrulanmış köprü (en son bağlanan); komutlar ona gider.
WebSocket? kopru = null;
var gonderKilidi = new SemaphoreSlim(1, 1);
var istekNo = 0;

async Task GonderAsync(WebSocket ws, object mesaj)
{
    await gonderKilidi.WaitAsync();
    try { await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(mesaj))), WebSocketMessageType.Text, true, default); }
    finally { gonderKilidi.Release(); }
}

async Task<string?> OkuAsync(WebSocket ws)
{
    var tampon = new byte[8192];
    using var ms = new MemoryStream();
    WebSocketReceiveResult sonuc;
    do
    {
        sonuc = await ws.ReceiveAsync(new ArraySegment<byte>(tampon), default);
        if (sonuc.MessageType == WebSocketMessageType.Close) return null;
        ms.Write(tampon, 0, sonuc.Count);
    } while (!sonuc.EndOfMessage);
    return Encoding.UTF8.GetString(ms.ToArray());
}

app.UseWebSockets();
app.Map("/ws/bridge", async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    var kim = $"{ctx.Connection.RemoteIpAddress}:{ctx.Connection.RemotePort}";
    Console.WriteLine($"köprü bağlandı: {kim}");
    try
    {
        while (ws.State == WebSocketState.Open && await OkuAsync(ws) is { } ham)
        {
            JsonNode? m;
            try { m = JsonNode.Parse(ham); } catch (JsonException) { Console.WriteLine($"JSON olmayan mesaj: {ham}"); continue; }
            switch (m?["cmd"]?.ToString())
            {
                case "kimlik":
                    if (m["anahtar"]?.ToString() == beklenenAnahtar)
                    {
                        await GonderAsync(ws, new { cmd = "kimlikSonuc", basarili = true });
                        kopru = ws;
                        Console.WriteLine($"kimlik BAŞARILI: {kim} (sürüm {m["surum"]})");
                    }
                    else
                    {
                        await GonderAsync(ws, new { cmd = "kimlikSonuc", basarili = false, mesaj = "Köprü anahtarı geçersiz." });
                        Console.WriteLine($"kimlik BAŞARISIZ: {kim} — bağlantı kapatılıyor");
                        await ws.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "kimlik reddedildi", default);
                        return;
                    }
                    break;
                case "panelKomutSonuc":
                    Console.WriteLine(m["basarili"]?.GetValue<bool>() == true
                        ? $"panelKomutSonuc istekId={m["istekId"]} basarili=true yanit={m["yanit"]}"
                        : $"panelKomutSonuc istekId={m["istekId"]} basarili=false hata={m["hata"]}");
                    break;
                default:
                    Console.WriteLine($"mesaj: {ham}");
                    break;
            }
        }
    }
    catch (WebSocketException ex) { Console.WriteLine($"bağlantı hatası: {ex.Message}"); }
    finally
    {
        if (kopru == ws) kopru = null;
        Console.WriteLine($"köprü bağlantısı kapandı: {kim}");
    }
});

// Standart girdi: "SERINO KOMUTHEX" → panelKomut.
_ = Task.Run(async () =>
{
    while (await Console.In.ReadLineAsync() is { } satir)
    {
        var parca = satir.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parca.Length != 2) { if (parca.Length > 0) Console.WriteLine("biçim: SERINO KOMUTHEX"); continue; }
        var ws = kopru;
        if (ws is null) { Console.WriteLine("kimliği doğrulanmış köprü yok — gönderilmedi"); continue; }
        var istekId = (++istekNo).ToString();
        await GonderAsync(ws, new { cmd = "panelKomut", istekId, panelSeriNo = parca[0], komutHex = parca[1] });
        Console.WriteLine($"panelKomut istekId={istekId} → {parca[0]} {parca[1]}");
    }
});

app.Run();
