namespace LorreNix.PanelProtokol;

/// <summary>
/// The outcome of a cloud log attempt. Ilgisiz stands for the case where it does not apply.
/// </summary>
public enum BulutGunlukDurumu
{
    Ilgisiz,
    Basarili,
    Basarisiz,
    AnahtarReddedildi,
    Koptu,
    AyarEksik,
}
