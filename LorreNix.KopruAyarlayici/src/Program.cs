/*
 * Sets up the environment from the arguments, applies UI settings, then runs AnaForm.
 */
namespace LorreNix.KopruAyarlayici;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        Cekirdek.KopruAyarlari.OrtamiAyarla(args);
        ApplicationConfiguration.Initialize();
        Application.Run(new AnaForm());
    }
}
