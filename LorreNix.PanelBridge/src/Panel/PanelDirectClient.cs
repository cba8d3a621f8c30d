/*
 * Sends a command byte array to a panel over a fresh TCP connection per attempt and returns the
 * raw reply bytes. KomutGonderVeYanitAlAsync runs up to three attempts inside an 8 s total budget.
 * Each attempt gets the smaller of its own timeout and the remaining budget. A failed attempt is
 * retried only for transient errors, and only if the command is repeat-safe or was never written,
 * which DenemeDurumu records. TekDenemeAsync turns its internal timeout into a TimeoutException or
 * IOException depending on whether the command was written. YanitiTopla reads either up to the
 * length given in the header or until the panel goes quiet.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using LorreNix.PanelProtokol;

namespace LorreNix.PanelBridge.Panel;

/// <summary>
/// Panele doğrudan TCP bağlantısıyla komut gönderip yanıtını toplar.
/// Yanıt başlığından uzunluk çözülebiliyorsa o uzunluğa kadar okunur; çözülemiyorsa
/// parçalar kısa bekleme süreleriyle en fazla 4096 bayta kadar toplanır.
/// </summary>
public class PanelDirectClient : IPanelIstemci
{
    public const int VarsayilanPort = 9780;

    /// <summary>Bir komut için yapılacak en fazla deneme sayısı.</summary>
    private const int EnFazlaDeneme = 3;
    /// <summary>
    /// Multiplied by the attempt number, so the waits are 120 ms after the first failure and 240 ms
    /// after the second.
    /// </summary>
    private const int DenemelerArasiMs = 120;
    private const int ParcaBeklemeMs = 150;
    private const int MaksYanitBoyutu = 4096;

    /// <summary>Bir komutun (tüm denemeleri dahil) toplam zaman bütçesi.</summary>
    public static readonly TimeSpan ToplamButce = TimeSpan.FromSeconds(8);

    /// <summary>Bütçenin sonuna yalnızca daha kısa bir deneme kalıyorsa o deneme de koşulmaz.</summary>
    private static readonly TimeSpan EnAzDenemeSuresi = TimeSpan.FromSeconds(1);

    public async Task<byte[]> KomutGonderVeYanitAlAsync(PanelHedefi hedef, byte[] komut, TimeSpan? zamanAsimi = null, CancellationToken iptalToken = default)
    {
        Exception? sonHata = null;
        var tekrarGuvenli = PanelCommandBuilder.TekrarGuvenliMi(komut);
        // Example: attempt 1 gets 5 s. If it times out at about 5 s, then after the 120 ms wait
        // about 2.88 s remain, and attempt 2 gets 2.88 s. Under 1 s is then left, so no third
        // attempt runs.
        var denemeSuresi = zamanAsimi ?? TimeSpan.FromSeconds(5);
        var saat = Stopwatch.StartNew();
        for (var deneme = 1; deneme <= EnFazlaDeneme; deneme++)
        {
            iptalToken.ThrowIfCancellationRequested();
            var kalan = ToplamButce - saat.Elapsed;
            // The first attempt always runs, and later ones are skipped when less than
            // EnAzDenemeSuresi is left.
            if (deneme > 1 && kalan < EnAzDenemeSuresi)
                break;

            var durum = new DenemeDurumu();
            try
            {
                // A fresh DenemeDurumu per attempt means an earlier attempt's write does not block
                // retrying one that never connected.
                return await TekDenemeAsync(hedef, komut, Kucuk(denemeSuresi, kalan), durum, iptalToken);
            }
            catch (Exception ex) when (GecicidirMi(ex) && deneme < EnFazlaDeneme &&
                                       TekrarEdilebilirMi(tekrarGuvenli, durum.KomutYazildi))
            {
                sonHata = ex;
                await Task.Delay(DenemelerArasiMs * deneme, iptalToken);
            }
        }
        // A failure on the last attempt, or one that is not retryable, propagates straight from
        // the try. This throw handles the budget running out after a retried failure.
        throw sonHata ?? new IOException($"Panel ({hedef.Ip}:{hedef.Port}) yanıt vermedi.");
    }

    private static TimeSpan Kucuk(TimeSpan a, TimeSpan b) => a < b ? a : b;

    /// <summary>Bir denemede komut panele iletilmiş olabilir mi? Bağlantı kurulamadığında
    /// komut henüz taşınmamış demektir.</summary>
    private sealed class DenemeDurumu
    {
        /// <summary>
        /// Set before WriteAsync, so a failure during the write itself counts as possibly
        /// delivered.
        /// </summary>
        public bool KomutYazildi;
    }

    /// <summary>Panel bağlantıyı yanıt göndermeden kapattı (EOF).</summary>
    private sealed class PanelYanitsizKapattiException : IOException
    {
        /// <summary>
        /// Derives from IOException, so GecicidirMi treats it as transient.
        /// </summary>
        public PanelYanitsizKapattiException(string mesaj) : base(mesaj) { }
    }

    /// <summary>Tekrar deneme ancak komut tekrar-güvenliyse ya da komut henüz işlenmiş
    /// olamıyorsa yapılır.</summary>
    public static bool TekrarEdilebilirMi(bool tekrarGuvenli, bool islenmisOlabilir) => tekrarGuvenli || !islenmisOlabilir;

    /// <summary>Komut yazıldıysa zaman aşımı, yazılmadıysa bağlantı kurulamadı hatası üretir.</summary>
    public static Exception ZamanAsimiHatasi(bool komutYazildi, PanelHedefi hedef) => komutYazildi
        ? new TimeoutException($"Panel ({hedef.Ip}:{hedef.Port}) zaman aşımına uğradı.")
            : new IOException($"Panele ({hedef.Ip}:{hedef.Port}) süresinde bağlanılamadı.");

    /// <summary>
    /// OperationCanceledException is not listed, so caller cancellation is never retried.
    /// </summary>
    private static bool GecicidirMi(Exception ex) => ex is IOException || ex is TimeoutException || ex is SocketException;

    private static async Task<byte[]> TekDenemeAsync(PanelHedefi hedef, byte[] komut, TimeSpan zamanAsimi, DenemeDurumu durum, CancellationToken iptalToken)
    {
        using var zamanAsimiKaynagi = CancellationTokenSource.CreateLinkedTokenSource(iptalToken);
        // One linked token bounds connect, write and every read of this attempt by either the
        // caller's cancellation or the attempt timeout.
        zamanAsimiKaynagi.CancelAfter(zamanAsimi);
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(hedef.Ip, hedef.Port, zamanAsimiKaynagi.Token);
            using var stream = client.GetStream();
            durum.KomutYazildi = true;
            await stream.WriteAsync(komut, zamanAsimiKaynagi.Token);
            return await YanitiTopla(stream, hedef, zamanAsimiKaynagi.Token);
        }
        catch (OperationCanceledException) when (!iptalToken.IsCancellationRequested)
        {
            // Only the internal timeout is translated. Caller cancellation passes through
            // unchanged.
            throw ZamanAsimiHatasi(durum.KomutYazildi, hedef);
        }
    }

    private static async Task<byte[]> YanitiTopla(NetworkStream stream, PanelHedefi hedef, CancellationToken ct)
    {
        var arabellek = new byte[256];
        using var toplam = new MemoryStream();
        var ilkOkuma = await stream.ReadAsync(arabellek, ct);
        // The panel closing the connection before sending anything counts as a transient failure.
        if (ilkOkuma <= 0)
            throw new PanelYanitsizKapattiException($"Panel ({hedef.Ip}:{hedef.Port}) bağlantıyı yanıtsız kapattı.");
        toplam.Write(arabellek, 0, ilkOkuma);

        var beklenen = BeklenenUzunluk(toplam);
        if (beklenen > 0)
        {
            while (toplam.Length < beklenen)
            {
                var okunan = await stream.ReadAsync(arabellek, ct);
                // An early close returns the bytes gathered so far, which may be shorter than the
                // expected length.
                if (okunan <= 0) break;
                toplam.Write(arabellek, 0, okunan);
            }
            return toplam.ToArray();
        }

        // Fallback when there is no usable header: each read may wait 150 ms, and a quiet gap ends
        // collection. The cap is checked before each 256-byte read, so up to 4351 bytes can be
        // returned.
        while (toplam.Length < MaksYanitBoyutu)
        {
            using var parcaKaynagi = CancellationTokenSource.CreateLinkedTokenSource(ct);
            parcaKaynagi.CancelAfter(ParcaBeklemeMs);
            try
            {
                var okunan = await stream.ReadAsync(arabellek, parcaKaynagi.Token);
                if (okunan <= 0) break;
                toplam.Write(arabellek, 0, okunan);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // A quiet gap is the normal end of a reply, and is not treated as a timeout.
                break;
            }
        }
        return toplam.ToArray();
    }

    /// <summary>Ham ilk parçadan beklenen yanıt uzunluğunu çıkarır.</summary>
    public static int BeklenenUzunluk(MemoryStream toplam)
    {
        // Returning 0 means the length is unknown, and the caller switches to the quiet-gap mode.
        if (toplam.Length < PanelCommandBuilder.BaslikBoyutu) return 0;
        // GetBuffer gives the stream's internal array without copying.
        var dizi = toplam.GetBuffer();
        // The first four bytes must match this fixed marker, and otherwise the length is not
        // trusted.
        if (dizi[0] != 0x55 || dizi[1] != 0x55 || dizi[2] != 0xCC || dizi[3] != 0xCC) return 0;
        // Byte 5 is taken as the total reply length including the header. For example, 0x20 means
        // reading until 32 bytes are gathered.
        int uzunluk = dizi[5];
        if (uzunluk is < PanelCommandBuilder.BaslikBoyutu or > MaksYanitBoyutu) return 0;
        return uzunluk;
    }
}
