using System.Collections.Generic;
using System.Linq;

namespace LorreNix.PanelProtokol;

/// <summary>
/// Bir zaman grubunun modeli: ad, okuyucu indeksi, her zaman geçerli olup olmadığı ve aralıkları.
/// </summary>
public sealed record PanelGrupTanimi(string Ad, byte OkuyucuIndex, bool HerZaman,
    IReadOnlyList<PanelGrupAraligi> Araliklar)
{
    /// <summary>
    /// Standart dışı grup. Böyle bir grup içerik karşılaştırmasında hiçbir grupla eşit sayılmaz.
    /// </summary>
    public bool StandartDisi { get; init; }

    /// <summary>
    /// Orders by Sira, then Gun, so two groups holding the same intervals in a different list order
    /// still compare equal; duplicate intervals count, so differing counts fail.
    /// </summary>
    private static IEnumerable<PanelGrupAraligi> Sirali(IEnumerable<PanelGrupAraligi> a)
        => a.OrderBy(x => x.Sira).ThenBy(x => x.Gun);

    public bool IcerikEsitMi(PanelGrupTanimi diger)
    {
        if (StandartDisi || diger.StandartDisi) return false;
        if (Ad != diger.Ad || OkuyucuIndex != diger.OkuyucuIndex || HerZaman != diger.HerZaman)
            return false;
        // An always-valid group ignores its intervals, so differing lists still compare equal.
        if (HerZaman) return true;
        return Sirali(Araliklar).SequenceEqual(Sirali(diger.Araliklar));
    }
}
