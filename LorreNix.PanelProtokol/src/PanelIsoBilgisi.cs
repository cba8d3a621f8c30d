namespace LorreNix.PanelProtokol;

/// <summary>
/// Panelin gönderdiği iso bilgisi: iso no, geçerlilik, süre, ters bayrağı ve röle ayarları.
/// </summary>
public sealed record PanelIsoBilgisi(byte Iso, bool Gecerli, byte Sure,
    bool Ters, byte Role, byte RoleSuresi, bool RoleSifirla);
