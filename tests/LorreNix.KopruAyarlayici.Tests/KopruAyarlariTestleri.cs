/*
 * Tests how the configurator finds and edits a real appsettings.json in one fixed data folder, so
 * parallel test runs are turned off for the whole assembly. The base class gives every test an
 * empty folder and removes it afterwards. The tests check that the three write methods change the
 * file and keep the content from before the last write as a .bak. They also check that a rejected
 * cloud address leaves the file byte-for-byte unchanged and writes no backup.
 */
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorreNix.KopruAyarlayici.Tests;

/// <summary>
/// Veri klasörü (--veri=) statik olduğundan bütün testler tek klasörü paylaşır:
/// /usr/share/LnxAyarTest. Her test boş klasörle başlar, sonunda klasör silinir.
/// </summary>
public abstract class VeriKlasoruTesti : IDisposable
{
    /// <summary>
    /// The part between "PAK-" and the next dash, 0123456789, is what the settings summary reports
    /// as TokenOnEki.
    /// </summary>
    protected const string Token = "PAK-0123456789-0123456789abcdef0123456789abcdef0123456789abcdef";

    protected VeriKlasoruTesti()
    {
        // The data folder is set before Dispose and CreateDirectory read
        // KopruAyarlari.ProgramDataKlasoru and GunlukOkuyucu.Klasor.
        KopruAyarlari.OrtamiAyarla(["--veri=LnxAyarTest"]);
        // Dispose runs first so that anything left by an earlier test or an aborted run is
        // removed, and each test starts empty.
        Dispose();
        Directory.CreateDirectory(GunlukOkuyucu.Klasor);
    }

    protected static string Yol(string ad) => Path.Combine(KopruAyarlari.ProgramDataKlasoru, ad);

    /// <summary>
    /// In the triple-dollar raw string, {{{x}}} is interpolation and single braces are literal
    /// JSON. The result has one PanelEslesmeleri entry and an extra top-level key.
    /// </summary>
    protected static string Ayar(string url, string token, string seri, string adres) =>
        $$$"""{"PanelBridge":{"BulutWsUrl":"{{{url}}}","Token":"{{{token}}}","PanelEslesmeleri":{"{{{seri}}}":"{{{adres}}}"}},"Ek":1}""";

    protected static KopruAyarlari AyarDosyasiYaz(string json)
    {
        File.WriteAllText(Yol("appsettings.json"), json);
        var ayarlar = new KopruAyarlari();
        // The test stops here unless Bul finds the file that was just written.
        Assert.True(ayarlar.Bul());
        return ayarlar;
    }

    public void Dispose()
    {
        if (Directory.Exists(KopruAyarlari.ProgramDataKlasoru))
            Directory.Delete(KopruAyarlari.ProgramDataKlasoru, true);
    }
}

public class KopruAyarlariTestleri : VeriKlasoruTesti
{
    [Fact]
    public void Bul_dosyayi_bulur_uc_yazma_dosyayi_degistirir_ve_bak_birakir()
    {
        var ayarlar = AyarDosyasiYaz(Ayar("", "", "ESKI01", "127.0.0.1"));
        Assert.Equal((Yol("appsettings.json"), "ProgramData"), (ayarlar.DosyaYolu, ayarlar.KaynakAciklamasi));

        ayarlar.BulutAdresiYaz("wss://bulut.example/ws/bridge");
        ayarlar.TokenYaz(Token);
        // The content is captured before the third write. The .bak must therefore hold the state
        // after the first two writes, which shows that each write backs up the file as it was just
        // before that write.
        var oncesi = File.ReadAllText(Yol("appsettings.json"));
        ayarlar.PanelleriYaz([new PanelEslemesi("LNX0001", "127.0.0.1:9780")]);

        var ozet = ayarlar.Oku()!;
        Assert.Equal(("wss://bulut.example/ws/bridge", "0123456789"), (ozet.BulutWsUrl, ozet.TokenOnEki));
        Assert.Equal(new[] { new PanelEslemesi("LNX0001", "127.0.0.1:9780") }, ozet.Paneller);
        Assert.Equal(oncesi, File.ReadAllText(Yol("appsettings.json.bak")));
    }

    [Fact]
    public void Guvensiz_adres_dosyayi_degistirmez()
    {
        var json = Ayar("", "", "LNX0001", "127.0.0.1");
        var ayarlar = AyarDosyasiYaz(json);

        Assert.Throws<ArgumentException>(() => ayarlar.BulutAdresiYaz("ws://bulut.example/ws/bridge"));

        Assert.Equal(json, File.ReadAllText(Yol("appsettings.json")));
        Assert.False(File.Exists(Yol("appsettings.json.bak")));
    }
}
