namespace LorreNix.KopruAyarlayici.Cekirdek;

/// <summary>Bir denetim sonucu. Baslik "Ayar dosyası", "Bulut adresi" vb. olabilir.</summary>
public sealed record Kontrol(string Baslik, Seviye Seviye, string Aciklama, string Cozum = "")
{
    /// <summary>Arayüzdeki ışık (yeşil/sarı/kırmızı)</summary>
    public string Isik => Seviye switch
    {
        Seviye.Iyi => "✔",
        Seviye.Uyari => "!",
        Seviye.Kotu => "✖",
        _ => "?",
    };
}
