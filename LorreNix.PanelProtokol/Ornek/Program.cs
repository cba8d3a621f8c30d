// Örnek: panelin sunucuya gönderdiği push akışını çözmek.
//
// Standart girişten onaltılık (hex) satırlar okunur; her satır bir ağ okumasıdır. Bir paket
// satırlara bölünmüş gelebilir, paketler arasında başıboş baytlar olabilir. Tek bir tampon tüm
// satırlar boyunca korunur. Her geçiş kaydı için olay ve panele dönülecek onay (ACK) yazılır.
//
// Çalıştırma: echo "AAAA3333..." | dotnet run --project LorreNix.PanelProtokol/Ornek
using System.Globalization;
using LorreNix.PanelProtokol;

// The same buffer must be reused for every read of one connection: it keeps a partial packet
// until the rest arrives.
var biriken = new List<byte>();

string? satir;
while ((satir = Console.ReadLine()) != null)
{
    // Spaces between hex pairs are allowed.
    string hex = string.Concat(satir.Where(c => !char.IsWhiteSpace(c)));
    if (hex.Length == 0)
        continue;

    byte[] veri;
    try { veri = Convert.FromHexString(hex); }
    catch (FormatException) { Console.WriteLine("Geçersiz hex satırı atlandı."); continue; }

    foreach (byte[] paket in PanelPushAyristirici.PaketleriAyir(biriken, veri))
    {
        if (!PanelPushAyristirici.LogPaketiMi(paket, out int islemNo)
            || !PanelPushAyristirici.TryGecisOlayiCoz(paket, out PanelGecisOlayi olay))
        {
            Console.WriteLine($"Paket ({paket.Length} bayt, komut 0x{paket[13]:X2}): geçiş kaydı değil ya da çözülemedi.");
            continue;
        }

        Console.WriteLine("Geçiş olayı:");
        Console.WriteLine($"  Panel kart metni : {olay.PanelKimligi}");
        Console.WriteLine($"  Kart no          : {olay.KartNo}");
        Console.WriteLine($"  Panel yerel saati: {olay.PanelYerelZamani.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}");
        Console.WriteLine($"  Okuyucu          : {olay.OkuyucuIndex}");
        Console.WriteLine($"  Yön              : {olay.OkuyucuYonu}");
        Console.WriteLine($"  Sonuç            : {olay.SonucKodu} ({PanelSonucKodlari.Aciklama(olay.SonucKodu)})");
        Console.WriteLine($"  Geçersiz işaretli: {(PanelPushAyristirici.GecersizIsaretliMi(paket) ? "evet" : "hayır")}");
        // The acknowledgement carries the same transaction number back to the panel.
        Console.WriteLine($"  Onay (ACK)       : {Convert.ToHexString(PanelPushAyristirici.CreateLogAck(islemNo))}");
    }
}
