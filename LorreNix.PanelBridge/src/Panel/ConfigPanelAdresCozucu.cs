using Microsoft.Extensions.Configuration;
using LorreNix.PanelProtokol;

namespace LorreNix.PanelBridge.Panel;

/// <summary>
/// Bir panelin SeriNo'sunu, köprünün hangi IP:Port'ta ulaşacağına
/// yapılandırmadaki PanelBridge:PanelEslesmeleri bölümünden çözer.
/// </summary>
/// <example>
/// appsettings.json:
/// "PanelBridge:PanelEslesmeleri": { "000001": "203.0.113.24", "000002": "203.0.113.23" }
/// </example>
public class ConfigPanelAdresCozucu : IPanelAdresCozucu
{
    private readonly IConfiguration _config;

    /// <summary>
    /// Used when a mapping gives only an IP and no port.
    /// </summary>
    public const int VarsayilanPort = 9780;

    public ConfigPanelAdresCozucu(IConfiguration config)
    {
        _config = config;
    }

    public PanelHedefi? Coz(string panelSeriNo)
    {
        if (string.IsNullOrWhiteSpace(panelSeriNo))
        {
            return null;
        }
        // ':' ya da '/' içeren değerler seri numarası sayılmaz.
        if (panelSeriNo.Contains(':') || panelSeriNo.Contains('/'))
        {
            return null;
        }
        var deger = _config["PanelBridge:PanelEslesmeleri:" + panelSeriNo];
        // A missing mapping yields null, which parses to null, so an unknown serial gives null.
        return Ayristir(deger);
    }

    public static PanelHedefi? Ayristir(string? deger)
    {
        // "ip" ya da "ip:port" biçimi ve sınır kuralı protokol kütüphanesindeki
        // tek kaynaktan geliyor (bkz. KopruAyarKurallari).
        // Maps the library's tuple to the bridge's own type; null stays null for invalid or
        // missing input.
        return KopruAyarKurallari.PanelAdresiAyristir(deger) is { } p ? new PanelHedefi(p.Ip, p.Port) : null;
    }
}
