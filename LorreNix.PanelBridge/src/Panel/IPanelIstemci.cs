namespace LorreNix.PanelBridge.Panel;

/// <summary>
/// Panele komut göndermek ve cevabını almak için soyutlama.
/// PanelKomutIsleyici kanalı bilmez.
/// </summary>
public interface IPanelIstemci
{
    /// <summary>
    /// Komutu panele gönderir ve panelden bir yanıt çerçevesi alır.
    /// Dönen bayt dizisi, panelden gelen ham bayttır.
    /// </summary>
    /// <param name="hedef">Panel adresi (köprünün yerel eşlemesinden).</param>
    /// <param name="komut">Gönderilecek ham komut baytları (55 55 CC CC ile başlar).</param>
    /// <param name="zamanAsimi">Yanıt için en fazla bekleme süresi.</param>
    /// <param name="iptalToken">İptal belirteci (köprü kapanışı).</param>
    Task<byte[]> KomutGonderVeYanitAlAsync(
        PanelHedefi hedef,
        byte[] komut,
        TimeSpan? zamanAsimi = null,
        CancellationToken iptalToken = default);
}
