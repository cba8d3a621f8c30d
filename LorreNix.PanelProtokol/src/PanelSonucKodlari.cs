/*
 * Names the result codes a panel log record carries and turns any code into a Turkish description.
 */
namespace LorreNix.PanelProtokol;

/// <summary>
/// Geçiş kaydındaki sonuç kodları.
/// </summary>
public static class PanelSonucKodlari
{
    /// <summary>Başarılı</summary>
    public const byte Basarili = 10;

    /// <summary>Tanımsız kart</summary>
    public const byte TanimsizKart = 1;

    /// <summary>
    /// Codes 0 through 11 map to fixed texts; any other value still yields a text containing the
    /// number, so no input throws.
    /// </summary>
    public static string Aciklama(byte kod) => kod switch
    {
        0  => "Seviye sınırı hatası",
        1  => "Tanımsız kart",
        2  => "Kart geçerlilik süresi dolmuş",
        3  => "Geçiş yasağı (anti-passback / seviye geçişi)",
        4  => "Tanımsız grup",
        5  => "Grup zaman dilimi dışında",
        6  => "Kart kredisi yetersiz",
        7  => "Kart geçiş sınırı aşıldı",
        8  => "Aynı kart sınırı aşıldı",
        9  => "Röle ayarı hatası",
        10 => "Başarılı",
        11 => "Sınır hatası",
        _  => $"Bilinmeyen kod ({kod})",
    };
}
