using System;
using System.Text;

namespace LorreNix.PanelProtokol;

/// <summary>
/// Panel komut protokolü: istek çerçevelerini kurar, panel yanıtlarını ayrıştırır.
/// Çerçeve: 55 55 CC CC, KOMUT(1B), UZUNLUK(1B, başlık dahil tüm çerçeve: 6..255), VERİ.
/// Yanıt, isteğin komut kodunun bir fazlasını taşır (0x51 → 0x52 gibi). Çok baytlı sayılar
/// büyük sonlu (big-endian), metinler sıfır baytla doldurulmuş ASCII'dir.
/// </summary>
public static class PanelCommandBuilder
{
    /// <summary>Okuyucu sayısını ister.</summary>
    public const byte GetDeviceInfoKomutu = 0x01;
    /// <summary>Panel kimliğini (DeviceNameId) ister.</summary>
    public const byte GetDeviceIdKomutu = 0x03;
    /// <summary>Sunucu adresi ve ekran/düğme ayarlarını ister.</summary>
    public const byte GetDeviceSettings2Komutu = 0x05;
    /// <summary>Port ve okuyucu ayarlarını ister.</summary>
    public const byte GetDeviceSettings3Komutu = 0x07;
    /// <summary>Panelin yerel saatini ister.</summary>
    public const byte GetTimeKomutu = 0x09;
    /// <summary>Erişim seviyesini yazar.</summary>
    public const byte SetLevelInfoKomutu = 0x21;
    /// <summary>Okuyucu ayarını yazar.</summary>
    public const byte SetReaderInfoKomutu = 0x23;
    /// <summary>Keşif isteği (UDP 9781, broadcast).</summary>
    public const byte Discover2Komutu = 0x31;

    /// <summary>55 55 CC CC, komut ve uzunluk baytı.</summary>
    public const int BaslikBoyutu = 6;

    // Yanıtların başlıktan sonraki veri boyutları.
    private const int DeviceInfoVeriBoyutu = 1;
    private const int DeviceIdVeriBoyutu = 14;
    private const int Settings2VeriBoyutu = 32;
    private const int Settings3VeriBoyutu = 17;
    private const int SaatVeriBoyutu = 6;
    private const int LevelInfoVeriBoyutu = 2;
    private const int ReaderInfoVeriBoyutu = 1;
    private const int Discover2VeriBoyutu = 39;

    public static byte[] CreateGetDeviceInfoCommand() => Cerceve(GetDeviceInfoKomutu);

    public static byte[] CreateGetDeviceIdCommand() => Cerceve(GetDeviceIdKomutu);

    public static byte[] CreateGetDeviceSettings2Command() => Cerceve(GetDeviceSettings2Komutu);

    public static byte[] CreateGetDeviceSettings3Command() => Cerceve(GetDeviceSettings3Komutu);

    public static byte[] CreateGetTimeCommand() => Cerceve(GetTimeKomutu);

    /// <summary>Veri: seviye, aktif (0/1).</summary>
    public static byte[] CreateSetLevelInfoCommand(byte seviye, bool aktif) =>
        Cerceve(SetLevelInfoKomutu, seviye, Bayt(aktif));

    /// <summary>Veri: okuyucu, tip, soket, yön, seviye, anti-passback, röle no, röle süresi (sn), log aktif.</summary>
    public static byte[] CreateSetReaderInfoCommand(byte okuyucuIndex, byte okuyucuTipi, byte soket, byte yon, byte seviye,
        bool antiPassbackAktif, byte roleNo, byte roleSuresiSn, bool logAktif) =>
        Cerceve(SetReaderInfoKomutu, okuyucuIndex, okuyucuTipi, soket, yon, seviye,
            Bayt(antiPassbackAktif), roleNo, roleSuresiSn, Bayt(logAktif));

    /// <summary>Veri: tek bayt bayrak (0/1).</summary>
    public static byte[] CreateDiscover2Command(bool bayrak = false) => Cerceve(Discover2Komutu, Bayt(bayrak));

    /// <summary>Veri 0: okuyucu sayısı.</summary>
    public static bool TryParseDeviceInfoResponse(byte[] yanit, out byte okuyucuSayisi)
    {
        okuyucuSayisi = 0;
        if (!YanitGecerliMi(yanit, GetDeviceInfoKomutu, DeviceInfoVeriBoyutu))
            return false;
        okuyucuSayisi = yanit[BaslikBoyutu];
        return true;
    }

    /// <summary>Veri 0: Reserved, 1: ClusterId, 2–13: DeviceNameId.</summary>
    public static bool TryParseGetDeviceIdResponse(byte[] yanit, out PanelKimlikBilgisi kimlik)
    {
        kimlik = null!;
        if (!YanitGecerliMi(yanit, GetDeviceIdKomutu, DeviceIdVeriBoyutu))
            return false;
        int o = BaslikBoyutu;
        kimlik = new PanelKimlikBilgisi
        {
            Reserved = yanit[o],
            ClusterId = yanit[o + 1],
            DeviceNameId = Metin(yanit, o + 2, 12),
        };
        return true;
    }

    /// <summary>
    /// Veri 0–3: ServerIp, 4: AccessValid, 5: AccessAllId, 6: ServerIpValid, 7: DisplayType,
    /// 8: ButtonType, 9: ButtonCardModeValid, 10: MasterCardModeValid, 11–15: MasterCard, 16–31: Name.
    /// </summary>
    public static bool TryParseDeviceSettings2Response(byte[] yanit, out PanelSunucuAyari ayar)
    {
        ayar = null!;
        if (!YanitGecerliMi(yanit, GetDeviceSettings2Komutu, Settings2VeriBoyutu))
            return false;
        int o = BaslikBoyutu;
        ayar = new PanelSunucuAyari
        {
            ServerIp = Parca(yanit, o, 4),
            AccessValid = yanit[o + 4],
            AccessAllId = yanit[o + 5],
            ServerIpValid = yanit[o + 6],
            DisplayType = yanit[o + 7],
            ButtonType = yanit[o + 8],
            ButtonCardModeValid = yanit[o + 9],
            MasterCardModeValid = yanit[o + 10],
            MasterCard = Parca(yanit, o + 11, 5),
            Name = Metin(yanit, o + 16, 16),
        };
        return true;
    }

    /// <summary>Veri 0–1: komut portu, 2–3: push portu, 4–5: UDP portu, 6–16: PanelPortAyari sırasıyla birer bayt.</summary>
    public static bool TryParseDeviceSettings3Response(byte[] yanit, out PanelPortAyari? ayar)
    {
        ayar = null;
        if (!YanitGecerliMi(yanit, GetDeviceSettings3Komutu, Settings3VeriBoyutu))
            return false;
        int o = BaslikBoyutu;
        ayar = new PanelPortAyari(
            Ushort(yanit, o), Ushort(yanit, o + 2), Ushort(yanit, o + 4),
            yanit[o + 6], yanit[o + 7], yanit[o + 8], yanit[o + 9], yanit[o + 10], yanit[o + 11],
            yanit[o + 12], yanit[o + 13], yanit[o + 14], yanit[o + 15], yanit[o + 16]);
        return true;
    }

    /// <summary>Veri: gün, ay, yıl - 2000, saat, dakika, saniye (panelin yerel saati).</summary>
    public static bool TryParseGetTimeResponse(byte[] yanit, out DateTime panelSaati)
    {
        panelSaati = default;
        if (!YanitGecerliMi(yanit, GetTimeKomutu, SaatVeriBoyutu))
            return false;
        int o = BaslikBoyutu;
        // An impossible date, such as month 13, refuses the response rather than throwing.
        try
        {
            panelSaati = new DateTime(2000 + yanit[o + 2], yanit[o + 1], yanit[o], yanit[o + 3], yanit[o + 4], yanit[o + 5],
                DateTimeKind.Unspecified);
        }
        catch (ArgumentOutOfRangeException) { return false; }
        return true;
    }

    /// <summary>Veri 0: seviye, 1: panelin şimdi tuttuğu aktif değeri.</summary>
    public static bool TryParseSetLevelInfoResponse(byte[] yanit, out bool aktif)
    {
        aktif = false;
        if (!YanitGecerliMi(yanit, SetLevelInfoKomutu, LevelInfoVeriBoyutu))
            return false;
        aktif = yanit[BaslikBoyutu + 1] != 0;
        return true;
    }

    /// <summary>Veri 0: 1 = kabul, 0 = ret.</summary>
    public static bool TryParseSetReaderInfoResponse(byte[] yanit, out bool kabul)
    {
        kabul = false;
        if (!YanitGecerliMi(yanit, SetReaderInfoKomutu, ReaderInfoVeriBoyutu))
            return false;
        kabul = yanit[BaslikBoyutu] == 1;
        return true;
    }

    /// <summary>
    /// Veri 0–5: MAC, 6–9: IP, 10–13: alt ağ maskesi, 14–17: ağ geçidi, 18–21: Key, 22: DhcpIpGleaning,
    /// 23–38: NetBIOS adı. İsteği gönderen kendi yayınını (0x31) da alır; yanıt kodu 0x32 olmadığından reddedilir.
    /// </summary>
    public static bool TryParseDiscover2Response(byte[] yanit, out PanelDiscoverBilgisi bilgi)
    {
        bilgi = null!;
        if (!YanitGecerliMi(yanit, Discover2Komutu, Discover2VeriBoyutu))
            return false;
        int o = BaslikBoyutu;
        bilgi = new PanelDiscoverBilgisi
        {
            MacAddress = BitConverter.ToString(yanit, o, 6).Replace('-', ':'),
            IpAdresi = PanelSunucuAdresi.Metin(Parca(yanit, o + 6, 4)),
            SubnetMask = PanelSunucuAdresi.Metin(Parca(yanit, o + 10, 4)),
            Gateway = PanelSunucuAdresi.Metin(Parca(yanit, o + 14, 4)),
            Key = (uint)(Ushort(yanit, o + 18) << 16 | Ushort(yanit, o + 20)),
            DhcpIpGleaning = yanit[o + 22],
            NetBiosAdi = Metin(yanit, o + 23, 16),
        };
        return true;
    }

    /// <summary>
    /// Komut panele iki kez gitse de zarar vermez mi? Yalnızca düzgün çerçeveli okuma komutları
    /// (Get… ve Discover2) için true; yazma komutları ve tanınmayan ya da bozuk çerçeveler için false.
    /// </summary>
    public static bool TekrarGuvenliMi(byte[] komut)
    {
        if (komut.Length < BaslikBoyutu || !BaslikDogruMu(komut) || komut[5] != komut.Length)
            return false;
        return komut[4] is GetDeviceInfoKomutu or GetDeviceIdKomutu or GetDeviceSettings2Komutu
            or GetDeviceSettings3Komutu or GetTimeKomutu or Discover2Komutu;
    }

    private static byte[] Cerceve(byte komut, params byte[] veri)
    {
        var cerceve = new byte[BaslikBoyutu + veri.Length];
        cerceve[0] = 0x55; cerceve[1] = 0x55; cerceve[2] = 0xCC; cerceve[3] = 0xCC;
        cerceve[4] = komut;
        cerceve[5] = (byte)cerceve.Length;
        veri.CopyTo(cerceve, BaslikBoyutu);
        return cerceve;
    }

    private static bool BaslikDogruMu(byte[] c) => c[0] == 0x55 && c[1] == 0x55 && c[2] == 0xCC && c[3] == 0xCC;

    /// <summary>
    /// The response must carry the request's code + 1, and its length byte must cover the fields
    /// read and stay inside the array.
    /// </summary>
    private static bool YanitGecerliMi(byte[] yanit, byte istekKodu, int veriBoyutu)
    {
        if (yanit.Length < BaslikBoyutu || !BaslikDogruMu(yanit) || yanit[4] != istekKodu + 1)
            return false;
        return yanit[5] >= BaslikBoyutu + veriBoyutu && yanit[5] <= yanit.Length;
    }

    private static byte Bayt(bool deger) => (byte)(deger ? 1 : 0);

    private static ushort Ushort(byte[] v, int o) => (ushort)(v[o] << 8 | v[o + 1]);

    private static byte[] Parca(byte[] v, int o, int uzunluk)
    {
        var parca = new byte[uzunluk];
        Array.Copy(v, o, parca, 0, uzunluk);
        return parca;
    }

    /// <summary>Metin ilk sıfır baytta biter ve kırpılır.</summary>
    private static string Metin(byte[] v, int o, int uzunluk)
    {
        int son = Array.IndexOf(v, (byte)0, o, uzunluk);
        return Encoding.ASCII.GetString(v, o, (son < 0 ? o + uzunluk : son) - o).Trim();
    }
}
