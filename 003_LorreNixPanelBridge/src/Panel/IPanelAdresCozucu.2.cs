namespace LorreNix.PanelBridge.Panel;

/// <summary>
/// Panelin seri numarasını, bulunduğu yerel ağdaki hedefe çeviren
/// soyutlama. Eşleme yalnız bu köprüde tutulur.
/// </summary>
public interface IPanelAdresCozucu
{
    /// <summary>
    /// Returns null when there is no mapping, and the request then fails without contacting any
    /// panel.
    /// </summary>
    PanelHedefi? Coz(string panelSeriNo);
}
