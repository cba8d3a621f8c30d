/*
 * Covers the shared settings rules. These are: which cloud addresses are accepted, the formats for
 * keys, serial numbers and panel addresses, and reading a settings summary from JSON. They also
 * include writes that change one key while keeping the rest, sorting log lines into cloud states,
 * and the masking filter for error reports. Most rules are checked as theories of input and
 * expected result, so each case is visible in the data rows.
 */
using System.Text.Json.Nodes;
using LorreNix.PanelProtokol;
using K = LorreNix.PanelProtokol.KopruAyarKurallari;

namespace LorreNix.Tests;

/// <summary>Köprü ayar kuralları ve hata raporu süzgeci.</summary>
public class KopruAyarKurallariTestleri
{
    private const string Onek = "0123abcdef";
    private const string Govde = "0123456789abcdef0123456789abcdef0123456789abcdef";
    /// <summary>
    /// The prefix is 10 lowercase hex characters and the body is 48 hex characters. KopruOnEki
    /// returns exactly the prefix.
    /// </summary>
    private const string Anahtar = "PAK-" + Onek + "-" + Govde;
    /// <summary>
    /// Holds unrelated keys at two levels so the tests can check that writes keep them.
    /// </summary>
    private const string Dosya = """{"Logging":{"Seviye":"Bilgi"},"PanelBridge":{"Token":"","Diger":1}}""";

    /// <summary>
    /// wss is accepted for any host, and ws only for 127.0.0.1. Plain ws elsewhere, https and an
    /// empty string are rejected, and the second assert requires hata to be empty exactly when the
    /// address is accepted.
    /// </summary>
    [Theory]
    [InlineData("wss://bulut.example/ws/bridge", true)]
    [InlineData("ws://127.0.0.1:5080/ws/bridge", true)]
    [InlineData("ws://bulut.example/ws/bridge", false)]
    [InlineData("https://bulut.example/ws/bridge", false)]
    [InlineData("", false)]
    public void Bulut_adresi_kurali(string adres, bool guvenli)
    {
        Assert.Equal(guvenli, K.BulutAdresiGuvenliMi(adres, out var hata));
        Assert.Equal(guvenli, hata == "");
    }

    /// <summary>
    /// An uppercase prefix, one extra body character, a short body or a blank string all give no
    /// prefix. TokenHatasi must return a message exactly when KopruOnEki returns null.
    /// </summary>
    [Theory]
    [InlineData(Anahtar, Onek)]
    [InlineData("PAK-0123ABCDEF-" + Govde, null)]
    [InlineData(Anahtar + "0", null)]
    [InlineData("PAK-" + Onek + "-0123", null)]
    [InlineData(" ", null)]
    public void Anahtar_kurali_ve_oneki(string anahtar, string? onek)
    {
        Assert.Equal(onek, HataRaporuSuzgeci.KopruOnEki(anahtar));
        Assert.Equal(onek == null, K.TokenHatasi(anahtar) != null);
    }

    /// <summary>
    /// A blank serial number, one of 13 characters and one containing a colon are rejected.
    /// </summary>
    [Theory]
    [InlineData("PNL001", true)]
    [InlineData(" ", false)]
    [InlineData("1234567890123", false)]
    [InlineData("PNL:1", false)]
    public void Seri_no_kurali(string seri, bool gecerli) => Assert.Equal(gecerli, K.SeriNoHatasi(seri) == null);

    /// <summary>
    /// An address without a port gets 9780, and surrounding spaces are trimmed. Port 0, a two-part
    /// address, IPv6, host names and an empty string yield null.
    /// </summary>
    [Theory]
    [InlineData("198.51.100.20", "198.51.100.20:9780")]
    [InlineData(" 198.51.100.20:9000 ", "198.51.100.20:9000")]
    [InlineData("198.51.100.20:0", null)]
    [InlineData("10.1", null)]
    [InlineData("::1", null)]
    [InlineData("bulut.example", null)]
    [InlineData("", null)]
    public void Panel_adresi_kurali(string deger, string? beklenen) =>
        Assert.Equal(beklenen, K.PanelAdresiAyristir(deger) is { } a ? $"{a.Ip}:{a.Port}" : null);

    /// <summary>
    /// Blank text, JSON that cannot be parsed and an array root all give null rather than an
    /// exception.
    /// </summary>
    [Theory]
    [InlineData("  ")]
    [InlineData("{bozuk")]
    [InlineData("[1]")]
    public void Oku_bos_ya_da_bozuk_metin(string json) => Assert.Null(K.Oku(json));

    [Fact]
    public void Oku_metin_olmayanlari_atar_ve_siralar()
    {
        // Mapping values that are numbers, null or booleans are dropped, and text values and the
        // URL are trimmed. The expected order puts a1 before B2, which a plain ordinal comparison
        // would not.
        var ozet = K.Oku($$"""
            {"PanelBridge":{"BulutWsUrl":" wss://bulut.example/ws ","Token":"{{Anahtar}}",
             "PanelEslesmeleri":{"B2":" 198.51.100.21 ","a1":"198.51.100.20","C3":5,"D4":null,"E5":true} } }
            """)!;
        Assert.Equal(("wss://bulut.example/ws", true, Onek), (ozet.BulutWsUrl, ozet.TokenTanimli, ozet.TokenOnEki));
        Assert.Equal([new PanelEslemesi("a1", "198.51.100.20"), new PanelEslemesi("B2", "198.51.100.21")], ozet.Paneller);
    }

    [Fact]
    public void Yazmalar_diger_anahtarlari_korur()
    {
        // Each write works on the string returned by the one before it, and the URL passed with
        // spaces is stored trimmed.
        var json = K.BulutAdresiYaz(Dosya, " wss://bulut.example/ws ");
        json = K.TokenYaz(json, Anahtar);
        json = K.PanelleriYaz(json, [new PanelEslemesi("PNL1", "198.51.100.20:9780")]);

        var ozet = K.Oku(json)!;
        Assert.Equal(("wss://bulut.example/ws", Onek), (ozet.BulutWsUrl, ozet.TokenOnEki));
        Assert.Equal([new PanelEslemesi("PNL1", "198.51.100.20:9780")], ozet.Paneller);
        var kok = JsonNode.Parse(json)!;
        // Logging.Seviye and PanelBridge.Diger must survive all three writes.
        Assert.Equal(("Bilgi", 1), ((string)kok["Logging"]!["Seviye"]!, (int)kok["PanelBridge"]!["Diger"]!));
    }

    [Fact]
    public void Yazmalar_reddeder()
    {
        // A plain ws URL, a short key, two serials differing only in case and an octet of 256
        // throw ArgumentException. JSON without a PanelBridge section makes TokenYaz throw
        // InvalidOperationException instead.
        Assert.Throws<ArgumentException>(() => K.BulutAdresiYaz(Dosya, "ws://bulut.example/ws"));
        Assert.Throws<ArgumentException>(() => K.TokenYaz(Dosya, "PAK-0123"));
        Assert.Throws<ArgumentException>(() => K.PanelleriYaz(Dosya,
            [new PanelEslemesi("PNL1", "198.51.100.20"), new PanelEslemesi("pnl1", "198.51.100.21")]));
        Assert.Throws<ArgumentException>(() => K.PanelleriYaz(Dosya, [new PanelEslemesi("PNL1", "198.51.100.256")]));
        Assert.Throws<InvalidOperationException>(() => K.TokenYaz("""{"Logging":{}}""", Anahtar));
    }

    /// <summary>
    /// Rows that join two phrases show which phrase wins. The order is BAŞARILI, then BAŞARISIZ,
    /// then "reddediyor", then a dropped connection or handshake, then missing settings or an
    /// unsafe address. A line with none of these is Ilgisiz.
    /// </summary>
    [Theory]
    [InlineData("kimlik doğrulaması BAŞARILI / kimlik doğrulaması BAŞARISIZ", BulutGunlukDurumu.Basarili)]
    [InlineData("kimlik doğrulaması BAŞARISIZ: köprü anahtarını reddediyor", BulutGunlukDurumu.Basarisiz)]
    [InlineData("köprü anahtarını reddediyor / Bulut bağlantısı koptu", BulutGunlukDurumu.AnahtarReddedildi)]
    [InlineData("Bulut el sıkışması 20 sn / Bulut adresi güvenli değil", BulutGunlukDurumu.Koptu)]
    [InlineData("Bulut bağlantısı koptu/kurulamadı", BulutGunlukDurumu.Koptu)]
    [InlineData("PanelBridge:BulutWsUrl / Token ayarlı değil", BulutGunlukDurumu.AyarEksik)]
    [InlineData("Bulut adresi güvenli değil", BulutGunlukDurumu.AyarEksik)]
    [InlineData("Kanıt testi BAŞARILI", BulutGunlukDurumu.Ilgisiz)]
    public void Gunluk_satiri_siniflandirma_sirasi(string satir, BulutGunlukDurumu durum) =>
        Assert.Equal(durum, K.GunlukSatiriniSiniflandir(satir));

    [Theory]
    [InlineData("db password=hunter2; devam", "db password=[gizli]; devam")]
    [InlineData("istek Bearer abcDEF.123", "istek Bearer [gizli]")]
    [InlineData("Authorization: Bearer kisaGizliDeger", "Authorization: [gizli]")]
    [InlineData("anahtar PAK-0123abcdef-89abcdef geldi", "anahtar [gizli] geldi")]
    [InlineData("kime ali.veli@ornek.com.tr", "kime [e-posta]")]
    [InlineData("blob QWxhZGRpbjpvcGVuIHNlc2FtZTEyMzQ1Ng== son", "blob [gizli] son")]
    [InlineData("8.8.8.8 192.168.1.20 127.0.0.1 10.1.2.3 172.16.0.1 172.32.0.1", "[ip] 192.168.1.20 127.0.0.1 10.1.2.3 172.16.0.1 [ip]")]
    [InlineData("tel 0532 555 12 34", "tel [telefon]")]
    [InlineData("kart 12345678 bitti", "kart [numara] bitti")]
    public void Hata_raporu_gizlileri_maskeler(string metin, string beklenen) =>
        Assert.Equal(beklenen, HataRaporuSuzgeci.Suz(metin));
}
