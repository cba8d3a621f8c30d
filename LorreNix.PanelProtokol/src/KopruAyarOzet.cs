namespace LorreNix.PanelProtokol;

/// <summary>Köprü ayar dosyasının özet bilgisi: bulut adresi, anahtar durumu ve panel eşlemeleri.</summary>
public sealed record KopruAyarOzeti(
    string BulutWsUrl,
    bool TokenTanimli,
    string? TokenOnEki,
    IReadOnlyList<PanelEslemesi> Paneller);

/// <summary>
/// Adres holds an IPv4 address with an optional ":port"; the serial is the JSON key.
/// </summary>
public sealed record PanelEslemesi(string SeriNo, string Adres);

/// <summary>Bulut günlüğündeki köprü satırının sınıflandırması.</summary>
public enum BulutGunlukDurumu
{
    /// <summary>
    /// Default for empty or unmatched lines.
    /// </summary>
    Ilgisiz,
    Basarili,
    Basarisiz,
    AnahtarReddedildi,
    Koptu,
    AyarEksik,
}
