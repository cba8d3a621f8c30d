namespace LorreNix.PanelProtokol;

/// <summary>Panele gönderilecek tek bir yazma adımı: komut ve yanıt doğrulayıcısı.</summary>
public sealed record OkuyucuYazmaAdimi(string Ad, byte[] Komut, Func<byte[], bool> YanitDogru);

/// <summary>Okuyucu ayarını panele yazma adımları: AntiPassback aktifse önce SetLevelInfo, sonra SetReaderInfo.</summary>
public static class OkuyucuYazmaPlani
{
    public static IReadOnlyList<OkuyucuYazmaAdimi> Olustur(byte okuyucuIndex, byte okuyucuTipi, byte soket, byte yon, bool logAktif, byte roleNo, byte roleSuresiSn, bool antiPassbackAktif)
    {
        // The same level goes to both commands so level and reader settings agree.
        var seviye = (byte)(antiPassbackAktif ? 1 : 0);
        var adimlar = new List<OkuyucuYazmaAdimi>(2);
        // The level entry must be enabled before the reader is told to use anti-passback;
        // otherwise the reader step is sent alone.
        if (antiPassbackAktif)
        {
            adimlar.Add(new OkuyucuYazmaAdimi(
                "Erişim seviyesi (SetLevelInfo)",
                PanelCommandBuilder.CreateSetLevelInfoCommand(seviye, true),
                yanit => PanelCommandBuilder.TryParseSetLevelInfoResponse(yanit, out var aktifYanit) && aktifYanit));
        }

        adimlar.Add(new OkuyucuYazmaAdimi(
            "Okuyucu ayarı (SetReaderInfo)",
            PanelCommandBuilder.CreateSetReaderInfoCommand(okuyucuIndex, okuyucuTipi, soket, yon, seviye, antiPassbackAktif, roleNo, roleSuresiSn, logAktif),
            yanit => PanelCommandBuilder.TryParseSetReaderInfoResponse(yanit, out var ack) && ack));

        // Steps must run in list order, and each one's response must pass before the next is sent.
        return adimlar;
    }
}
