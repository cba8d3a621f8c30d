/*
 * Finds, reads and rewrites the bridge's appsettings.json, and also defines BulunanPanel. The
 * service name and data folder name are static and set from the command line by OrtamiAyarla; both
 * the ProgramData path and the registry lookup depend on them, so OrtamiAyarla must run before
 * Bul. Bul or ElleSec sets DosyaYolu, which every read and write uses. Each read parses the whole
 * file again through KopruAyarKurallari, and each write reads the current text, transforms it and
 * saves it with GuvenliYaz.
 */
using Microsoft.Win32;
using LorreNix.PanelProtokol;
using System.IO;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.Text;

namespace LorreNix.KopruAyarlayici.Cekirdek;

/// <summary>Köprü programının ayar dosyasını bulur, okur, düzenler ve kaydeder.</summary>
public sealed class KopruAyarlari
{
    public static string ProgramDataKlasoru => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), _veriKlasoruAdi);

    /// <summary>
    /// True only when both names still equal the default, whether untouched or passed in with the
    /// same value.
    /// </summary>
    public static bool VarsayilanKurulumMu =>
        ServisAdi == "LorreNixKopru" && _veriKlasoruAdi == "LorreNixKopru";

    /// <summary>Hangi Windows servisiyle konuşulduğu (varsayılan kurulumda
    /// <c>LorreNixKopru</c>). <c>--servis=…</c> ile değiştirilir.</summary>
    public static string ServisAdi { get; private set; } = "LorreNixKopru";

    /// <summary>ProgramData altındaki veri klasörünün adı — varsayılan kurulumda
    /// <c>LorreNixKopru</c>. <c>--veri=…</c> ile değiştirilir.</summary>
    private static string _veriKlasoruAdi = "LorreNixKopru";

    /// <summary>Komut satırındaki <c>--servis=</c> ve <c>--veri=</c> değerlerini uygular.</summary>
    public static void OrtamiAyarla(string[] argumanlar)
    {
        foreach (var arguman in argumanlar)
        {
            // Later arguments override earlier ones, and a rejected value leaves the previous name
            // in place.
            if (DegeriAl(arguman, "--servis=") is { } s) ServisAdi = s;
            else if (DegeriAl(arguman, "--veri=") is { } v) _veriKlasoruAdi = v;
        }
    }

    private static string? DegeriAl(string arguman, string onek)
    {
        if (!arguman.StartsWith(onek, StringComparison.OrdinalIgnoreCase))
            return null;
        // The prefix match ignores case, and surrounding spaces and quotes are dropped, e.g.
        // --veri="Kopru2" gives Kopru2.
        var deger = arguman[onek.Length..].Trim().Trim('"');
        // Rejecting invalid file-name characters, path separators included, keeps the value a
        // single folder name and a single registry key name.
        return deger.Length > 0 && deger.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 ? deger : null;
    }

    public string? DosyaYolu { get; private set; }
    public bool Bulundu => !string.IsNullOrEmpty(DosyaYolu);

    /// <summary>ProgramData'daki, yoksa servis exe klasöründeki <c>appsettings.json</c>'u arar.</summary>
    public bool Bul()
    {
        var aday = Path.Combine(ProgramDataKlasoru, "appsettings.json");
        // A copy in ProgramData wins over one next to the service EXE.
        if (File.Exists(aday)) { DosyaYolu = aday; KaynakAciklamasi = "ProgramData"; return true; }
        var klasor = ServisExeKlasoru();
        if (klasor != null)
        {
            var aday2 = Path.Combine(klasor, "appsettings.json");
            if (File.Exists(aday2)) { DosyaYolu = aday2; KaynakAciklamasi = "servis klasörü"; return true; }
        }
        // A failed search clears any earlier result, so Bulundu turns false.
        DosyaYolu = null;
        KaynakAciklamasi = "";
        return false;
    }

    public string KaynakAciklamasi { get; private set; } = "";

    /// <summary>Kullanıcı elle seçti.</summary>
    public void ElleSec(string yol) { DosyaYolu = yol; KaynakAciklamasi = "elle seçildi"; }

    /// <summary>Windows servisinin çalıştığı EXE'nin bulunduğu klasör (ImagePath).</summary>
    public static string? ServisExeKlasoru()
    {
        var exeYolu = ServisExeYolu();
        return exeYolu != null ? Path.GetDirectoryName(exeYolu) : null;
    }

    /// <summary>Servisin EXE yolu, kayıt defterindeki ImagePath değerinden.</summary>
    public static string? ServisExeYolu()
    {
        try
        {
            using var anahtar = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServisAdi);
            if (anahtar?.GetValue("ImagePath") is not string yol || string.IsNullOrWhiteSpace(yol))
                return null;
            return ImagePathtenExeYoluCikar(yol.Trim());
        }
        catch { return null; }
    }

    private static string? ImagePathtenExeYoluCikar(string imagePath)
    {
        // A quoted ImagePath may be followed by arguments, e.g. "\"C:\\b\\k.exe\" -x" gives
        // C:\b\k.exe; an unquoted value or one with no closing quote is returned whole.
        if (imagePath.StartsWith('"'))
        {
            var kapanis = imagePath.IndexOf('"', 1);
            if (kapanis > 0) return imagePath[1..kapanis];
        }
        return imagePath;
    }

    public KopruAyarOzeti? Oku()
    {
        if (!Bulundu) return null;
        // Only I/O and access errors become null; any other exception is not caught here.
        try { return KopruAyarKurallari.Oku(File.ReadAllText(DosyaYolu!)); }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Each of these helpers re-reads the file and falls back to an empty or false value when no
    /// file is found or it cannot be read.
    /// </summary>
    public string BulutAdresi() => Oku()?.BulutWsUrl ?? "";
    public bool TokenTanimliMi() => Oku()?.TokenTanimli ?? false;
    public List<PanelEslemesi> PanelleriOku() => Oku()?.Paneller.ToList() ?? new List<PanelEslemesi>();

    public void TokenYaz(string token) =>
        Degistir(json => KopruAyarKurallari.TokenYaz(json, token));

    public void BulutAdresiYaz(string adres) =>
        Degistir(json => KopruAyarKurallari.BulutAdresiYaz(json, adres));

    public void PanelleriYaz(IEnumerable<PanelEslemesi> paneller) =>
        Degistir(json => KopruAyarKurallari.PanelleriYaz(json, paneller));

    /// <summary>
    /// Unlike Oku, read and write errors reach the caller, and no path at all is reported as an
    /// exception.
    /// </summary>
    private void Degistir(Func<string, string> islem)
    {
        if (!Bulundu) throw new InvalidOperationException("Ayar dosyası bulunamadı.");
        var json = File.ReadAllText(DosyaYolu!);
        GuvenliYaz(DosyaYolu!, islem(json));
    }

    /// <summary>Atomik yaz: geçici dosyaya yaz, eskisini yedekle, yerine taşı — yarım
    /// yazılmış dosya çalışan programı bozmasın.</summary>
    public static void GuvenliYaz(string yol, string icerik)
    {
        // The temporary and backup files sit beside the target, so File.Replace works within one
        // folder; it needs the target to exist already, and the previous content is left in the
        // .bak file, overwritten on each save.
        var gecici = yol + ".tmp";
        var yedek = yol + ".bak";
        using (var akis = new FileStream(gecici, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var yazici = new StreamWriter(akis, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
        {
            yazici.Write(icerik);
            yazici.Flush();
            // Flush(true) also empties the operating system buffers, so the data is on disk before
            // the swap.
            akis.Flush(true); // diske fiziksel yaz
        }
        File.Replace(gecici, yol, yedek, ignoreMetadataErrors: true);
    }
}

/// <summary>
/// Details of one panel found by a network scan, with the port defaulting to
/// PanelTarayici.KomutPortu.
/// </summary>
public sealed class BulunanPanel
{
    public required string Ip { get; init; }
    public bool SunucuIpAktif { get; set; }
    public int? PushPortu { get; set; }
    public double? SaatSapmasi { get; set; }
    public bool AgGecidiEksik => string.IsNullOrWhiteSpace(AgGecidi) || AgGecidi.Trim() == "0.0.0.0";
    public int Port { get; init; } = PanelTarayici.KomutPortu;
    public string SeriNo { get; set; } = "";
    public string AgGecidi { get; set; } = "";
    public string Maske { get; set; } = "";
    public string Mac { get; set; } = "";
    public string SunucuIp { get; set; } = "";
    public string OkumaHatasi { get; set; } = "";
    public bool Okunabildi { get; set; }
}
