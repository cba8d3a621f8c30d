namespace LorreNix.PanelBridge.Panel;

/// <summary>Bir panelin köprü tarafından ulaşılacak IP ve port çifti.</summary>
public readonly record struct PanelHedefi(string Ip, int Port);
