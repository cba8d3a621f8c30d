/*
 * Finds panels on the local network by broadcasting a Discover2 packet on UDP port 9781 three
 * times, 100 ms apart. Replies are then collected until the timeout, 2 s by default, runs out.
 * Replies that PanelCommandBuilder parses are stored by IP, so a later reply from the same address
 * replaces the earlier one.
 */
using System.Net;
using System.Net.Sockets;
using LorreNix.PanelProtokol;

namespace LorreNix.PanelBridge.Panel;

/// <summary>Yerel ağda Discover2 yayını gönderip panelleri tespit eder (her IP için tek kayıt).</summary>
public class PanelKesifServisi
{
    public const int Port = 9781;

    public async Task<List<PanelDiscoverBilgisi>> KesfetAsync(TimeSpan? sure = null, CancellationToken iptalToken = default)
    {
        var panelBilgileri = new Dictionary<string, PanelDiscoverBilgisi>();
        using var udp = new UdpClient();
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        // The socket binds to the same port it broadcasts to so that replies sent to that port are
        // received. ReuseAddress is set before Bind so another socket can share it.
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, Port));
        udp.EnableBroadcast = true;
        using var zamanAsimiKaynagi = CancellationTokenSource.CreateLinkedTokenSource(iptalToken);
        // The timeout starts here, so the three broadcasts use part of the listening window.
        zamanAsimiKaynagi.CancelAfter(sure ?? TimeSpan.FromSeconds(2));
        var yayin = PanelCommandBuilder.CreateDiscover2Command(false);

        var hedef = new IPEndPoint(IPAddress.Broadcast, Port);
        try
        {
            const int YayinDenemesi = 3;
            for (var d = 0; d < YayinDenemesi; d++)
            {
                await udp.SendAsync(yayin, hedef, zamanAsimiKaynagi.Token);
                await Task.Delay(100, zamanAsimiKaynagi.Token);
            }
            // The loop normally ends when ReceiveAsync throws on timeout.
            while (!zamanAsimiKaynagi.IsCancellationRequested)
            {
                var sonuc = await udp.ReceiveAsync(zamanAsimiKaynagi.Token);
                if (PanelCommandBuilder.TryParseDiscover2Response(sonuc.Buffer, out var bilgi))
                    panelBilgileri[bilgi.IpAdresi] = bilgi;
            }
        }
        catch (OperationCanceledException) when (!iptalToken.IsCancellationRequested)
        {
            // Keşif süresi doldu
        }
        // Reached after the timeout. If the caller cancels, the exception propagates and the
        // collected entries are not returned.
        return panelBilgileri.Values.ToList();
    }
}
