/*
 * Checks the log reader against files written into the shared data folder, which the base class
 * empties before each test. Listing must put dated log files newest first and drop names that are
 * not a valid date. Reading a file must return either its last lines or only warning and error
 * entries with their indented continuation lines.
 */
namespace LorreNix.KopruAyarlayici.Tests;

public class GunlukOkuyucuTestleri : VeriKlasoruTesti
{
    /// <summary>
    /// Indexes 0 and 5 are BİLGİ, 1 is UYARI, 2 is an indented continuation, 3 is HATA and 4 is
    /// blank.
    /// </summary>
    private static readonly string[] Satirlar =
    [
        "2026-12-14 10:00:00 [BİLGİ] Worker: bir",
        "2026-12-14 10:00:01 [UYARI] Worker: iki",
        "    at Ayrinti.Satir()",
        "2026-12-14 10:00:02 [HATA] Worker: üç",
        "",
        "2026-12-14 10:00:03 [BİLGİ] Worker: dört",
    ];

    [Fact]
    public void Dosyalar_en_yeniyi_once_verir_garip_adlari_atlar()
    {
        // "kopru-eski.log" has no date and "kopru-2026-13-99.log" has month 13, so only the two
        // real dates are listed.
        foreach (var ad in new[] { "kopru-2026-12-13.log", "kopru-eski.log", "kopru-2026-12-14.log", "kopru-2026-13-99.log" })
            File.WriteAllText(Path.Combine(GunlukOkuyucu.Klasor, ad), "x");

        Assert.Equal(new[] { "kopru-2026-12-14.log", "kopru-2026-12-13.log" },
            GunlukOkuyucu.Dosyalar().Select(d => Path.GetFileName(d.Yol)));
    }

    [Theory]
    [InlineData(2, false, new[] { 3, 5 })] // son N satır, boş satır atlanır
    [InlineData(9, true, new[] { 1, 2, 3 })] // yalnız sorunlar, girintili satır dahil
    public void Satirlar_son_satirlari_ve_sorunlari_verir(int enFazla, bool yalnizcaSorun, int[] beklenen)
    {
        var yol = Path.Combine(GunlukOkuyucu.Klasor, "kopru-2026-12-14.log");
        File.WriteAllLines(yol, Satirlar);

        Assert.Equal(beklenen.Select(i => Satirlar[i]), GunlukOkuyucu.Satirlar(yol, enFazla, yalnizcaSorun));
    }
}
