/*
 * A scan dialog that searches the local network for panels through PanelTarayici.TaraAsync and
 * lists each one with its serial, IP and a status. The status comes from comparing the found
 * panels with the mappings passed in. A scan starts as soon as the form is shown and can be
 * repeated. Starting a new scan or closing the form cancels the one already running. Selecting a
 * row shows extra details from the panel. Checked rows with a readable serial become Secilenler
 * when the user adds them.
 */
using LorreNix.KopruAyarlayici.Cekirdek;
using LorreNix.PanelProtokol;

namespace LorreNix.KopruAyarlayici.Formlar;

/// <summary>
/// Ağ tarayıcısı: bulunan paneller tek tek doğrulanır. Otomatik ekleme yok —
/// kullanıcı her satırı GÖREREK ve seçerek ekler; panelin IP değiştiğini ya
/// da saatinin bozuk olduğunu burada fark eder.
/// </summary>
public sealed class TaramaFormu : Form
{
    /// <summary>Formu kapatırken seçilmiş panellerin listesi.</summary>
    public List<PanelEslemesi> Secilenler { get; } = new();

    /// <summary>
    /// Read only by Degerlendir to tell new panels, unchanged ones and ones whose IP moved.
    /// </summary>
    private readonly List<PanelEslemesi> _mevcutlar;
    /// <summary>
    /// Replaced on every scan. The previous source is cancelled first, so only the latest scan
    /// keeps running.
    /// </summary>
    private CancellationTokenSource? _iptal;

    private readonly ListView _liste = new();
    private readonly ProgressBar _ilerleme = new();
    private readonly Label _durum = new();
    private readonly Label _ayrinti = new();
    private readonly Button _taraButonu = new();
    private readonly Button _ekleButonu = new();
    /// <summary>
    /// Holds the last successful scan result. A failed or cancelled scan keeps the previous list in
    /// this field, though the visible rows are already cleared.
    /// </summary>
    private List<BulunanPanel> _bulunanlar = new();

    public TaramaFormu(List<PanelEslemesi> mevcutEslemeler)
    {
        _mevcutlar = mevcutEslemeler;
        Text = "Ağı Tara — Panel Bul";
        Font = new Font("Segoe UI", 9.5F);
        SuspendLayout();
        AutoScaleMode = AutoScaleMode.Font;
        AutoScaleDimensions = new SizeF(7F, 17F);
        ClientSize = new Size(760, 486);
        MinimumSize = new Size(560, 420);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.White;
        ShowInTaskbar = false;

        Label aciklama = new()
        {
            Text = "Bu bilgisayarın bağlı olduğu ağdaki paneller aranıyor. Bulunan her panelin kimliği panelin kendisinden okunur — elle yazmanıza gerek yok.",
            AutoSize = false, Left = 16, Top = 12, Width = 728, Height = 42,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
        };

        _ilerleme.Left = 16; _ilerleme.Top = 58; _ilerleme.Width = 728; _ilerleme.Height = 16;
        _ilerleme.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        _durum.AutoSize = false; _durum.Left = 16; _durum.Top = 80; _durum.Width = 728; _durum.Height = 22;
        _durum.ForeColor = Color.DimGray;
        _durum.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        _liste.Left = 16; _liste.Top = 108; _liste.Width = 728; _liste.Height = 244;
        _liste.View = View.Details;
        _liste.CheckBoxes = true;
        _liste.FullRowSelect = true;
        _liste.GridLines = true;
        _liste.HideSelection = false;
        _liste.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        _liste.Columns.Add("Panel kimliği", 170);
        _liste.Columns.Add("IP adresi", 130);
        _liste.Columns.Add("Durum", 320);
        // Only the Durum column stretches with the window, so long "IP DEĞİŞMİŞ" texts get the
        // extra width.
        ListeYardimcisi.SonSutunuGenislet(_liste);
        _liste.SelectedIndexChanged += (_, _) => AyrintiyiGoster();
        // Checking or unchecking any row re-evaluates whether "Seçilenleri Ekle" can be used.
        _liste.ItemChecked += (_, _) => DugmeleriGuncelle();

        _ayrinti.AutoSize = false; _ayrinti.Left = 16; _ayrinti.Top = 360; _ayrinti.Width = 728; _ayrinti.Height = 58;
        _ayrinti.ForeColor = Color.FromArgb(90, 90, 90);
        _ayrinti.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

        _taraButonu.Text = "Yeniden Tara";
        _taraButonu.Left = 16; _taraButonu.Top = 436; _taraButonu.Width = 130; _taraButonu.Height = 32;
        _taraButonu.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        _taraButonu.Click += async (_, _) => await TaramayiBaslatAsync();

        _ekleButonu.Text = "Seçilenleri Ekle";
        _ekleButonu.Left = 524; _ekleButonu.Top = 436; _ekleButonu.Width = 140; _ekleButonu.Height = 32;
        _ekleButonu.Enabled = false;
        _ekleButonu.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        _ekleButonu.Click += (_, _) => SecilenleriAl();

        Button kapat = new() { Text = "Kapat", Left = 672, Top = 436, Width = 72, Height = 32, DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };

        Controls.AddRange(new Control[] { aciklama, _ilerleme, _durum, _liste, _ayrinti, _taraButonu, _ekleButonu, kapat });
        CancelButton = kapat;

        // The first scan waits for Shown, so the window is visible before the network work begins.
        Shown += async (_, _) => await TaramayiBaslatAsync();
        // Closing mid-scan cancels the token, so TaraAsync can stop instead of running after the
        // form is gone.
        FormClosing += (_, _) => _iptal?.Cancel();
        ResumeLayout(true);
    }

    private async Task TaramayiBaslatAsync()
    {
        // Cancels a scan still in progress before starting the next one.
        _iptal?.Cancel();
        _iptal = new CancellationTokenSource();
        _taraButonu.Enabled = false;
        _ekleButonu.Enabled = false;
        _liste.Items.Clear();
        _ayrinti.Text = "";
        _ilerleme.Value = 0;

        // Created on the UI thread, so reports are marshalled back to it and may touch controls
        // directly. Clamp keeps out-of-range percentages from throwing in ProgressBar.Value.
        Progress<(int Yuzde, string Mesaj)> ilerleme = new(d =>
        {
            _ilerleme.Value = Math.Clamp(d.Yuzde, 0, 100);
            _durum.Text = d.Mesaj;
        });

        try
        {
            // The list is rebuilt only after the whole scan completes. Progress messages are the
            // only feedback while it runs.
            _bulunanlar = await PanelTarayici.TaraAsync(ilerleme, _iptal.Token);
            ListeyiDoldur();
        }
        catch (OperationCanceledException)
        {
            _durum.Text = "Tarama iptal edildi.";
        }
        catch (Exception ex)
        {
            _durum.Text = "Tarama başarısız: " + ex.Message;
        }
        finally
        {
            // The form may be disposed by the time the await finishes, so the button is touched
            // only if the form still exists.
            if (!IsDisposed) { _taraButonu.Enabled = true; }
        }
    }

    private void ListeyiDoldur()
    {
        _liste.Items.Clear();
        foreach (BulunanPanel panel in _bulunanlar)
        {
            (string Durum, bool Secilebilir, bool VarsayilanIsaret) karar = Degerlendir(panel);
            // Each row keeps its BulunanPanel in Tag. AyrintiyiGoster and SecilenleriAl both read
            // the panel back from there rather than from the list index.
            ListViewItem satir = new(string.IsNullOrWhiteSpace(panel.SeriNo) ? "(okunamadı)" : panel.SeriNo)
            {
                Tag = panel,
                Checked = karar.VarsayilanIsaret,
            };
            satir.SubItems.Add(panel.Ip);
            satir.SubItems.Add(karar.Durum);
            // Graying is visual only and does not stop checking. SecilenleriAl filters out rows
            // without a serial.
            if (!karar.Secilebilir)
            {
                satir.ForeColor = Color.Gray;
            }
            _liste.Items.Add(satir);
        }

        _durum.Text = _liste.Items.Count == 0
            ? "Ağda panel bulunamadı. Panelin elektriği ve ağ kablosu takılı mı? Aynı ağda mı?"
            : $"{_liste.Items.Count} panel bulundu. Eklemek istediklerinizi işaretleyin.";
        DugmeleriGuncelle();
    }

    /// <summary>
    /// Returns the status text, whether the row counts as selectable, and whether it starts
    /// checked. Only new panels and panels whose IP changed start checked.
    /// </summary>
    private (string Durum, bool Secilebilir, bool VarsayilanIsaret) Degerlendir(BulunanPanel panel)
    {
        if (string.IsNullOrWhiteSpace(panel.SeriNo))
        {
            return ("Kimlik okunamadı — bu cihaz panel olmayabilir", false, false);
        }

        // Serials are matched ignoring case.
        PanelEslemesi? mevcut = _mevcutlar.FirstOrDefault(m =>
            m.SeriNo.Equals(panel.SeriNo, StringComparison.OrdinalIgnoreCase));
        if (mevcut is null)
        {
            return ("Yeni panel", true, true);
        }

        string? mevcutIp = KopruAyarKurallari.PanelAdresiAyristir(mevcut.Adres)?.Ip;
        return mevcutIp == panel.Ip
            ? ("Zaten ekli, bilgileri aynı", true, false)
            : ($"IP DEĞİŞMİŞ: {mevcut.Adres} → {panel.Ip} (işaretlerseniz güncellenir)", true, true);
    }

    private void AyrintiyiGoster()
    {
        if (_liste.SelectedItems.Count == 0) { _ayrinti.Text = ""; return; }
        if (_liste.SelectedItems[0].Tag is not BulunanPanel panel) { return; }

        List<string> parcalar = new();
        // A server address counts only when it is enabled, non-blank and not 0.0.0.0. Otherwise
        // the warning is shown.
        parcalar.Add(panel.SunucuIpAktif && !string.IsNullOrWhiteSpace(panel.SunucuIp) && panel.SunucuIp != "0.0.0.0"
            ? "Panelin sunucu adresi: " + panel.SunucuIp
            : "⚠ Panelde sunucu adresi tanımlı DEĞİL — kart okutmaları buluta gitmez (SDK aracıyla ayarlanmalı).");
        if (!string.IsNullOrWhiteSpace(panel.Mac)) { parcalar.Add("MAC: " + panel.Mac); }
        if (!string.IsNullOrWhiteSpace(panel.AgGecidi))
        {
            parcalar.Add(panel.AgGecidiEksik ? "⚠ Panelde ağ geçidi yok — panel internete çıkamaz." : "Ağ geçidi: " + panel.AgGecidi);
        }
        // SaatSapmasi is treated as seconds. Example: 300 is above 120 and shows as "5 dakika". A
        // drift of 90 shows nothing, and the sign of the drift is kept in the text.
        if (panel.SaatSapmasi is double sapma && Math.Abs(sapma) > 120)
        {
            parcalar.Add($"⚠ Panel saati {sapma / 60:0} dakika sapmış.");
        }
        if (!panel.Okunabildi && !string.IsNullOrWhiteSpace(panel.OkumaHatasi))
        {
            parcalar.Add("Okuma hatası: " + panel.OkumaHatasi);
        }
        _ayrinti.Text = string.Join("   •   ", parcalar);
    }

    private void DugmeleriGuncelle()
    {
        _ekleButonu.Enabled = _liste.CheckedItems.Count > 0;
    }

    /// <summary>
    /// Rebuilds Secilenler from scratch on every call, so it holds only what was checked at the
    /// moment of adding.
    /// </summary>
    private void SecilenleriAl()
    {
        Secilenler.Clear();
        foreach (ListViewItem satir in _liste.CheckedItems)
        {
            if (satir.Tag is not BulunanPanel panel || string.IsNullOrWhiteSpace(panel.SeriNo)) { continue; }
            // The mapping stores only the found IP with no port, even where the existing address
            // had one.
            Secilenler.Add(new PanelEslemesi(panel.SeriNo, panel.Ip));
        }
        DialogResult = DialogResult.OK;
        Close();
    }
}
