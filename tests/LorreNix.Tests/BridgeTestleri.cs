/*
 * Tests the panel bridge at three levels. The first is its daily file logger. The second covers,
 * in process, the panel client's retry rule and the parsing of cloud commands. The third starts
 * the built bridge as a child dotnet process against a loopback panel and a loopback WebSocket
 * cloud. Those process tests pass settings on the command line, play the cloud side of the
 * conversation, then poll the bridge's log files in a fresh data folder until the expected lines
 * appear or 20 seconds pass. They refuse to run unless loopback is the only active interface.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using Microsoft.Extensions.Logging;
using LorreNix.PanelBridge;
using LorreNix.PanelBridge.Bulut;
using LorreNix.PanelBridge.Panel;

namespace LorreNix.Tests;

/// <summary>Köprü: dosya günlüğü, panel istemcisinin tekrar kuralı, komut denetimi ve derlenmiş köprünün kendisi.</summary>
public class BridgeTestleri
{
    /// <summary>
    /// The fake cloud expects exactly this value back in the bridge's kimlik message.
    /// </summary>
    private const string Anahtar = "PAK-0123abcdef-0123456789abcdef0123456789abcdef0123456789abcdef";

    [Fact]
    public void Dosya_gunlugu_satir_bicimi_ve_eski_dosya_temizligi()
    {
        var klasor = Directory.CreateTempSubdirectory("lnx-gunluk-").FullName;
        try
        {
            // Builds the path of the log file for a given number of days before today, using the
            // kopru-yyyy-MM-dd.log pattern.
            string Dosya(int gunOnce) => Path.Combine(klasor, $"kopru-{DateTime.Today.AddDays(-gunOnce):yyyy-MM-dd}.log");
            // Files 15 and 14 days old sit on either side of the retention limit: the asserts
            // below require the first to be gone and the second kept.
            File.WriteAllText(Dosya(15), "");
            File.WriteAllText(Dosya(14), "");

            using var saglayici = new DosyaGunlukcuSaglayici(klasor);
            // The category is written as just "Worker" and the level as UYARI. The template is
            // filled with 5, and the exception goes on its own line, indented four spaces, as
            // type: message.
            saglayici.CreateLogger("LorreNix.PanelBridge.Worker").LogWarning(new InvalidOperationException("bozuk"), "Uyarı {No}", 5);

            Assert.False(File.Exists(Dosya(15)));
            Assert.True(File.Exists(Dosya(14)));
            // The pattern is anchored to the whole file, so exactly one two-line entry may be
            // written; \r?\n accepts either line ending.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d \[UYARI\] Worker: Uyarı 5\r?\n    InvalidOperationException: bozuk\r?\n$",
                File.ReadAllText(Dosya(0)));
        }
        finally
        {
            Directory.Delete(klasor, true);
        }
    }

    /// <summary>
    /// The first frame is six bytes with code 0x01, the other eight bytes with code 0x21.
    /// yanitsizKapat 1 closes only the first connection unanswered, so the 0x01 frame succeeds on a
    /// second connection. The 0x21 frame makes one connection and fails with IOException when
    /// closed, or TimeoutException when the panel stays silent.
    /// </summary>
    [Theory]
    [InlineData("5555CCCC0106", false, 2)]    // okuma: panel yanıtsız kapatınca yeniden denenir
    [InlineData("5555CCCC21080101", true, 1)] // yazma: gönderildikten sonra panel susarsa yeniden denenmez
    [InlineData("5555CCCC21080101", false, 1)] // yazma: gönderildikten sonra panel yanıtsız kapatırsa da yeniden denenmez
    public async Task Yanitsiz_panelde_tekrar_kurali(string komutHex, bool sessiz, int baglanti)
    {
        using var panel = new SahtePanel(yanitsizKapat: 1, sessiz: sessiz);
        // The 2-second timeout bounds how long the silent-panel case waits.
        var gorev = new PanelDirectClient().KomutGonderVeYanitAlAsync(
            new PanelHedefi("127.0.0.1", panel.Port), Convert.FromHexString(komutHex), TimeSpan.FromSeconds(2));
        if (baglanti > 1)
            Assert.Equal(SahtePanel.Yanit(0x01), await gorev);
        else
        {
            var hata = await Assert.ThrowsAnyAsync<Exception>(() => gorev);
            // The full exception text is the failure message, so a wrong exception type shows what
            // was actually thrown.
            Assert.True(sessiz ? hata is TimeoutException : hata is IOException, hata.ToString());
        }
        // The connection count is what proves whether a retry happened.
        Assert.Equal(baglanti, panel.BaglantiSayisi);
    }

    /// <summary>
    /// The rejected inputs are: an empty string; 514 hex characters; an odd number of digits;
    /// non-hex "GG"; a five-byte frame; and a first byte of 0x54 instead of 0x55.
    /// </summary>
    [Theory]
    [InlineData("", 0)]
    [InlineData("5555CCCC", 253)] // 514 karakter
    [InlineData("5555CCCC010", 0)]
    [InlineData("5555CCCC01GG", 0)]
    [InlineData("5555CCCC01", 0)]
    [InlineData("5455CCCC0106", 0)]
    public void Bulut_komutu_reddedilir(string hex, int sifirDolgu) =>
        Assert.Throws<ArgumentException>(() => PanelKomutIsleyici.KomutuCoz(hex + string.Concat(Enumerable.Repeat("00", sifirDolgu))));

    [Fact]
    public Task Kopru_panele_ve_buluta_baglanir_komutlari_yanitlar() => KopruyuCalistirAsync(async (ws, ct) =>
    {
        // Authentication succeeds first. Then three commands are sent without waiting for replies:
        // a valid one for the mapped PNL1, one for an unmapped serial, and one cut to five bytes.
        await SahteBulut.GonderAsync(ws, new { cmd = "kimlikSonuc", basarili = true }, ct);
        foreach (var (id, seri, hex) in new[] { ("1", "PNL1", "5555CCCC0906"), ("2", "YOK", "5555CCCC0906"), ("3", "PNL1", "5555CCCC09") })
            await SahteBulut.GonderAsync(ws, new { cmd = "panelKomut", istekId = id, panelSeriNo = seri, komutHex = hex }, ct);

        var sonuclar = new Dictionary<string, string>();
        // Results are keyed by istekId, so the order in which replies arrive does not matter.
        while (sonuclar.Count < 3)
        {
            var m = await SahteBulut.AlAsync(ws, ct);
            // yanit and hata are joined because a missing key renders as empty, so one string
            // covers both success and failure.
            sonuclar[(string)m["istekId"]!] = $"{m["cmd"]} {m["basarili"]} {m["yanit"]}{m["hata"]}";
        }
        // Request 1 has code 0x09, so SahtePanel answers 0x0A with length 7 and the data byte 2.
        Assert.Equal(new Dictionary<string, string>
        {
            ["1"] = "panelKomutSonuc true 5555CCCC0A0702",
            ["2"] = "panelKomutSonuc false 'YOK' için bu köprüde IP eşlemesi tanımlı değil.",
            ["3"] = "panelKomutSonuc false Geçersiz komut.",
        }, sonuclar);
    }, "Kanıt testi BAŞARILI — panel yanıt verdi, okuyucu sayısı: 2", "kimlik doğrulaması BAŞARILI",
       "[HATA] Worker: Discover2 taraması başarısız.");

    [Fact]
    public Task Reddedilen_anahtar_gunluge_BASARISIZ_yazilir() => KopruyuCalistirAsync(
        (ws, ct) => SahteBulut.GonderAsync(ws, new { cmd = "kimlikSonuc", basarili = false, mesaj = "anahtar iptal" }, ct),
        "kimlik doğrulaması BAŞARISIZ: anahtar iptal");

    /// <summary>
    /// Derlenmiş köprüyü Program.cs'nin kurduğu haliyle, sahte panel ve sahte buluta karşı çalıştırır; bulutun kimlik
    /// mesajını alır, <paramref name="bulutta"/>'yı yürütür ve beklenen satırlar günlüğe düşene kadar (en çok 20 sn) bekler.
    /// </summary>
    private static async Task KopruyuCalistirAsync(Func<WebSocket, CancellationToken, Task> bulutta, params string[] satirlar)
    {
        // The bridge broadcasts discovery at start: it may only run where loopback is the sole network.
        var acik = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.OperationalStatus != OperationalStatus.Down)
            .Select(n => n.Name).ToList();
        // Failing here prevents the bridge process from starting anywhere its discovery broadcast
        // could reach another network.
        Assert.True(acik.Count == 0, "Köprü keşif yayını yapar: bu testi yalnız loopback'li bir ağ ad alanında çalıştırın " +
            "(unshare -n sh -c 'ip link set lo up && dotnet test … --no-build'). Açık arayüzler: " + string.Join(", ", acik));

        // The data folder gets a random eight-character name under the common application data
        // folder. Only that name is passed as VeriKlasoru, and logs are later read from its gunluk
        // subfolder.
        var veri = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "LorreNixTest-" + Guid.NewGuid().ToString("N")[..8]);
        using var panel = new SahtePanel();
        using var bulut = new SahteBulut();
        // One 20-second budget covers accepting the connection, every message and the log polling.
        using var iptal = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var adres = $"127.0.0.1:{panel.Port}";
        var bilgi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // Settings are passed as command-line configuration keys. PanelEslesmeleri:PNL1 maps the
        // serial used by the cloud commands to the fake panel, and TestPanelIp points the proof
        // test at the same panel.
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "LorreNixPanelBridge.dll"),
                     "--PanelBridge:VeriKlasoru=" + Path.GetFileName(veri), "--PanelBridge:TestPanelIp=" + adres,
                     "--PanelBridge:BulutWsUrl=" + bulut.Url, "--PanelBridge:Token=" + Anahtar,
                     "--PanelBridge:PanelEslesmeleri:PNL1=" + adres })
            bilgi.ArgumentList.Add(a);

        using var surec = Process.Start(bilgi)!;
        // Both redirected streams are read and discarded, so a full output pipe cannot block the
        // child process.
        surec.OutputDataReceived += delegate { };
        surec.ErrorDataReceived += delegate { };
        surec.BeginOutputReadLine();
        surec.BeginErrorReadLine();
        try
        {
            // The first message the bridge sends on the socket must be kimlik, carrying the
            // configured key.
            using var ws = await bulut.KabulEtAsync(iptal.Token);
            var kimlik = await SahteBulut.AlAsync(ws, iptal.Token);
            Assert.Equal(("kimlik", Anahtar), ((string?)kimlik["cmd"], (string?)kimlik["anahtar"]));
            await bulutta(ws, iptal.Token);

            var gunluk = "";
            // Every 200 ms all .log files are reread and joined, until each expected line is
            // present or the token expires. The asserts after the loop then name any line that is
            // still missing.
            while (!satirlar.All(gunluk.Contains) && !iptal.IsCancellationRequested)
            {
                await Task.Delay(200);
                // IOException is ignored because the folder may not exist yet or a file may be
                // locked; the next poll tries again.
                try { gunluk = string.Concat(Directory.GetFiles(Path.Combine(veri, "gunluk"), "*.log").Select(File.ReadAllText)); }
                catch (IOException) { }
            }
            foreach (var satir in satirlar)
                Assert.Contains(satir, gunluk);
        }
        finally
        {
            // Kill(true) ends the whole process tree, and WaitForExit lets the process release its
            // files before the folder is deleted.
            surec.Kill(true);
            surec.WaitForExit();
            if (Directory.Exists(veri)) Directory.Delete(veri, true);
        }
    }
}
