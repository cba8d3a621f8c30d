/*
 * Finds the bridge's daily log files in the "gunluk" folder under the data folder and reads their
 * recent lines. Dosyalar lists the matching files by the date in their names, newest first, and
 * Bugun picks one of them. Satirlar reads only the last 512 KB of a file, with sharing flags that
 * let the writing process keep the file open, and can keep just the problem lines. Errors become
 * an empty list, a single message line or nothing at all.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

namespace LorreNix.KopruAyarlayici.Cekirdek;

public static class GunlukOkuyucu
{
    private const int OkunacakSonBayt = 512 * 1024;
    public static string Klasor => Path.Combine(KopruAyarlari.ProgramDataKlasoru, "gunluk");

    public static List<GunlukDosyasi> Dosyalar()
    {
        var liste = new List<GunlukDosyasi>();
        try
        {
            if (!Directory.Exists(Klasor))
                return liste;
            foreach (var yol in Directory.GetFiles(Klasor, "kopru-*.log"))
            {
                var ad = Path.GetFileNameWithoutExtension(yol);
                // The name starts with the six characters "kopru-", so ad[6..] is the date text;
                // needing 16 characters guarantees at least ten characters after the prefix, and
                // names whose date does not parse are skipped.
                if (ad.Length >= 16 && DateTime.TryParse(ad[6..], out var tarih))
                    liste.Add(new GunlukDosyasi(yol, tarih, new FileInfo(yol).Length));
            }
        }
        catch { }
        return liste.OrderByDescending(d => d.Tarih).ToList();
    }

    /// <summary>Bugünün günlüğü yoksa en yeni günlük.</summary>
    public static GunlukDosyasi? Bugun()
    {
        var dosyalar = Dosyalar();
        return dosyalar.FirstOrDefault(d => d.Tarih.Date == DateTime.Today) ?? dosyalar.FirstOrDefault();
    }

    public static List<string> Satirlar(string yol, int enFazla = 500, bool yalnizcaSorun = false)
    {
        try
        {
            using var akis = new FileStream(yol, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Large files are read from 512 KB before the end, so the cost of a call stays bounded
            // however big the log grows.
            if (akis.Length > OkunacakSonBayt) akis.Seek(-OkunacakSonBayt, SeekOrigin.End);
            using var okuyucu = new StreamReader(akis, Encoding.UTF8);
            if (akis.Position > 0) okuyucu.ReadLine(); // yarım kalmış ilk satırı atla
            var satirlar = new List<string>();
            string? satir;
            while ((satir = okuyucu.ReadLine()) != null)
            {
                if (satir.Length == 0) continue;
                if (yalnizcaSorun && !SorunSatiriMi(satir)) continue;
                satirlar.Add(satir);
            }
            // Filtering happens before trimming, so enFazla counts kept lines: with 800 kept lines
            // and enFazla 500, GetRange(300, 500) returns the newest 500.
            return satirlar.Count <= enFazla ? satirlar : satirlar.GetRange(satirlar.Count - enFazla, enFazla);
        }
        catch (Exception ex) { return ["Günlük okunamadı: " + ex.Message]; }
    }

    /// <summary>
    /// Lines indented by four spaces also count as problem lines, so they stay with the flagged
    /// lines around them.
    /// </summary>
    private static bool SorunSatiriMi(string satir) =>
        satir.Contains("[UYARI]", StringComparison.Ordinal) || satir.Contains("[HATA]", StringComparison.Ordinal)
        || satir.Contains("[KRİTİK]", StringComparison.Ordinal) || satir.StartsWith("    ", StringComparison.Ordinal);

    public static void KlasoruAc()
    {
        // Creating the folder first means there is always a folder for the shell to open, even
        // before any log has been written.
        try { Directory.CreateDirectory(Klasor); Process.Start(new ProcessStartInfo { FileName = Klasor, UseShellExecute = true }); }
        catch { }
    }
}
