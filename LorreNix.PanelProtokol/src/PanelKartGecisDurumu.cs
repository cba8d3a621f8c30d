namespace LorreNix.PanelProtokol;

/// <summary>
/// Bir kartın panelden okunan içeri/dışarı yönü ve seviyesi.
/// </summary>
public sealed record PanelKartGecisDurumu(string KartNo, byte InOut, byte Seviye);
