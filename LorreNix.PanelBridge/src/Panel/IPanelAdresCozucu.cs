namespace LorreNix.PanelBridge.Panel;

/// <summary>
/// Bulut komutunun hedef panel SeriNo'sunu, komutu panele gönderirken kullanılacak
/// "ip:port" hedefine çevirir (bkz. <see cref="ConfigPanelAdresCozucu"/>).
/// </summary>
public interface IPanelAdresCozucu
{
    /// <summary>
    /// SeriNo çözülemezse <c>null</c> döner.
    /// </summary>
    PanelHedefi? Coz(string panelSeriNo);
}
