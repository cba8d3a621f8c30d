/*
 * Runs the diagnostics end to end against a settings file, a log file and a loopback panel, and
 * compares the whole ordered list of checks as "title|level|text". It also covers a missing
 * settings file, which must yield a single check. The last case is a panel whose reported identity
 * differs from the configured serial number.
 */
namespace LorreNix.KopruAyarlayici.Tests;

public class TeshisTestleri : VeriKlasoruTesti
{
    [Fact]
    public async Task CalistirAsync_kontrolleri_sirayla_verir_DurumMetni_panelleri_listeler()
    {
        using var panel = new PanelTaklidi();
        // 198.51.100.1: ad-alanında (yalnız loopback) ulaşılamayan belgeleme adresi
        var ayarlar = AyarDosyasiYaz(Ayar("wss://198.51.100.1/ws/bridge", Token, "LNX0001", panel.Adres));
        // The file is named with today's date, while its entries carry a fixed date. The expected
        // authentication check takes the later 10:00:00 failure, not the earlier success.
        File.WriteAllLines(Path.Combine(GunlukOkuyucu.Klasor, $"kopru-{DateTime.Today:yyyy-MM-dd}.log"),
        [
            "2026-12-14 09:00:00 [BİLGİ] BulutBaglantisi: Bulut kimlik doğrulaması BAŞARILI",
            "2026-12-14 10:00:00 [HATA] BulutBaglantisi: Bulut kimlik doğrulaması BAŞARISIZ: 401",
            "2026-12-14 10:00:01 [BİLGİ] Worker: Panel LNX0001 okundu",
        ]);

        var kontroller = await Teshis.CalistirAsync(ayarlar);

        Assert.Equal(new[]
        {
            $"Ayar dosyası|Iyi|{Yol("appsettings.json")} (ProgramData)",
            "Bulut adresi|Iyi|wss://198.51.100.1/ws/bridge",
            "Bağlantı anahtarı|Iyi|Tanımlı (PAK-0123456789-…)",
            "Köprü servisi|Kotu|Kurulu değil",
            "Bu bilgisayarın interneti|Kotu|198.51.100.1:443 erişilemiyor",
            "Bulut kimlik doğrulaması|Kotu|2026-12-14 10:00:00 BAŞARISIZ",
            $"Panel LNX0001|Iyi|{panel.Adres} erişilebilir",
            "Panel LNX0001 → sunucu adresi|Iyi|198.51.100.1",
            "Panel LNX0001 → sunucu portu|Iyi|9783",
            "Panel LNX0001 → saat|Uyari|-10 dakika fark",
        }, kontroller.Select(k => $"{k.Baslik}|{k.Seviye}|{k.Aciklama}"));
        // DurumMetni lists each mapping as the serial number, two spaces, an arrow, two spaces and
        // the address.
        Assert.Contains($"LNX0001  →  {panel.Adres}", Teshis.DurumMetni(ayarlar, kontroller));
    }

    [Fact]
    public async Task Ayar_dosyasi_yoksa_tek_kontrol_verir()
    {
        var ayarlar = new KopruAyarlari();
        // No appsettings.json exists, because the base constructor emptied the data folder.
        Assert.False(ayarlar.Bul());

        var kontrol = Assert.Single(await Teshis.CalistirAsync(ayarlar));

        Assert.Equal(("Ayar dosyası", Seviye.Kotu, "Bulunamadı"), (kontrol.Baslik, kontrol.Seviye, kontrol.Aciklama));
    }

    [Fact]
    public async Task Kimligi_farkli_panel_kotu_cikar()
    {
        using var panel = new PanelTaklidi { Kimlik = "LNX0002" };
        var ayarlar = AyarDosyasiYaz(Ayar("", "", "LNX0001", panel.Adres));

        // Taking Last works because, for a panel with a different identity, no server, port or
        // clock checks follow the identity check.
        var kontrol = (await Teshis.CalistirAsync(ayarlar)).Last();

        Assert.Equal(("Panel LNX0001", Seviye.Kotu, $"{panel.Adres} adresindeki panelin kimliği farklı: \"LNX0002\""),
            (kontrol.Baslik, kontrol.Seviye, kontrol.Aciklama));
    }
}
