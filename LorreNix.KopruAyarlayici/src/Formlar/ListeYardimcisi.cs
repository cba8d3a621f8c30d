/*
 * Keeps the last column of a details ListView filling whatever width the other columns leave. It
 * recomputes that width whenever the list resizes, gets its window handle or becomes visible.
 */
namespace LorreNix.KopruAyarlayici.Formlar;

/// <summary>
/// Sütunlu liste görünümlerini pencere genişleyince sağ boşluk kalmayacak
/// şekilde düzenler. Son sütun kalan genişliği doldurur.
/// </summary>
public static class ListeYardimcisi
{
    public static void SonSutunuGenislet(ListView liste)
    {
        void Ayarla()
        {
            if (liste.Columns.Count == 0) { return; }
            int diger = 0;
            for (int i = 0; i < liste.Columns.Count - 1; i++)
            {
                diger += liste.Columns[i].Width;
            }
            // Example: client width 700 with other columns 170 and 130 gives 700 - 300 - 17
            // (scroll bar) - 4 = 379; any result below 120 is raised to 120.
            int kalan = liste.ClientSize.Width - diger - SystemInformation.VerticalScrollBarWidth - 4;
            liste.BeginUpdate();
            liste.Columns[liste.Columns.Count - 1].Width = Math.Max(120, kalan);
            liste.EndUpdate();
        }

        liste.Resize += (_, _) => Ayarla();
        liste.HandleCreated += (_, _) => Ayarla();
        liste.VisibleChanged += (_, _) =>
        {
            if (liste.Visible) { Ayarla(); }
        };
    }
}
