namespace LorreNix.KopruAyarlayici;

static class ApplicationConfiguration
{
    public static void Initialize()
    {
        // These three calls must run before the first form is created; the DPI mode cannot change
        // once a window exists.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
