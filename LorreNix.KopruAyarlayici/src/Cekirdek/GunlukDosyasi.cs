namespace LorreNix.KopruAyarlayici.Cekirdek;

/// <summary>
/// Günlük klasöründeki bir dosyanın listedeki karşılığı.
/// </summary>
public sealed record GunlukDosyasi(string Yol, DateTime Tarih, long Boyut)
{
    /// <summary>Açılır listede görünür, seçilince Yol kullanılır.</summary>
    public override string ToString()
    {
        // Example: a size of 1536 bytes shows as "1.5 KB" and 1024 bytes as "1 KB"; the decimal
        // separator follows the current culture.
        return $"{Tarih:dd.MM.yyyy}  ({Boyut / 1024.0:0.#} KB)";
    }
}
