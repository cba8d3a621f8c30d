namespace LorreNix.PanelProtokol;

/// <summary>
/// Panelin port ve okuyucu ayarları.
/// </summary>
public sealed record PanelPortAyari(
    ushort KomutPortu,
    ushort PushPortu,
    ushort UdpPortu,
    byte RoleCarpani,
    byte IsoCarpani,
    byte KartVerisiKimlikMi,
    byte BaglantiPeriyodu,
    byte MifareWieg26,
    byte BaglantiyiKapat,
    byte UartBaslangic,
    byte UartBitis,
    byte UartVeriUzunlugu,
    byte Rdm6300Modu,
    byte BarkodMinTolerans);
