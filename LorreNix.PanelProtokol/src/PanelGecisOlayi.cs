namespace LorreNix.PanelProtokol;

/// <summary>
/// Panelin gönderdiği bir geçiş/olay kaydı.
/// </summary>
/// <param name="SonucKodu">10 = başarılı; diğer değerler hata kodudur.</param>
public sealed record PanelGecisOlayi(string PanelKimligi, bool KayitGecerli, string KartNo, System.DateTime PanelYerelZamani, byte OkuyucuIndex, byte OkuyucuYonu, byte SonucKodu)
{
    /// <summary>
    /// SonucKodu 10 ise geçiş başarılıdır.
    /// </summary>
    public bool Basarili => SonucKodu == PanelSonucKodlari.Basarili;
}
