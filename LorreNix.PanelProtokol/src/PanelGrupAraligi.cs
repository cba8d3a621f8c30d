namespace LorreNix.PanelProtokol;

/// <summary>
/// Bir zaman grubundaki tek bir zaman aralığı: gün, sıra ve başlangıç-bitiş saat/dakika.
/// </summary>
public sealed record PanelGrupAraligi(byte Gun, byte Sira, byte BasSaat, byte BasDakika,
    byte BitSaat, byte BitDakika);
