/*
 * Finds panels on the local IPv4 networks and fills in details read from each one. TaraAsync first
 * collects panels that answer a UDP discovery broadcast. It then probes hosts 1–254 of each active
 * interface's /24 prefix for an open TCP command port. Both passes merge into one dictionary keyed
 * by IP, so a panel is listed once. Each found panel is then queried in IP order, one at a time,
 * through BilgileriOkuAsync, which stores results or an error text on the panel instead of
 * throwing. Progress runs 0–20 for discovery, 20–80 for probing and 80–100 for reading.
 */
using LorreNix.PanelProtokol;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace LorreNix.KopruAyarlayici.Cekirdek;

/// <summary>
/// Ağda panel arar. İki adımlı: önce panelin kendi keşif UDP'si (9781,
/// broadcast), sonra 1-254'ü TCP 9780 ile araştırır.
/// Bulunan her panelden cihaz kimliği + sunucu IP'si okunur.
/// </summary>
public static class PanelTarayici
{
    public const int KesifPortu = 9781;
    public const int KomutPortu = 9780;

    /// <summary>
    /// Connect wait per address; with 32 probes at once, the 254 hosts of one /24 take 8 rounds, so
    /// about 3.2 s when nothing answers.
    /// </summary>
    private const int TcpDenemeMs = 400;
    private const int EszamanliDeneme = 32;

    public static async Task<List<BulunanPanel>> TaraAsync(
        IProgress<(int Yuzde, string Durum)>? ilerleme = null,
        CancellationToken iptal = default)
    {
        // Concurrent because the parallel probe callbacks write to it; ordinal IP keys let the TCP
        // pass skip panels already found by discovery.
        var bulunanlar = new System.Collections.Concurrent.ConcurrentDictionary<string, BulunanPanel>(StringComparer.Ordinal);

        // 1. UDP keşif — birkaç panel varsa hepsini bir anda yakalar
        ilerleme?.Report((5, "Ağa keşif yayını gönderiliyor..."));
        // Only discovery replies carry gateway, mask and MAC, so panels found later by TCP probing
        // have these fields empty.
        foreach (PanelDiscoverBilgisi k in await UdpKesfetAsync(iptal))
            bulunanlar[k.IpAdresi] = new BulunanPanel
            {
                Ip = k.IpAdresi,
                AgGecidi = k.Gateway,
                Maske = k.SubnetMask,
                Mac = k.MacAddress,
            };

        ilerleme?.Report((20, $"Keşifte {bulunanlar.Count} panel bulundu, ağ taranıyor..."));

        // 2. TCP — keşif panele ulaşamadıysa da (farklı VLAN, yayını kesen switch) araştırır
        var adresler = TaranacakAdresler();
        // Incremented atomically because probe callbacks run in parallel.
        int denenen = 0;
        try
        {
            // Cancellation during probing is swallowed below, so panels found so far still reach
            // the reading step, which checks the token itself.
            await Parallel.ForEachAsync(
                adresler,
                new ParallelOptions { MaxDegreeOfParallelism = EszamanliDeneme, CancellationToken = iptal },
                async (ip, jeton) =>
                {
                    // TryAdd leaves an existing entry untouched.
                    if (!bulunanlar.ContainsKey(ip) && await PortAcikMiAsync(ip, KomutPortu, TcpDenemeMs, jeton))
                        bulunanlar.TryAdd(ip, new BulunanPanel { Ip = ip });

                    int d = Interlocked.Increment(ref denenen);
                    // Progress every 16 addresses: after 128 of 254 it reports 20 +
                    // (int)(60·128/254) = 20 + 30 = 50.
                    if (d % 16 == 0)
                        ilerleme?.Report((20 + (int)(60.0 * d / Math.Max(1, adresler.Count)),
                            $"Ağ taranıyor... ({d}/{adresler.Count})"));
                });
        }
        catch (OperationCanceledException) { }

        // 3. Her panelden bilgi — tek tek, biri takılırsa diğerleri etkilenmesin
        var liste = bulunanlar.Values.OrderBy(p => p.Ip).ToList();
        for (int i = 0; i < liste.Count; i++)
        {
            // On cancellation the remaining panels are returned with default detail fields.
            if (iptal.IsCancellationRequested) break;
            // With 4 panels, the third (i = 2) reports 80 + 10 = 90.
            ilerleme?.Report((80 + (int)(20.0 * i / Math.Max(1, liste.Count)), liste[i].Ip + " okunuyor..."));
            await BilgileriOkuAsync(liste[i], iptal);
        }

        ilerleme?.Report((100, liste.Count == 0 ? "Ağda panel bulunamadı." : $"{liste.Count} panel bulundu."));
        return liste;
    }

    /// <summary>
    /// Sends four requests in a fixed order over one TCP connection, waiting for each reply before
    /// sending the next. A reply that does not parse leaves its fields unchanged without stopping
    /// the rest, and any exception marks the panel unreadable. Callers can use it on its own to
    /// refresh a single panel.
    /// </summary>
    public static async Task BilgileriOkuAsync(BulunanPanel panel, CancellationToken iptal = default)
    {
        try
        {
            using var istemci = new TcpClient();
            // Connect is capped at 5 s.
            await istemci.ConnectAsync(panel.Ip, panel.Port).WaitAsync(TimeSpan.FromSeconds(5), iptal);
            using NetworkStream akis = istemci.GetStream();

            async Task<byte[]> KomutAsync(byte[] komut)
            {
                await akis.WriteAsync(komut, iptal);
                // Panel her komuta tek ve kısa cevap veriyor — tek okuma yeterli
                var tampon = new byte[512];
                // A read past 5 s makes WaitAsync throw TimeoutException, which the catch below
                // turns into the timeout text.
                int n = await akis.ReadAsync(tampon, iptal).AsTask().WaitAsync(TimeSpan.FromSeconds(5), iptal);
                return tampon.Take(n).ToArray();
            }

            if (PanelCommandBuilder.TryParseGetDeviceIdResponse(await KomutAsync(PanelCommandBuilder.CreateGetDeviceIdCommand()), out var kimlik))
                panel.SeriNo = kimlik.DeviceNameId;

            if (PanelCommandBuilder.TryParseDeviceSettings2Response(await KomutAsync(PanelCommandBuilder.CreateGetDeviceSettings2Command()), out var ag))
            {
                panel.SunucuIp = ag.ServerIpMetin;
                // A non-zero valid flag counts as an active server address.
                panel.SunucuIpAktif = ag.ServerIpValid != 0;
            }

            if (PanelCommandBuilder.TryParseDeviceSettings3Response(await KomutAsync(PanelCommandBuilder.CreateGetDeviceSettings3Command()), out var ayar) && ayar != null)
                panel.PushPortu = ayar.PushPortu;

            // Positive drift means the panel runs ahead: a panel showing 12:00:30 when UTC+3 is
            // 12:00:00 gives +30 s.
            if (PanelCommandBuilder.TryParseGetTimeResponse(await KomutAsync(PanelCommandBuilder.CreateGetTimeCommand()), out var panelSaati))
                // Panel saati UTC+3 kabul edilip şimdiki zamanla karşılaştırılıyor
                panel.SaatSapmasi = (panelSaati - DateTime.UtcNow.AddHours(3)).TotalSeconds;

            // Reached only when all four exchanges finish without an exception; clears any earlier
            // error text.
            panel.Okunabildi = true;
            panel.OkumaHatasi = "";
        }
        catch (Exception hata)
        {
            panel.Okunabildi = false;
            // Timeouts and cancellations share one message; other errors keep the exception's own
            // message.
            panel.OkumaHatasi = hata is TimeoutException or OperationCanceledException
                ? "Panel yanıt vermedi (zaman aşımı)"
                : hata.Message;
        }
    }

    /// <summary>
    /// Keşif komutunu broadcast adresine üç kez yollar ve 3 saniye boyunca gelen cevapları toplar.
    /// </summary>
    private static async Task<List<PanelDiscoverBilgisi>> UdpKesfetAsync(CancellationToken iptal)
    {
        // Keyed by IP, so repeated replies to the three waves collapse to one entry.
        var sonuc = new Dictionary<string, PanelDiscoverBilgisi>();
        try
        {
            using var udp = new UdpClient();
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // Bound to the discovery port on all interfaces, so replies sent to that port arrive
            // on this socket.
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, KesifPortu));
            udp.EnableBroadcast = true;

            using var zamanaski = CancellationTokenSource.CreateLinkedTokenSource(iptal);
            // The 3 s budget covers sending as well as listening.
            zamanaski.CancelAfter(TimeSpan.FromSeconds(3));

            byte[] istek = PanelCommandBuilder.CreateDiscover2Command();
            var broadcast = new IPEndPoint(IPAddress.Broadcast, KesifPortu);

            // Üç dalga — tek paket yolda düşebiliyor
            for (int i = 0; i < 3; i++)
            {
                await udp.SendAsync(istek, broadcast, zamanaski.Token);
                await Task.Delay(100, zamanaski.Token);
            }

            // The loop normally ends when ReceiveAsync throws on the expired token, which the
            // catch below absorbs.
            while (!zamanaski.IsCancellationRequested)
            {
                UdpReceiveResult yanit = await udp.ReceiveAsync(zamanaski.Token);
                if (PanelCommandBuilder.TryParseDiscover2Response(yanit.Buffer, out var bilgi))
                    sonuc[bilgi.IpAdresi] = bilgi;
            }
        }
        catch (OperationCanceledException) { }
        catch { }

        // Whatever was collected before a timeout or error is returned.
        return sonuc.Values.ToList();
    }

    private static List<string> TaranacakAdresler()
    {
        var agOnekleri = new HashSet<string>(StringComparer.Ordinal);

        foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;

            foreach (UnicastIPAddressInformation adres in ni.GetIPProperties().UnicastAddresses)
            {
                if (adres.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                string[] parca = adres.Address.ToString().Split('.');
                if (parca.Length == 4) agOnekleri.Add($"{parca[0]}.{parca[1]}.{parca[2]}");
            }
        }

        return agOnekleri
            .SelectMany(o => Enumerable.Range(1, 254).Select(s => $"{o}.{s}"))
            .ToList();
    }

    /// <summary>
    /// Races the connect against a delay and returns true only if the connect finished first and
    /// the socket reports connected. Refusal, timeout, cancellation and other errors all give
    /// false.
    /// </summary>
    private static async Task<bool> PortAcikMiAsync(string ip, int port, int zamanasimiMs, CancellationToken iptal)
    {
        try
        {
            using var istemci = new TcpClient();
            Task baglanti = istemci.ConnectAsync(ip, port, iptal).AsTask();
            return await Task.WhenAny(baglanti, Task.Delay(zamanasimiMs, iptal)) == baglanti && istemci.Connected;
        }
        catch
        {
            return false;
        }
    }
}
