// Stand-in: kapı paneli (door panel). The real device is not here; this program answers the
// panel command protocol (TCP, komut portu 9780) and discovery (UDP 9781) so that the bridge and
// the configurator can be run on this machine. It writes its frames itself from the protocol
// table (55 55 CC CC | KOMUT | UZUNLUK | VERİ, response code = request code + 1) and does not
// use PanelCommandBuilder, so that a fault in the builder shows.
//
// Seçenekler: --ip, --komut-portu, --kimlik, --sunucu-ip, --push-portu, --saat-farki-sn,
// --okuyucu-sayisi, --maske, --ag-gecidi, --mac
using System.Net;
using System.Net.Sockets;
using System.Text;

const int KesifPortu = 9781;

string? Secenek(string ad, string? varsayilan)
{
    var i = Array.IndexOf(args, "--" + ad);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : varsayilan;
}

var ip = IPAddress.Parse(Secenek("ip", "127.0.0.1")!);
var komutPortu = ushort.Parse(Secenek("komut-portu", "9780")!);
var kimlik = Secenek("kimlik", "PANEL1")!;
var sunucuIp = Secenek("sunucu-ip", null);
var pushPortu = ushort.Parse(Secenek("push-portu", "9783")!);
var saatFarkiSn = int.Parse(Secenek("saat-farki-sn", "0")!);
var okuyucuSayisi = byte.Parse(Secenek("okuyucu-sayisi", "2")!);
var maske = IPAddress.Parse(Secenek("maske", "255.255.255.0")!);
var agGecidi = IPAddress.Parse(Secenek("ag-gecidi", "0.0.0.0")!);
// Default MAC: 02:00 + the IP's four bytes, so stand-ins on different IPs differ.
var mac = Convert.FromHexString((Secenek("mac", null) ?? "0200" + Convert.ToHexString(ip.GetAddressBytes()))
    .Replace(":", "").Replace("-", ""));

// Panelin tuttuğu durum: SetLevelInfo ve SetReaderInfo bunları değiştirir.
var seviyeler = new SortedDictionary<byte, bool>();
var okuyucular = new SortedDictionary<byte, string>();
var kilit = new object();

byte[] Cerceve(byte kod, params byte[] veri)
{
    var c = new byte[6 + veri.Length];
    c[0] = 0x55; c[1] = 0x55; c[2] = 0xCC; c[3] = 0xCC;
    c[4] = kod;
    c[5] = (byte)c.Length;
    veri.CopyTo(c, 6);
    return c;
}

byte[] Metin(string s, int uzunluk)
{
    var b = new byte[uzunluk];
    Encoding.ASCII.GetBytes(s, 0, Math.Min(s.Length, uzunluk), b, 0);
    return b;
}

void Yaz(string satir) => Console.WriteLine($"[{ip}] {satir}");

void DurumuYaz()
{
    lock (kilit)
    {
        Yaz("okuyucular: " + (okuyucular.Count == 0 ? "-" : string.Join("; ", okuyucular.Select(o => $"{o.Key}: {o.Value}"))));
        Yaz("seviyeler: " + (seviyeler.Count == 0 ? "-" : string.Join("; ", seviyeler.Select(s => $"seviye {s.Key}={(s.Value ? "aktif" : "pasif")}"))));
    }
}

// Bir isteğe yanıt; bilinmeyen ya da eksik komut için null (yanıt yok).
byte[]? Yanitla(byte[] istek)
{
    var kod = istek[4];
    var veri = istek.AsSpan(6);
    switch (kod)
    {
        case 0x01:
            Yaz($"GetDeviceInfo → {okuyucuSayisi} okuyucu");
            return Cerceve(0x02, okuyucuSayisi);
        case 0x03:
            Yaz($"GetDeviceId → {kimlik}");
            return Cerceve(0x04, [0, 0, .. Metin(kimlik, 12)]);
        case 0x05:
        {
            var sunucu = sunucuIp is null ? new byte[4] : IPAddress.Parse(sunucuIp).GetAddressBytes();
            Yaz($"GetDeviceSettings2 → sunucu {(sunucuIp is null ? "yok (0.0.0.0)" : sunucuIp)}");
            // ServerIp, AccessValid, AccessAllId, ServerIpValid, DisplayType, ButtonType,
            // ButtonCardModeValid, MasterCardModeValid, MasterCard (5), Name (16)
            return Cerceve(0x06, [.. sunucu, 0, 0, (byte)(sunucuIp is null ? 0 : 1), 0, 0, 0, 0, .. new byte[5], .. Metin(kimlik, 16)]);
        }
        case 0x07:
            Yaz($"GetDeviceSettings3 → komut {komutPortu}, push {pushPortu}, udp {KesifPortu}");
            // Ports big-endian, then RoleCarpani … BarkodMinTolerans (11 bytes).
            return Cerceve(0x08, [(byte)(komutPortu >> 8), (byte)komutPortu, (byte)(pushPortu >> 8), (byte)pushPortu,
                (byte)(KesifPortu >> 8), (byte)(KesifPortu & 0xFF), 1, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0]);
        case 0x09:
        {
            // Panel saati UTC+3 (+ seçenekle verilen sapma).
            var s = DateTime.UtcNow.AddHours(3).AddSeconds(saatFarkiSn);
            Yaz($"GetTime → {s:dd.MM.yyyy HH:mm:ss}");
            return Cerceve(0x0A, (byte)s.Day, (byte)s.Month, (byte)(s.Year - 2000), (byte)s.Hour, (byte)s.Minute, (byte)s.Second);
        }
        case 0x21 when veri.Length >= 2:
        {
            bool aktif;
            lock (kilit) aktif = seviyeler[veri[0]] = veri[1] != 0;
            Yaz($"SetLevelInfo seviye {veri[0]} → {(aktif ? "aktif" : "pasif")}");
            var yanit = Cerceve(0x22, veri[0], (byte)(aktif ? 1 : 0));
            DurumuYaz();
            return yanit;
        }
        case 0x23 when veri.Length >= 9:
        {
            var ayar = $"tip {veri[1]}, soket {veri[2]}, yön {veri[3]}, seviye {veri[4]}, antipassback {veri[5]}, röle {veri[6]}, röle süresi {veri[7]} sn, log {veri[8]}";
            lock (kilit) okuyucular[veri[0]] = ayar;
            Yaz($"SetReaderInfo okuyucu {veri[0]} → kabul");
            DurumuYaz();
            return Cerceve(0x24, 1);
        }
        default:
            Yaz($"bilinmeyen komut 0x{kod:X2} ({istek.Length} bayt) → yanıt yok");
            return null;
    }
}

async Task BaglantiyiIsleAsync(TcpClient istemci)
{
    using var _ = istemci;
    var akis = istemci.GetStream();
    var biriken = new List<byte>();
    var tampon = new byte[512];
    try
    {
        int n;
        while ((n = await akis.ReadAsync(tampon)) > 0)
        {
            biriken.AddRange(tampon.AsSpan(0, n));
            // Bir bağlantıda birden çok çerçeve gelebilir: uzunluk baytına göre bölünür.
            while (biriken.Count >= 6)
            {
                if (biriken[0] != 0x55 || biriken[1] != 0x55 || biriken[2] != 0xCC || biriken[3] != 0xCC || biriken[5] < 6)
                {
                    Yaz($"çerçeve dışı veri ({biriken.Count} bayt) atıldı");
                    biriken.Clear();
                    break;
                }
                int uzunluk = biriken[5];
                if (biriken.Count < uzunluk) break;
                var istek = biriken.GetRange(0, uzunluk).ToArray();
                biriken.RemoveRange(0, uzunluk);
                var yanit = Yanitla(istek);
                if (yanit != null) await akis.WriteAsync(yanit);
            }
        }
    }
    catch (IOException) { }
}

async Task KesifiDinleAsync()
{
    using var udp = new UdpClient();
    udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
    udp.Client.Bind(new IPEndPoint(IPAddress.Any, KesifPortu));
    udp.EnableBroadcast = true;
    while (true)
    {
        var gelen = await udp.ReceiveAsync();
        var b = gelen.Buffer;
        // Yalnızca Discover2 isteği (0x31); yanıtlar (0x32) ve diğer her şey yok sayılır.
        if (b.Length < 6 || b[0] != 0x55 || b[1] != 0x55 || b[2] != 0xCC || b[3] != 0xCC || b[4] != 0x31) continue;
        // MAC, IP, mask, gateway, Key (4), DhcpIpGleaning, NetBIOS name (16)
        var yanit = Cerceve(0x32, [.. mac, .. ip.GetAddressBytes(), .. maske.GetAddressBytes(), .. agGecidi.GetAddressBytes(),
            0, 0, 0, 0, 0, .. Metin(kimlik, 16)]);
        await udp.SendAsync(yanit, gelen.RemoteEndPoint);
        Yaz($"Discover2 ({gelen.RemoteEndPoint}) → {kimlik}, {Convert.ToHexString(mac)}");
    }
}

var dinleyici = new TcpListener(ip, komutPortu);
dinleyici.Start();
var kesif = KesifiDinleAsync();
Yaz($"panel stand-in hazır: kimlik {kimlik}, komut {ip}:{komutPortu}, keşif 0.0.0.0:{KesifPortu}, {okuyucuSayisi} okuyucu");
_ = kesif.ContinueWith(t => Yaz($"keşif dinlenemiyor: {t.Exception?.GetBaseException().Message}"), TaskContinuationOptions.OnlyOnFaulted);
while (true)
{
    var istemci = await dinleyici.AcceptTcpClientAsync();
    _ = BaglantiyiIsleAsync(istemci);
}
