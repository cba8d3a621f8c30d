using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using LorreNix.PanelBridge;
using LorreNix.PanelBridge.Bulut;
using LorreNix.PanelBridge.Panel;

// Windows Service + konsol: Host.CreateApplicationBuilder.
//
// Ayarlar %ProgramData%\<VeriKlasoru>\appsettings.json dosyasından da okunur
// (dosya yoksa atlanır). Loglar hem konsola hem
// %ProgramData%\<VeriKlasoru>\gunluk\kopru-<tarih>.log dosyasına yazılır.
// Varsayılan veri klasörü "LorreNixKopru"dur (PanelBridge:VeriKlasoru ile
// değiştirilebilir).

var builder = Host.CreateApplicationBuilder(args);

// An empty or whitespace setting falls back to the default folder name, so paths below always get
// a non-empty segment.
var veriKlasoruAdi = builder.Configuration["PanelBridge:VeriKlasoru"];
if (string.IsNullOrWhiteSpace(veriKlasoruAdi))
{
    veriKlasoruAdi = "LorreNixKopru";
}

var programDataYolu = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
var veriKlasoru = System.IO.Path.Combine(programDataYolu, veriKlasoruAdi);
var jsonYolu = System.IO.Path.Combine(veriKlasoru, "appsettings.json");

// Optional, so a missing file is skipped; it is added after the defaults, so its keys override
// earlier sources, and edits are reloaded while running.
builder.Configuration.AddJsonFile(jsonYolu, optional: true, reloadOnChange: true);

// Günlük hem konsola hem de dosyaya yazılır.
var gunlukKlasoru = System.IO.Path.Combine(veriKlasoru, "gunluk");
// The file logger is added alongside the default providers, so console output keeps working.
builder.Logging.AddProvider(
    new DosyaGunlukcuSaglayici(gunlukKlasoru, LogLevel.Information));

// Windows Service kayıt adı — PanelBridge:ServisAdi üzerinden ayarlanabilir.
var servisAdi = builder.Configuration["PanelBridge:ServisAdi"];
if (string.IsNullOrWhiteSpace(servisAdi))
{
    servisAdi = "LorreNixKopru";
}

builder.Services.AddWindowsService(o =>
{
    o.ServiceName = servisAdi;
});

// All singletons: the worker and the cloud connection share one panel client and one address
// resolver for the service lifetime.
builder.Services.AddSingleton<IPanelIstemci, PanelDirectClient>();
builder.Services.AddSingleton<PanelKesifServisi>();
builder.Services.AddSingleton<IPanelAdresCozucu, ConfigPanelAdresCozucu>();
builder.Services.AddSingleton<PanelKomutIsleyici>();
builder.Services.AddSingleton<BulutBaglantisi>();
builder.Services.AddHostedService<Worker>();

var host = builder.Build();
host.Run();
