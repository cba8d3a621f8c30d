/*
 * Plain data holders for server settings, identity, card records, reader settings and discovery
 * results, with no behavior beyond default values and one formatted text property.
 */
using System;

namespace LorreNix.PanelProtokol;

public class PanelSunucuAyari
{
    /// <summary>
    /// Defaults to four zero bytes, which matches the four indexes that ServerIpMetin reads.
    /// </summary>
    public byte[] ServerIp { get; set; } = new byte[4];
    public byte AccessValid { get; set; }
    public byte AccessAllId { get; set; }
    public byte ServerIpValid { get; set; }
    public byte DisplayType { get; set; }
    public byte ButtonType { get; set; }
    public byte ButtonCardModeValid { get; set; }
    public byte MasterCardModeValid { get; set; }
    /// <summary>
    /// Defaults to five zero bytes.
    /// </summary>
    public byte[] MasterCard { get; set; } = new byte[5];
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Joins bytes 0 to 3 with dots, so bytes a, b, c, d give "a.b.c.d"; ServerIp must hold at
    /// least four bytes.
    /// </summary>
    public string ServerIpMetin => $"{ServerIp[0]}.{ServerIp[1]}.{ServerIp[2]}.{ServerIp[3]}";
}

public class PanelKimlikBilgisi
{
    public byte Reserved { get; set; }
    public byte ClusterId { get; set; }
    public string DeviceNameId { get; set; } = string.Empty;
}

/// <summary>
/// Records compare by value, and the last three parameters have defaults (false, 0, null), so
/// callers may omit them.
/// </summary>
public sealed record PanelKartKaydi(
    ushort IdIndex,
    bool Gecerli,
    string KartNo,
    string Ad,
    string GrupAdi,
    bool KontorGecerli = false,
    byte SureRoleTipi = 0,
    DateOnly? SonKullanma = null);

public sealed record PanelOkuyucuBilgisi(
    byte OkuyucuIndex,
    byte OkuyucuTipi,
    byte Soket,
    byte Adres,
    byte YonTipi,
    byte Seviye,
    bool AntiPassback,
    byte Role,
    byte RoleSuresiSn,
    bool LogAktif);

public class PanelDiscoverBilgisi
{
    public string MacAddress { get; set; } = string.Empty;
    public string NetBiosAdi { get; set; } = string.Empty;
    public string IpAdresi { get; set; } = string.Empty;
    public string SubnetMask { get; set; } = string.Empty;
    public string Gateway { get; set; } = string.Empty;
    public uint Key { get; set; }
    public byte DhcpIpGleaning { get; set; }
}
