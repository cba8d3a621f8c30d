namespace LorreNix.KopruAyarlayici;

static class ApplicationConfiguration
{
    public static void Initialize()
    {
        // These calls must run before the first form is created; the DPI mode (set only on .NET,
        // where it exists) cannot change once a window exists.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
#if NET
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
    }
}
