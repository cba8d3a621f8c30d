/*
 * Controls and inspects the Windows service named in KopruAyarlari. Status, installed version and
 * crash-recovery settings are read without throwing and return placeholder or Turkish text
 * instead. Baslat, Durdur and YenidenBaslat block until the target state is reached and let
 * exceptions, including timeouts, reach the caller. Recovery settings come from parsing sc.exe
 * text output.
 */
using System.ServiceProcess;

namespace LorreNix.KopruAyarlayici.Cekirdek;

/// <summary>
/// Durum is null and Kurulu false both when the service is missing and when it could not be read;
/// Aciklama tells the two apart.
/// </summary>
public sealed record ServisDurumu(bool Kurulu, ServiceControllerStatus? Durum, string Aciklama)
{
    /// <summary>
    /// False whenever Durum is null.
    /// </summary>
    public bool Calisiyor => Durum == ServiceControllerStatus.Running;
}

public static class ServisYonetimi
{
    /// <summary>
    /// Applies to each WaitForStatus call; Baslat and Durdur can each wait twice, so YenidenBaslat
    /// may block up to 80 s.
    /// </summary>
    private static readonly TimeSpan Zamanasimi = TimeSpan.FromSeconds(20);

    /// <summary>Servis kurulu değilse <c>ServiceController</c> <c>InvalidOperationException</c> fırlatır.</summary>
    public static ServisDurumu Durum()
    {
        try
        {
            using var servis = new ServiceController(KopruAyarlari.ServisAdi);
            ServiceControllerStatus durum = servis.Status;
            return new ServisDurumu(true, durum, TurkceDurum(durum));
        }
        catch (InvalidOperationException)
        {
            return new ServisDurumu(false, null, "Kurulu değil");
        }
        catch (Exception hata)
        {
            return new ServisDurumu(false, null, "Okunamadı: " + hata.Message);
        }
    }

    /// <summary>
    /// States without an entry, such as PausePending or ContinuePending, fall back to the enum
    /// name.
    /// </summary>
    private static string TurkceDurum(ServiceControllerStatus durum) => durum switch
    {
        ServiceControllerStatus.Running => "Çalışıyor",
        ServiceControllerStatus.Stopped => "Durdu",
        ServiceControllerStatus.StartPending => "Başlatılıyor...",
        ServiceControllerStatus.StopPending => "Durduruluyor...",
        ServiceControllerStatus.Paused => "Duraklatıldı",
        _ => durum.ToString(),
    };

    public static void Baslat()
    {
        using var servis = new ServiceController(KopruAyarlari.ServisAdi);

        // Zaten çalışıyorsa ya da başlatılıyorsa yapılacak bir şey yok
        if (servis.Status is ServiceControllerStatus.StartPending or ServiceControllerStatus.Running)
            return;

        // A service that is still stopping is waited for first; the service manager rejects Start
        // until it has stopped.
        if (servis.Status == ServiceControllerStatus.StopPending)
            servis.WaitForStatus(ServiceControllerStatus.Stopped, Zamanasimi);
        servis.Start();
        // Throws if Running is not reached within the timeout, leaving the service in whatever
        // state it reached.
        servis.WaitForStatus(ServiceControllerStatus.Running, Zamanasimi);
    }

    public static void Durdur()
    {
        using var servis = new ServiceController(KopruAyarlari.ServisAdi);

        // A stop already under way is only waited for, since the service manager rejects a second
        // Stop; a service that is still starting is first waited for until it runs.
        if (servis.Status == ServiceControllerStatus.Stopped)
            return;

        if (servis.Status == ServiceControllerStatus.StartPending)
            servis.WaitForStatus(ServiceControllerStatus.Running, Zamanasimi);
        // Stop is skipped when a stop is already pending; both paths then wait for Stopped.
        if (servis.Status != ServiceControllerStatus.StopPending)
            servis.Stop();
        servis.WaitForStatus(ServiceControllerStatus.Stopped, Zamanasimi);
    }

    public static void YenidenBaslat()
    {
        // If Durdur throws, Baslat never runs.
        Durdur();
        Baslat();
    }

    /// <summary>Kurulu servisin exe sürümü; Ayarlayıcı'nın kendi sürümü değil</summary>
    public static string Surum()
    {
        try
        {
            string? yol = KopruAyarlari.ServisExeYolu();
            // A missing path or file yields the dash placeholder.
            if (yol == null || !File.Exists(yol)) return "—";

            var surum = System.Diagnostics.FileVersionInfo.GetVersionInfo(yol);
            // FileVersion is preferred; ProductVersion is used only when FileVersion is null.
            var metin = surum.FileVersion ?? surum.ProductVersion;
            return string.IsNullOrWhiteSpace(metin) ? "—" : metin;
        }
        catch
        {
            return "—";
        }
    }

    /// <summary>
    /// <c>sc qfailure</c> çıktısından çökünce yeniden başlatma ayarını okur;
    /// RESET_PERIOD saniye cinsindendir.
    /// </summary>
    public static (bool YoluVar, string Aciklama) KurtarmaAyari()
    {
        try
        {
            // Empty output, for example when sc.exe prints nothing, yields "Okunamadı".
            string yazi = ScCalistir($"qfailure {KopruAyarlari.ServisAdi}");
            if (string.IsNullOrWhiteSpace(yazi))
                return (false, "Okunamadı");

            // Uses the first line containing RESET_PERIOD and takes the text after its last colon,
            // so a line ending in ": 60" gives 60.
            string? sifirlamaSatiri = yazi.Split('\n').FirstOrDefault(s => s.Contains("RESET_PERIOD"));
            if (sifirlamaSatiri == null)
                return (false, "Kurtarma ayarı tanımsız");

            if (!int.TryParse(sifirlamaSatiri.Split(':').LastOrDefault()?.Trim(), out int saniye))
                return (false, "Okunamadı");

            // RESTART is searched across the whole output, case-insensitively, not only in the
            // actions line.
            if (!yazi.Contains("RESTART", StringComparison.OrdinalIgnoreCase))
                return (false, "Çökünce yeniden başlatma tanımlı değil");

            // 300 s is the limit: 60 is accepted, while 86400 returns false with advice to set 60.
            return saniye <= 300
                ? (true, $"Çökünce yeniden başlar (sayaç {saniye} sn'de sıfırlanır)")
                : (false, $"Sayaç {saniye} sn — birkaç çökmeden sonra Windows pes eder, 60 olmalı");
        }
        catch (Exception hata)
        {
            return (false, "Okunamadı: " + hata.Message);
        }
    }

    private static string ScCalistir(string argumanlar)
    {
        using var surec = new System.Diagnostics.Process
        {
            StartInfo = new System.Diagnostics.ProcessStartInfo("sc.exe", argumanlar)
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            },
        };
        surec.Start();
        // All of stdout is read before waiting; the wait is capped at 10 s and its result is not
        // used.
        string cikti = surec.StandardOutput.ReadToEnd();
        surec.WaitForExit(10_000);
        return cikti;
    }
}
