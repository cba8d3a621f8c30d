// Stand-in: kapı paneli (door panel), for these tests only. Not the real device: a TcpListener on
// 127.0.0.1 that answers, on one connection, the four reads PanelTarayici.BilgileriOkuAsync sends
// (GetDeviceId, GetDeviceSettings2, GetDeviceSettings3, GetTime). Its frames are written from the
// protocol table, not by PanelCommandBuilder. Sunucu IP 198.51.100.1 (geçerli), push portu 9783,
// saati UTC+3'ün 600 sn gerisinde. Sessiz: istekleri alır, hiç yanıt vermez.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LorreNix.KopruAyarlayici.Tests;

public sealed class PanelTaklidi : IDisposable
{
    private readonly TcpListener _dinleyici = new(IPAddress.Loopback, 0);

    public string Kimlik { get; init; } = "LNX0001";
    public bool Sessiz { get; init; }
    public int Port => ((IPEndPoint)_dinleyici.LocalEndpoint).Port;
    public string Adres => "127.0.0.1:" + Port;

    public PanelTaklidi()
    {
        _dinleyici.Start();
        _ = Task.Run(DinleAsync);
    }

    private async Task DinleAsync()
    {
        try
        {
            while (true)
            {
                using var istemci = await _dinleyici.AcceptTcpClientAsync();
                var akis = istemci.GetStream();
                // Get… istekleri veri taşımaz: her biri 6 baytlık çerçeve
                var istek = new byte[6];
                while (await akis.ReadAsync(istek, 0, 6) == 6)
                {
                    if (Sessiz) continue;
                    var yanit = Yanit(istek[4]);
                    await akis.WriteAsync(yanit, 0, yanit.Length);
                }
            }
        }
        catch { } // Dispose dinleyiciyi kapatır
    }

    private byte[] Yanit(byte komut)
    {
        var veri = new byte[komut switch { 0x03 => 14, 0x05 => 32, 0x07 => 17, _ => 6 }];
        switch (komut)
        {
            case 0x03: Encoding.ASCII.GetBytes(Kimlik).CopyTo(veri, 2); break;
            case 0x05: new byte[] { 198, 51, 100, 1, 0, 0, 1 }.CopyTo(veri, 0); break;
            case 0x07: veri[2] = 0x26; veri[3] = 0x37; break; // push portu 9783
            case 0x09:
                var t = DateTime.UtcNow.AddHours(3).AddSeconds(-600);
                new[] { t.Day, t.Month, t.Year - 2000, t.Hour, t.Minute, t.Second }.Select(b => (byte)b).ToArray().CopyTo(veri, 0);
                break;
        }
        var cerceve = new byte[6 + veri.Length];
        new byte[] { 0x55, 0x55, 0xCC, 0xCC, (byte)(komut + 1), (byte)cerceve.Length }.CopyTo(cerceve, 0);
        veri.CopyTo(cerceve, 6);
        return cerceve;
    }

    public void Dispose() => _dinleyici.Stop();
}
