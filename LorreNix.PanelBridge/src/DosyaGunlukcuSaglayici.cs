using Microsoft.Extensions.Logging;

namespace LorreNix.PanelBridge;

/// <summary>
/// Logları bir dosyaya yazar.
/// <para>
/// Dosya adı günlere göre döner (<c>kopru-yyyy-MM-dd.log</c>, yerel tarih).
/// 14 günden eski dosyalar günde bir kez silinir; bir günün dosyası 20 MB'ı
/// aşınca o gün yeni satır eklenmez.
/// </para>
/// </summary>
public sealed class DosyaGunlukcuSaglayici : ILoggerProvider
{
    private const int SaklanacakGunSayisi = 14;
    /// <summary>
    /// The check runs before appending, so a day's file can end a little over this size by the last
    /// accepted line.
    /// </summary>
    private const long MaksDosyaBoyutu = 20L * 1024 * 1024; // 20 MB

    private readonly string _klasor;
    private readonly LogLevel _enDusukSeviye;
    private readonly object _kilit = new();
    /// <summary>
    /// Starts empty so the first write of each process always triggers a cleanup pass.
    /// </summary>
    private string _sonTemizlenenGun = "";

    public DosyaGunlukcuSaglayici(string klasor, LogLevel enDusukSeviye = LogLevel.Information)
    {
        _klasor = klasor;
        _enDusukSeviye = enDusukSeviye;
    }

    public ILogger CreateLogger(string categoryName) => new DosyaGunlukcu(this, categoryName);

    public void Dispose()
    {
        // Açık tutulan dosya yok — her log satırında dosya açılıp kapatılıyor (bkz. Yaz()).
    }

    internal bool Yazilsin(LogLevel seviye) => seviye >= _enDusukSeviye && seviye != LogLevel.None;

    internal void Yaz(string satir)
    {
        try
        {
            // One lock per provider serialises every category's writes, and the cleanup-day field
            // is only read or set inside it.
            lock (_kilit)
            {
                Directory.CreateDirectory(_klasor);
                // Local time drives both the file name and the cleanup day, so the file rolls over
                // at local midnight.
                var simdi = DateTime.Now;
                EskileriTemizle(simdi);
                var dosya = Path.Combine(_klasor, $"kopru-{simdi:yyyy-MM-dd}.log");

                // Boyut sınırını aşmışsa yeni satırı almıyoruz.
                var fi = new FileInfo(dosya);
                if (fi.Exists && fi.Length > MaksDosyaBoyutu)
                {
                    return;
                }

                File.AppendAllText(dosya, satir + Environment.NewLine, System.Text.Encoding.UTF8);
            }
        }
        catch
        {
            // Log dosyası yazılamadıysa (disk doldu, yetki yok...) loglama hatası
            // işi durdurmamalı.
        }
    }

    private void EskileriTemizle(DateTime simdi)
    {
        var bugun = simdi.ToString("yyyy-MM-dd");
        // Only the first write of a new local day scans the folder.
        if (_sonTemizlenenGun == bugun) return; // Gun basina bir kez.
        // Set before the scan, so a failing scan is not retried until the next day.
        _sonTemizlenenGun = bugun;
        try
        {
            // With 14 days kept, on 2026-07-16 the threshold is 2026-07-02; that file stays and
            // 2026-07-01 is deleted.
            var esik = simdi.Date.AddDays(-SaklanacakGunSayisi);
            foreach (var f in Directory.GetFiles(_klasor, "kopru-*.log"))
            {
                var ad = Path.GetFileNameWithoutExtension(f); // "kopru-2026-07-02"
                // Shorter names cannot hold a full date and are skipped; names that do not parse
                // as a date are also left alone.
                if (ad.Length < "kopru-0000-00-00".Length) continue;
                if (DateTime.TryParse(ad.Substring("kopru-".Length), out var dosyaTarihi) && dosyaTarihi.Date < esik)
                {
                    File.Delete(f);
                }
            }
        }
        catch { /* Eski log silinmese de sorun değil — sonraki temizliğe kalır. */ }
    }
}

internal sealed class DosyaGunlukcu : ILogger
{
    private readonly DosyaGunlukcuSaglayici _saglayici;
    private readonly string _kisaKategori;

    public DosyaGunlukcu(DosyaGunlukcuSaglayici saglayici, string kategori)
    {
        _saglayici = saglayici;
        // "LorreNix.PanelBridge.Worker" → "Worker" — tam ad log satırını
        // gereksiz uzatıyor.
        _kisaKategori = kategori.Contains('.') ? kategori[(kategori.LastIndexOf('.') + 1)..] : kategori;
    }

    /// <summary>
    /// Scopes are not supported; state passed to BeginScope is dropped.
    /// </summary>
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => _saglayici.Yazilsin(logLevel);

    public void Log<TState>(
        LogLevel logLevel,
        EventId eventId,
        TState state,
        Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel)) return;
        var metin = formatter(state, exception);
        // Lines with no text and no exception are skipped entirely.
        if (string.IsNullOrEmpty(metin) && exception is null) return;

        var satir = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{Etiket(logLevel)}] {_kisaKategori}: {metin}";
        if (exception is not null)
        {
            // Exception'ın türü ve mesajı ayrı, içeri çekilmiş bir satırda.
            satir += Environment.NewLine + "    " + exception.GetType().Name + ": " + exception.Message;
        }
        _saglayici.Yaz(satir);
    }

    private static string Etiket(LogLevel seviye) => seviye switch
    {
        LogLevel.Trace => "izle",
        LogLevel.Debug => "aykl",
        LogLevel.Information => "bilgi",
        LogLevel.Warning => "UYARI",
        LogLevel.Error => "HATA",
        LogLevel.Critical => "KRİTİK",
        _ => "?",
    };
}
