/*
 * Tests the panel protocol: request frames from PanelCommandBuilder, response parsers on valid and
 * corrupt frames, and the push-stream splitter and pass-record decoder with acknowledgements. It
 * also covers OkuyucuYazmaPlani's command steps and their response checks, group content equality
 * and server address parsing. Y and A build response bytes, and LogPaketi builds a 121-byte record
 * for the push tests.
 */
using System.Text;
using LorreNix.PanelProtokol;
using P = LorreNix.PanelProtokol.PanelCommandBuilder;

namespace LorreNix.Tests;

/// <summary>Panel komut protokolü, push ayrıştırıcı, okuyucu yazma planı, grup ve sunucu adresi.</summary>
public class ProtokolTestleri
{
    /// <summary>Yanıt çerçevesi: 55 55 CC CC, kod, uzunluk, veri (hex).</summary>
    private static byte[] Y(byte kod, string veriHex)
    {
        var veri = Convert.FromHexString(veriHex);
        // The length byte counts the whole frame: 4 header bytes, the code, the length byte
        // itself, then the data. For example, Y(0x02, "04") gives 5555CCCC020704, seven bytes.
        return [0x55, 0x55, 0xCC, 0xCC, kod, (byte)(6 + veri.Length), .. veri];
    }

    /// <summary>ASCII metin, sıfırla n bayta doldurulmuş (hex).</summary>
    private static string A(string metin, int n) => Convert.ToHexString(Encoding.ASCII.GetBytes(metin.PadRight(n, '\0')));

    [Fact]
    public void Istek_cerceveleri()
    {
        // Each expected frame's length byte equals its total size, and true is sent as 01. For
        // example, SetLevelInfo(3, true) gives 08: six header bytes plus 03 and 01.
        var tablo = new (byte[] Komut, string Hex)[]
        {
            (P.CreateGetDeviceInfoCommand(), "5555CCCC0106"),
            (P.CreateGetDeviceIdCommand(), "5555CCCC0306"),
            (P.CreateGetDeviceSettings2Command(), "5555CCCC0506"),
            (P.CreateGetDeviceSettings3Command(), "5555CCCC0706"),
            (P.CreateGetTimeCommand(), "5555CCCC0906"),
            (P.CreateSetLevelInfoCommand(3, true), "5555CCCC21080301"),
            (P.CreateSetReaderInfoCommand(1, 2, 3, 4, 5, true, 6, 7, false), "5555CCCC230F010203040501060700"),
            (P.CreateDiscover2Command(), "5555CCCC310700"),
            (P.CreateDiscover2Command(true), "5555CCCC310701"),
        };
        foreach (var (komut, hex) in tablo)
            Assert.Equal(hex, Convert.ToHexString(komut));
    }

    [Fact]
    public void Yanitlar_ayristirilir()
    {
        // Each response code in these tests is its request code plus one, such as 01 to 02 and 09
        // to 0A.
        Assert.True(P.TryParseDeviceInfoResponse(Y(0x02, "04"), out var okuyucu));
        Assert.Equal(4, okuyucu);

        Assert.True(P.TryParseGetDeviceIdResponse(Y(0x04, "0007" + A("PNL0001", 12)), out var kimlik));
        Assert.Equal(((byte)7, "PNL0001"), (kimlik.ClusterId, kimlik.DeviceNameId));

        // The name " Kapi " is padded with zeros to 16 bytes, yet it is expected back as "Kapi",
        // so the parser must strip both the zeros and the spaces.
        Assert.True(P.TryParseDeviceSettings2Response(Y(0x06, "C6336401" + "000001" + "000000000000000000" + A(" Kapi ", 16)), out var sunucu));
        Assert.Equal(("198.51.100.1", (byte)1, "Kapi"), (sunucu.ServerIpMetin, sunucu.ServerIpValid, sunucu.Name));

        // The first three ports are big-endian pairs: 0x2634 is 9780, 0x2637 is 9783 and 0x2635 is
        // 9781. They are followed by eleven single bytes.
        Assert.True(P.TryParseDeviceSettings3Response(Y(0x08, "263426372635" + "0102030405060708090A0B"), out var port));
        Assert.Equal(new PanelPortAyari(9780, 9783, 9781, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11), port);

        // The date bytes are day, month, two-digit year, hour, minute and second: 0x10 is 16, 07
        // is July, 0x1A is 26 (2026), 08, 0x1E is 30 and 05.
        Assert.True(P.TryParseGetTimeResponse(Y(0x0A, "10071A081E05"), out var saat));
        Assert.Equal(new DateTime(2026, 7, 16, 8, 30, 5), saat);

        Assert.True(P.TryParseDiscover2Response(
            Y(0x32, "AABBCCDDEE0F" + "C6336414" + "FFFFFF00" + "C6336401" + "01020304" + "01" + A("PANEL-20", 16)), out var b));
        Assert.Equal(("AA:BB:CC:DD:EE:0F", "198.51.100.20", "255.255.255.0", "198.51.100.1", 0x01020304u, (byte)1, "PANEL-20"),
            (b.MacAddress, b.IpAdresi, b.SubnetMask, b.Gateway, b.Key, b.DhcpIpGleaning, b.NetBiosAdi));
    }

    /// <summary>
    /// The last case is a time response whose data is day 31, month 0x0D (13), year 26, so a frame
    /// that is valid in shape must still fail when its date does not exist.
    /// </summary>
    [Theory]
    [InlineData("5555CCCC02", 5)]      // kısa
    [InlineData("5455CCCC0207", 7)]    // başlık farklı
    [InlineData("5555CCCC0107", 7)]    // yanlış kod (isteğin kendisi)
    [InlineData("5555CCCC312D", 45)]   // isteği gönderenin kendi Discover2 yayını
    [InlineData("5555CCCC0208", 7)]    // uzunluk baytı dizinin ötesinde
    [InlineData("5555CCCC0206", 7)]    // uzunluk baytı alanlara yetmiyor
    [InlineData("5555CCCC0A0C1F0D1A000000", 12)] // olmayan tarih (13. ay)
    public void Bozuk_yanitlar_reddedilir(string hex, int uzunluk)
    {
        // The buffer is zero-padded to uzunluk, so a frame can be longer than its hex or claim a
        // length byte larger than the array.
        var y = new byte[uzunluk];
        Convert.FromHexString(hex).CopyTo(y, 0);
        // Because the results are OR-ed, the test fails if any single parser accepts the input.
        Assert.False(P.TryParseDeviceInfoResponse(y, out _) || P.TryParseGetDeviceIdResponse(y, out _)
            || P.TryParseDeviceSettings2Response(y, out _) || P.TryParseDeviceSettings3Response(y, out _)
            || P.TryParseGetTimeResponse(y, out _) || P.TryParseSetLevelInfoResponse(y, out _)
            || P.TryParseSetReaderInfoResponse(y, out _) || P.TryParseDiscover2Response(y, out _));
    }

    /// <summary>
    /// Only a well-formed read request such as GetTime counts as retry-safe. A write (0x21), a
    /// length byte that disagrees with the frame size, and a truncated frame all give false.
    /// </summary>
    [Theory]
    [InlineData("5555CCCC0906", true)]      // okuma
    [InlineData("5555CCCC21080101", false)] // yazma
    [InlineData("5555CCCC0907", false)]     // uzunluk baytı çerçeveyle uyuşmuyor
    [InlineData("5555CC", false)]           // kısa
    public void TekrarGuvenliMi(string hex, bool beklenen) =>
        Assert.Equal(beklenen, P.TekrarGuvenliMi(Convert.FromHexString(hex)));

    /// <summary>121 baytlık geçiş kaydı paketi: işlem no 04 03 02 01, metin "PNL1", okuyucu 2, kart 1234567, 16.07.2026 08:30:05.</summary>
    private static byte[] LogPaketi()
    {
        var p = new byte[121];
        // The 9-byte outer prefix holds the record number 04 03 02 01, and the inner length 0x70
        // (112) matches 121 minus those 9 bytes.
        Convert.FromHexString("AAAA33330004030201" + "5555CCCC5170").CopyTo(p, 0);
        Encoding.ASCII.GetBytes("PNL1").CopyTo(p, 23);
        // Bytes 12 D6 87 are 1234567 as a big-endian card number.
        Convert.FromHexString("01020000" + "12D687").CopyTo(p, 35);
        p[52] = PanelSonucKodlari.Basarili;
        // The time at offset 53 uses the same day, month, year order as GetTime, so offset 54 is
        // the month.
        Convert.FromHexString("10071A081E05").CopyTo(p, 53);
        p[60] = 1;
        return p;
    }

    [Fact]
    public void Push_akisi_paketlere_bolunur_ve_kayit_cozulur()
    {
        var paket = LogPaketi();
        // Junk bytes come before and between the packets, and stray AA bytes come after them.
        // Splitting into 7-byte chunks makes packets cross call boundaries, with biriken carrying
        // the unfinished bytes between calls. The trailing AA AA must not produce a packet.
        byte[] akis = [0x01, 0x33, .. paket, 0x00, 0xAA, .. paket, 0xAA, 0xAA];
        var biriken = new List<byte>();
        var paketler = new List<byte[]>();
        foreach (var parca in akis.Chunk(7))
            paketler.AddRange(PanelPushAyristirici.PaketleriAyir(biriken, parca));

        Assert.Equal(new[] { paket, paket }, paketler);
        Assert.True(PanelPushAyristirici.TryGecisOlayiCoz(paket, out var olay));
        Assert.Equal(new PanelGecisOlayi("PNL1", true, "1234567", new DateTime(2026, 7, 16, 8, 30, 5), 2, 1, 10), olay);
    }

    [Theory]
    [InlineData(54, 13, 121)]   // olmayan tarih
    [InlineData(24, 0x07, 121)] // yazdırılamayan metin
    [InlineData(0, 0xAA, 120)]  // yanlış uzunluk
    public void Push_kaydi_reddedilir(int konum, byte deger, int uzunluk)
    {
        var p = LogPaketi()[..uzunluk];
        p[konum] = deger;
        Assert.False(PanelPushAyristirici.TryGecisOlayiCoz(p, out _));
    }

    [Fact]
    public void Push_onayi_islem_noyu_geri_yazar()
    {
        Assert.True(PanelPushAyristirici.LogPaketiMi(LogPaketi(), out var islemNo));
        // The acknowledgement repeats the outer prefix with the same record number, then an empty
        // inner frame with code 0x52 (0x51 plus one) and length 06.
        Assert.Equal("AAAA333300040302015555CCCC5206", Convert.ToHexString(PanelPushAyristirici.CreateLogAck(islemNo)));
    }

    /// <summary>
    /// With anti-passback on, the plan first sends SetLevelInfo and then reader info. With it off,
    /// only reader info is sent, and its fifth and sixth data bytes change from 01 01 to 00 00.
    /// </summary>
    [Theory]
    [InlineData(true, "5555CCCC21080101", "5555CCCC230F010203040101050601")]
    [InlineData(false, "5555CCCC230F010203040000050601")]
    public void Okuyucu_yazma_plani(bool antiPassback, params string[] komutlar) =>
        Assert.Equal(komutlar, OkuyucuYazmaPlani.Olustur(1, 2, 3, 4, true, 5, 6, antiPassback).Select(a => Convert.ToHexString(a.Komut)));

    [Fact]
    public void Okuyucu_yazma_plani_yanitlari_denetler()
    {
        // A step accepts only its own response code with the expected payload: 22 must echo 01 01,
        // and 24 must carry 01.
        var adim = OkuyucuYazmaPlani.Olustur(1, 2, 3, 4, true, 5, 6, true);
        Assert.True(adim[0].YanitDogru(Y(0x22, "0101")));
        Assert.False(adim[0].YanitDogru(Y(0x22, "0100")));   // panel seviyeyi etkin tutmuyor
        Assert.True(adim[1].YanitDogru(Y(0x24, "01")));
        Assert.False(adim[1].YanitDogru(Y(0x24, "00")));     // ret
        Assert.False(adim[1].YanitDogru(Y(0x22, "0101")));   // başka komutun yanıtı
    }

    [Fact]
    public void Grup_icerik_esitligi()
    {
        var a = new PanelGrupAraligi(1, 1, 8, 0, 12, 0);
        var b = new PanelGrupAraligi(2, 1, 13, 0, 17, 0);
        PanelGrupTanimi G(bool herZaman, params PanelGrupAraligi[] r) => new("Mesai", 1, herZaman, r);

        // Range order is ignored. When herZaman is true, the ranges do not count. StandartDisi
        // counts, and duplicates count, so the ranges compare as a multiset.
        Assert.True(G(false, a, b).IcerikEsitMi(G(false, b, a)));
        Assert.True(G(true, a).IcerikEsitMi(G(true, b)));
        Assert.False(G(false, a).IcerikEsitMi(G(false, b)));
        Assert.False(G(false, a).IcerikEsitMi(G(false, a) with { StandartDisi = true }));
        Assert.False(G(false, a, a).IcerikEsitMi(G(false, a)));
    }

    /// <summary>
    /// Input is trimmed. Empty text, a wrong part count, values above 255, signs and over-long
    /// parts are rejected, as are addresses starting with 0, 127 and 224 in these cases.
    /// </summary>
    [Theory]
    [InlineData(" 198.51.100.20 ", "198.51.100.20")]
    [InlineData("", null)]
    [InlineData("10.0.0", null)]
    [InlineData("10.0.0.256", null)]
    [InlineData("10.0.0.+1", null)]
    [InlineData("10.0.0.0001", null)]
    [InlineData("0.1.2.3", null)]
    [InlineData("127.0.0.1", null)]
    [InlineData("224.0.0.1", null)]
    public void Sunucu_adresi(string metin, string? beklenen)
    {
        // TryParse must succeed exactly when a result is expected, and Metin must turn the parsed
        // value back into the dotted text.
        Assert.Equal(beklenen != null, PanelSunucuAdresi.TryParse(metin, out var ip));
        if (beklenen != null) Assert.Equal(beklenen, PanelSunucuAdresi.Metin(ip));
    }
}
