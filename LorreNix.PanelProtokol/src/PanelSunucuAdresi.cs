/*
 * Validates the dotted IPv4 text used as the panel's server address and writes four address bytes
 * back in that form.
 */
using System;
using System.Linq;

namespace LorreNix.PanelProtokol;

/// <summary>
/// Panelin "Sunucu IP" değerini ayrıştırır.
/// </summary>
public static class PanelSunucuAdresi
{
    public static bool TryParse(string? metin, out byte[] ip)
    {
        // On every failure ip is left as an empty array.
        ip = Array.Empty<byte>();
        if (string.IsNullOrWhiteSpace(metin)) return false;
        var p = metin.Trim().Split('.');
        if (p.Length != 4) return false;
        var val = new byte[4];
        for (int i = 0; i < 4; i++)
        {
            // Each part must be one to three ASCII digits, so signs, spaces or empty parts fail;
            // byte.TryParse then rejects values above 255 such as 256, while 010 is read as 10.
            if (p[i].Length is > 3 or 0 || !p[i].All(char.IsAsciiDigit)) return false;
            if (!byte.TryParse(p[i], out val[i])) return false;
        }
        // İlk bayt 0, 127 veya 224 ve üzeri olamaz.
        if (val[0] == 0 || val[0] == 127 || val[0] >= 224) return false;
        ip = val;
        return true;
    }

    /// <summary>Adresi "%d.%d.%d.%d" biçiminde yazar.</summary>
    public static string Metin(byte[] ip) =>
        $"{ip[0]}.{ip[1]}.{ip[2]}.{ip[3]}";
}
