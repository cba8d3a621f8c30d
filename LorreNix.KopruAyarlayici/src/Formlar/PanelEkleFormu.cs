/*
 * A modal dialog for adding or editing one panel mapping, a serial number paired with an address.
 * The address can be checked and used to read the serial straight from the panel through
 * PanelTarayici. Saving validates both fields with KopruAyarKurallari plus a character check. Only
 * then does it set Sonuc and close with DialogResult.OK. Cancel leaves Sonuc null.
 */
using LorreNix.KopruAyarlayici.Cekirdek;
using LorreNix.PanelProtokol;

namespace LorreNix.KopruAyarlayici.Formlar;

/// <summary>
/// El ile tek panel ekleme/düzenleme.
/// </summary>
public sealed class PanelEkleFormu : Form
{
    /// <summary>
    /// Stays null unless Dogrula passes every check, so callers should read it only after an OK
    /// result.
    /// </summary>
    public PanelEslemesi? Sonuc { get; private set; }

    private readonly TextBox _kimlikKutusu = new();
    private readonly TextBox _ipKutusu = new();
    private readonly Label _kimlikHatasi = new();
    private readonly Label _ipHatasi = new();
    private readonly Label _okumaDurumu = new();
    private readonly Button _kimlikOkuButonu = new();

    /// <summary>
    /// Ties the text box limit to the same maximum that SeriNoHatasi enforces when saving.
    /// </summary>
    private const int KimlikEnFazlaUzunluk = KopruAyarKurallari.SeriNoEnFazla;
    private static readonly Color HataKirmizisi = Color.FromArgb(192, 57, 43);

    /// <summary>
    /// Passing an existing mapping switches the title and pre-fills both boxes with its values.
    /// Passing null opens an empty "add" dialog.
    /// </summary>
    public PanelEkleFormu(PanelEslemesi? duzenlenen = null)
    {
        Text = duzenlenen is null ? "Panel Ekle" : "Paneli Düzenle";
        Font = new Font("Segoe UI", 9.5F);
        SuspendLayout();
        AutoScaleMode = AutoScaleMode.Font;
        AutoScaleDimensions = new SizeF(7F, 17F);
        ClientSize = new Size(460, 344);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.White;
        ShowInTaskbar = false;

        Label ipEtiketi = new() { Text = "Panelin IP adresi (gerekirse ip:port)", Left = 20, Top = 18, AutoSize = true };
        _ipKutusu.Left = 20; _ipKutusu.Top = 40; _ipKutusu.Width = 200;
        _ipKutusu.Text = duzenlenen?.Adres ?? "";
        // Any edit clears both error labels, so a stale message never sits next to corrected text.
        _ipKutusu.TextChanged += (_, _) => HatalariTemizle();

        _kimlikOkuButonu.Text = "Panelden Kimliği Oku";
        _kimlikOkuButonu.Left = 232; _kimlikOkuButonu.Top = 39; _kimlikOkuButonu.Width = 170; _kimlikOkuButonu.Height = 26;
        // The handler is async void through the lambda. The button stays disabled for the whole
        // read, which stops overlapping reads.
        _kimlikOkuButonu.Click += async (_, _) => await KimligiOkuAsync();
        HataEtiketiKur(_ipHatasi, 20, 68);

        Label kimlikEtiketi = new() { Text = "Panel kimliği (seri no)", Left = 20, Top = 98, AutoSize = true };
        _kimlikKutusu.Left = 20; _kimlikKutusu.Top = 120; _kimlikKutusu.Width = 200;
        _kimlikKutusu.MaxLength = KimlikEnFazlaUzunluk;
        _kimlikKutusu.CharacterCasing = CharacterCasing.Upper;
        _kimlikKutusu.Text = duzenlenen?.SeriNo ?? "";
        _kimlikKutusu.TextChanged += (_, _) => HatalariTemizle();
        HataEtiketiKur(_kimlikHatasi, 20, 148);

        Label aciklama = new()
        {
            Text = "Kimlik, panelin kendi içinde kayıtlı olan değerdir ve programdaki cihaz kaydıyla HARFİ HARFİNE aynı olmalıdır. Emin değilseniz IP'yi yazıp \"Panelden Kimliği Oku\" düğmesini kullanın — yanlış yazılmış bir kimlikte komutlar hiçbir hata vermeden kaybolur.",
            Left = 20, Top = 176, Width = 418, Height = 76, AutoSize = false,
            ForeColor = Color.FromArgb(100, 100, 100),
        };

        _okumaDurumu.Left = 20; _okumaDurumu.Top = 256; _okumaDurumu.Width = 418; _okumaDurumu.Height = 38;
        _okumaDurumu.AutoSize = false;
        _okumaDurumu.ForeColor = Color.FromArgb(39, 174, 96);

        // Unlike the cancel button, this button has no DialogResult, so the dialog closes only
        // when Dogrula succeeds.
        Button kaydet = new() { Text = "Kaydet", Left = 250, Top = 300, Width = 92, Height = 30 };
        kaydet.Click += (_, _) => Dogrula();
        Button vazgec = new() { Text = "Vazgeç", Left = 348, Top = 300, Width = 92, Height = 30, DialogResult = DialogResult.Cancel };

        Controls.AddRange(new Control[]
        {
            ipEtiketi, _ipKutusu, _kimlikOkuButonu, _ipHatasi,
            kimlikEtiketi, _kimlikKutusu, _kimlikHatasi,
            aciklama, _okumaDurumu, kaydet, vazgec,
        });
        // Pressing Enter runs the same validation as clicking Kaydet. Escape acts like Vazgeç.
        AcceptButton = kaydet;
        CancelButton = vazgec;
        ResumeLayout(true);
    }

    /// <summary>Hata mesajları kutunun hemen ALTINDA durur.</summary>
    private static void HataEtiketiKur(Label etiket, int sol, int ust)
    {
        etiket.Left = sol;
        etiket.Top = ust;
        etiket.AutoSize = true;
        etiket.ForeColor = HataKirmizisi;
        etiket.Text = "";
    }

    private void HatalariTemizle()
    {
        _ipHatasi.Text = "";
        _kimlikHatasi.Text = "";
    }

    /// <summary>
    /// Panelin KENDİ cevabından kimliği okur — tarayıcının aynısı.
    /// </summary>
    private async Task KimligiOkuAsync()
    {
        HatalariTemizle();
        _okumaDurumu.Text = "";

        // The same parser used when saving splits "ip" or "ip:port". On failure the method stops
        // before touching the network.
        if (!AdresGecerliMi(_ipKutusu.Text, out string ip, out int port))
        {
            _ipHatasi.Text = "Geçerli bir IP adresi yazın (örnek: 192.168.1.220 ya da 192.168.1.220:9780).";
            return;
        }

        _kimlikOkuButonu.Enabled = false;
        _okumaDurumu.ForeColor = Color.DimGray;
        _okumaDurumu.Text = "Panele bağlanılıyor...";
        try
        {
            // A fresh BulunanPanel is filled in place by BilgileriOkuAsync. Its Okunabildi,
            // OkumaHatasi and SeriNo fields are then read back.
            BulunanPanel panel = new() { Ip = ip, Port = port };
            await PanelTarayici.BilgileriOkuAsync(panel);

            if (!panel.Okunabildi)
            {
                _okumaDurumu.ForeColor = HataKirmizisi;
                _okumaDurumu.Text = "Panele ulaşılamadı: " + panel.OkumaHatasi;
                return;
            }
            // A reachable device that returns no serial is reported separately from an unreachable
            // one.
            if (string.IsNullOrWhiteSpace(panel.SeriNo))
            {
                _okumaDurumu.ForeColor = HataKirmizisi;
                _okumaDurumu.Text = "Bağlanıldı ama kimlik okunamadı — bu cihaz panel olmayabilir.";
                return;
            }

            // Writing the box fires TextChanged, which clears the error labels but not the status
            // line set just after.
            _kimlikKutusu.Text = panel.SeriNo;
            _okumaDurumu.ForeColor = Color.FromArgb(39, 174, 96);
            _okumaDurumu.Text = "Kimlik panelden okundu: " + panel.SeriNo;
        }
        finally
        {
            // The form may be closed while the read is awaited, so the button is re-enabled only
            // if the form still exists.
            if (!IsDisposed) { _kimlikOkuButonu.Enabled = true; }
        }
    }

    private void Dogrula()
    {
        HatalariTemizle();

        bool tamam = true;

        // Only validity matters here. The parsed parts are discarded because the typed text itself
        // is stored.
        if (!AdresGecerliMi(_ipKutusu.Text, out _, out _))
        {
            _ipHatasi.Text = "Geçerli bir IP adresi yazın (örnek: 192.168.1.220 ya da 192.168.1.220:9780).";
            tamam = false;
        }

        string kimlik = _kimlikKutusu.Text.Trim();
        // A non-null return is the message to show, and it skips the character check below, so
        // only one kimlik error appears at a time.
        string? hata = KopruAyarKurallari.SeriNoHatasi(kimlik);
        if (hata is not null)
        {
            _kimlikHatasi.Text = hata;
            tamam = false;
        }
        // Yalnızca harf, rakam, tire ve alt çizgi kabul edilir.
        else if (kimlik.Any(k =>
            !char.IsAsciiLetterOrDigit(k) && k != '-' && k != '_'))
        {
            _kimlikHatasi.Text = "Kimlikte yalnızca harf, rakam, tire ve alt çizgi olabilir.";
            tamam = false;
        }

        // Both fields are checked before returning, so the user sees the IP and kimlik errors
        // together.
        if (!tamam) { return; }

        // IP, YAZILDIĞI GİBİ alınır (ip:port ise port dahil).
        Sonuc = new PanelEslemesi(kimlik, _ipKutusu.Text.Trim());
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>"192.168.1.50" ya da "192.168.1.50:9780" girilebilir.</summary>
    private static bool AdresGecerliMi(string metin, out string ip, out int port)
    {
        (string Ip, int Port)? ayrisim = KopruAyarKurallari.PanelAdresiAyristir(metin);
        // When parsing fails, the out values fall back to an empty string and port 0, and the
        // method returns false.
        ip = ayrisim?.Ip ?? "";
        port = ayrisim?.Port ?? 0;
        return ayrisim is not null;
    }
}
