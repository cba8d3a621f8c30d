/*
 * Edits the bridge's settings file and shows its service state, diagnostic checks and log files on
 * three tabs. The constructor lays out the tabs, locates the settings file, fills the fields, the
 * service line and the log list, and starts the checks once the window is first shown. Panel edits
 * stay in memory until "Kaydet ve Uygula" writes the address, key and panels through the shared
 * settings object, restarts an installed service, reloads and reruns the checks. A run counter
 * lets only the newest check run fill the list, and a cancellation source stops runs when the
 * window closes.
 */
using System.IO;
using LorreNix.KopruAyarlayici.Cekirdek;
using LorreNix.KopruAyarlayici.Formlar;
using LorreNix.PanelProtokol;

namespace LorreNix.KopruAyarlayici;

/// <summary>
/// Ana pencere: Kurulum (ayar dosyası, bulut adresi, anahtar, paneller),
/// Durum (servis ve kontrol listesi) ve Günlük sekmeleri.
/// </summary>
public sealed class AnaForm : Form
{
    /// <summary>
    /// Shared by every tab: Bul or ElleSec chooses the file, the read and write calls go through
    /// it, and the diagnostics and the copied report read it too.
    /// </summary>
    private readonly KopruAyarlari _ayarlar = new();
    /// <summary>
    /// The panel list being edited; it reaches the file only through "Kaydet ve Uygula".
    /// </summary>
    private List<PanelEslemesi> _paneller = new();
    /// <summary>The address as loaded, so an unchanged address is not written again.</summary>
    private string _yuklenenAdres = "";
    /// <summary>
    /// Results of the newest finished check run; until one finishes it is empty, and the report is
    /// built from that empty list.
    /// </summary>
    private List<Kontrol> _sonKontroller = new();
    /// <summary>Counts check runs, so only the latest one fills the list.</summary>
    private int _kontrolSirasi;
    /// <summary>Cancelled when the window closes, so running checks stop with it.</summary>
    private readonly CancellationTokenSource _iptal = new();

    /// <summary>
    /// Controls that later methods refill or toggle are kept as fields; the other labels and
    /// buttons live only inside their tab.
    /// </summary>
    private readonly TabControl _sekmeler = new();
    private readonly Label _dosyaEtiketi = new();
    private readonly TextBox _adresKutusu = new();
    private readonly TextBox _tokenKutusu = new();
    private readonly Label _tokenDurumu = new();
    private readonly ListView _panelListesi = new();
    private readonly Label _servisEtiketi = new();
    private readonly ListView _kontrolListesi = new();
    private readonly Button _kontrolButonu = new();
    private readonly ComboBox _gunlukKutusu = new();
    private readonly CheckBox _sorunKutusu = new();
    private readonly TextBox _gunlukMetni = new();

    /// <summary>
    /// Row colours for the check levels; any level outside these three is shown in gray.
    /// </summary>
    private static readonly Color Yesil = Color.FromArgb(39, 174, 96);
    private static readonly Color Turuncu = Color.FromArgb(211, 84, 0);
    private static readonly Color HataKirmizisi = Color.FromArgb(192, 57, 43);

    /// <summary>
    /// The layout below is computed once from each tab's first size; these anchors keep each
    /// control's distance to the named edges as the window is resized.
    /// </summary>
    private const AnchorStyles UstSolSag = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
    private const AnchorStyles UstSag = AnchorStyles.Top | AnchorStyles.Right;
    private const AnchorStyles AltSag = AnchorStyles.Bottom | AnchorStyles.Right;
    private const AnchorStyles HerYan = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

    public AnaForm()
    {
        // For a non-default install, the title gets the service name after a dash.
        Text = "LorreNix Köprü Ayarlayıcı" + (KopruAyarlari.VarsayilanKurulumMu ? "" : " — " + KopruAyarlari.ServisAdi);
        Font = new Font("Segoe UI", 9.5F);
        AutoScaleMode = AutoScaleMode.Font;
        // With font scaling, WinForms scales the pixel layout below by the ratio of the actual
        // font size to this 7x17 base.
        AutoScaleDimensions = new SizeF(7F, 17F);
        ClientSize = new Size(820, 560);
        MinimumSize = new Size(700, 480);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;

        // The tab control must have its size before Sekme runs, because Sekme sizes each page from
        // its DisplayRectangle.
        _sekmeler.Left = 0; _sekmeler.Top = 0; _sekmeler.Size = ClientSize; _sekmeler.Anchor = HerYan;
        Controls.Add(_sekmeler);
        TabPage kurulum = Sekme("Kurulum");
        TabPage durum = Sekme("Durum");
        TabPage gunluk = Sekme("Günlük");
        KurulumSekmesiniKur(kurulum);
        DurumSekmesiniKur(durum);
        GunlukSekmesiniKur(gunluk);

        // Bul runs before Yukle, because Yukle reads Bulundu and DosyaYolu.
        _ayarlar.Bul();
        Yukle();
        ServisSatiriniYenile();
        GunlukleriYukle();

        // The checks run the first time the window is shown and again with "Yeniden Kontrol Et".
        Shown += async (_, _) => await KontrolleriCalistirAsync();
        // Cancelling makes the awaited diagnostics end with OperationCanceledException, which
        // KontrolleriCalistirAsync swallows.
        FormClosing += (_, _) => _iptal.Cancel();
    }

    private TabPage Sekme(string baslik)
    {
        TabPage sekme = new() { Text = baslik, BackColor = Color.White };
        _sekmeler.TabPages.Add(sekme);
        // Mono lays a new page out only later (it starts at 200x100), so it is given its final
        // size here; the anchors inside it are measured against this size.
        sekme.Size = _sekmeler.DisplayRectangle.Size;
        return sekme;
    }

    private static Button Dugme(string metin, int sol, int ust, int genislik, AnchorStyles capa, Action tiklama)
    {
        // Every button made here is 30 px tall; only its position, width and anchor vary.
        Button dugme = new() { Text = metin, Left = sol, Top = ust, Width = genislik, Height = 30, Anchor = capa };
        dugme.Click += (_, _) => tiklama();
        return dugme;
    }

    // ---------------------------------------------------------------- Kurulum

    private void KurulumSekmesiniKur(TabPage sekme)
    {
        // Right edge of the layout, 16 px inside the page; the fields end 16 px before the 120 px
        // button column at sag - 120, since 16 + (sag - 152) = sag - 136.
        int sag = sekme.ClientSize.Width - 16;

        _dosyaEtiketi.AutoSize = false; _dosyaEtiketi.Left = 16; _dosyaEtiketi.Top = 16;
        _dosyaEtiketi.Width = sag - 16 - 136; _dosyaEtiketi.Height = 40; _dosyaEtiketi.Anchor = UstSolSag;
        Button dosyaSec = Dugme("Dosya Seç...", sag - 120, 14, 120, UstSag, DosyaSec);

        Label adresEtiketi = new() { Text = "Bulut adresi", Left = 16, Top = 64, AutoSize = true };
        _adresKutusu.Left = 16; _adresKutusu.Top = 86; _adresKutusu.Width = sag - 16 - 136; _adresKutusu.Anchor = UstSolSag;

        Label tokenEtiketi = new() { Text = "Bağlantı anahtarı", Left = 16, Top = 120, AutoSize = true };
        // A further 100 px narrower than the address box, so it ends at sag - 236, 16 px before
        // the 220 px key status label at sag - 220.
        _tokenKutusu.Left = 16; _tokenKutusu.Top = 142; _tokenKutusu.Width = sag - 16 - 236; _tokenKutusu.Anchor = UstSolSag;
        _tokenDurumu.AutoSize = false; _tokenDurumu.Left = sag - 220; _tokenDurumu.Top = 145;
        _tokenDurumu.Width = 220; _tokenDurumu.Height = 20; _tokenDurumu.Anchor = UstSag;
        _tokenDurumu.ForeColor = Color.DimGray;

        Label panelEtiketi = new() { Text = "Paneller", Left = 16, Top = 178, AutoSize = true };
        _panelListesi.Left = 16; _panelListesi.Top = 200;
        // Leaves 60 px below the list: the save button sits at height - 46 and, being 30 px tall,
        // ends 16 px above the bottom edge.
        _panelListesi.Width = sag - 16 - 136; _panelListesi.Height = sekme.ClientSize.Height - 200 - 60;
        _panelListesi.View = View.Details;
        _panelListesi.FullRowSelect = true;
        _panelListesi.GridLines = true;
        _panelListesi.HideSelection = false;
        _panelListesi.MultiSelect = false;
        _panelListesi.Anchor = HerYan;
        _panelListesi.Columns.Add("Panel kimliği", 170);
        _panelListesi.Columns.Add("IP adresi", 200);
        ListeYardimcisi.SonSutunuGenislet(_panelListesi);
        // Double-click does the same as the Düzenle button.
        _panelListesi.DoubleClick += (_, _) => PaneliDuzenle();

        int altUst = sekme.ClientSize.Height - 46;
        sekme.Controls.AddRange(new Control[]
        {
            _dosyaEtiketi, dosyaSec, adresEtiketi, _adresKutusu, tokenEtiketi, _tokenKutusu, _tokenDurumu,
            panelEtiketi, _panelListesi,
            Dugme("Ağı Tara", sag - 120, 200, 120, UstSag, AgiTara),
            Dugme("Ekle", sag - 120, 240, 120, UstSag, PanelEkle),
            Dugme("Düzenle", sag - 120, 276, 120, UstSag, PaneliDuzenle),
            Dugme("Sil", sag - 120, 312, 120, UstSag, PaneliSil),
            Dugme("Kaydet ve Uygula", sag - 150, altUst, 150, AltSag, async () => await KaydetVeUygulaAsync()),
        });
    }

    /// <summary>Alanları ayar dosyasından yeniden doldurur; anahtarın kendisi hiç gösterilmez.</summary>
    private void Yukle()
    {
        _dosyaEtiketi.Text = _ayarlar.Bulundu
            ? $"Ayar dosyası: {_ayarlar.DosyaYolu} ({_ayarlar.KaynakAciklamasi})"
            : "Ayar dosyası bulunamadı. Köprü kurulu değilse kurulum programını çalıştırın ya da dosyayı elle seçin.";
        // One read serves every field, so they all show the same version of the file.
        KopruAyarOzeti? ozet = _ayarlar.Oku();
        // With no readable settings (ozet null), the address, the baseline and the panel list all
        // start empty.
        _yuklenenAdres = ozet?.BulutWsUrl ?? "";
        _adresKutusu.Text = _yuklenenAdres;
        // The key box is cleared on every load; a blank box at save time keeps the stored key.
        _tokenKutusu.Text = "";
        _tokenDurumu.Text = ozet is { TokenTanimli: true }
            ? $"Tanımlı ({KopruAyarKurallari.TokenGorunumu(ozet.TokenOnEki)})"
            : "Boş";
        // ToList gives a separate list, so edits here leave the read summary untouched until
        // saved.
        _paneller = ozet?.Paneller.ToList() ?? new List<PanelEslemesi>();
        PanelListesiniDoldur();
    }

    private void PanelListesiniDoldur()
    {
        // Repainting is held off while every row is rebuilt from _paneller.
        _panelListesi.BeginUpdate();
        _panelListesi.Items.Clear();
        // Rows keep the order of _paneller, so a row's index is its index in the list.
        foreach (PanelEslemesi panel in _paneller)
        {
            _panelListesi.Items.Add(new ListViewItem(new[] { panel.SeriNo, panel.Adres }));
        }
        _panelListesi.EndUpdate();
    }

    private void DosyaSec()
    {
        using OpenFileDialog pencere = new()
        {
            Title = "Köprünün ayar dosyasını seçin",
            Filter = "Ayar dosyası (appsettings.json)|appsettings.json|JSON dosyaları (*.json)|*.json",
        };
        // Cancelling the dialog keeps the current file and the fields as they are.
        if (pencere.ShowDialog(this) != DialogResult.OK) { return; }
        _ayarlar.ElleSec(pencere.FileName);
        // Reloading replaces _paneller from the newly chosen file, so unsaved panel edits are
        // discarded.
        Yukle();
    }

    /// <summary>Aynı kimlikli (büyük/küçük harf farkı gözetmeden) kayıt varsa yerine koyar, yoksa ekler.</summary>
    private void Birlestir(PanelEslemesi yeni)
    {
        // Example: with "abc1" at index 2, a new "ABC1" replaces index 2, keeping the row's
        // position but taking the new record's spelling.
        int sira = _paneller.FindIndex(p => p.SeriNo.Equals(yeni.SeriNo, StringComparison.OrdinalIgnoreCase));
        if (sira >= 0) { _paneller[sira] = yeni; }
        else { _paneller.Add(yeni); }
    }

    private void AgiTara()
    {
        using TaramaFormu pencere = new(_paneller);
        if (pencere.ShowDialog(this) != DialogResult.OK) { return; }
        // Each chosen panel goes through Birlestir, so a scanned panel whose id is already listed
        // replaces that entry instead of being added twice.
        foreach (PanelEslemesi secilen in pencere.Secilenler) { Birlestir(secilen); }
        PanelListesiniDoldur();
    }

    private void PanelEkle()
    {
        using PanelEkleFormu pencere = new();
        // An OK result without a Sonuc is treated like Cancel.
        if (pencere.ShowDialog(this) != DialogResult.OK || pencere.Sonuc is null) { return; }
        Birlestir(pencere.Sonuc);
        PanelListesiniDoldur();
    }

    private void PaneliDuzenle()
    {
        if (_panelListesi.SelectedIndices.Count == 0) { return; }
        // MultiSelect is off, so there is at most one selected index, and it equals the index in
        // _paneller.
        int sira = _panelListesi.SelectedIndices[0];
        using PanelEkleFormu pencere = new(_paneller[sira]);
        if (pencere.ShowDialog(this) != DialogResult.OK || pencere.Sonuc is null) { return; }
        // Replaced in place without Birlestir's id matching, so the entry keeps its row even if
        // its id changed.
        _paneller[sira] = pencere.Sonuc;
        PanelListesiniDoldur();
    }

    private void PaneliSil()
    {
        if (_panelListesi.SelectedIndices.Count == 0) { return; }
        // Removed from the in-memory list only; the file changes on the next save.
        _paneller.RemoveAt(_panelListesi.SelectedIndices[0]);
        PanelListesiniDoldur();
    }

    private async Task KaydetVeUygulaAsync()
    {
        try
        {
            // The address goes first, so an unsafe address stops the save before anything is written.
            if (_adresKutusu.Text.Trim() != _yuklenenAdres) { _ayarlar.BulutAdresiYaz(_adresKutusu.Text); }
            // A box holding only spaces counts as blank; otherwise the untrimmed text is passed to
            // TokenYaz.
            if (_tokenKutusu.Text.Trim().Length > 0) { _ayarlar.TokenYaz(_tokenKutusu.Text); }
            // Each write leaves the file before it in .bak, so an unchanged list is not written again.
            if (!_paneller.SequenceEqual(_ayarlar.PanelleriOku())) { _ayarlar.PanelleriYaz(_paneller); }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException)
        {
            // On failure nothing is reloaded or restarted, so the typed values stay in the fields
            // for correction; write calls that ran before the failing one are not undone here.
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // An installed service is restarted so the bridge takes up the new settings.
        if (ServisYonetimi.Durum().Kurulu)
        {
            // Runs through ServisIslemiAsync, which reports its own errors, so a failed restart
            // still lets the reload and checks below run.
            await ServisIslemiAsync(ServisYonetimi.YenidenBaslat);
        }
        else
        {
            MessageBox.Show(this, "Ayarlar kaydedildi. Köprü servisi bu bilgisayarda kurulu değil; ayarlar servis kurulup başlatıldığında kullanılacak.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        // Reloading resets the address baseline to the saved value and clears the key box.
        Yukle();
        ServisSatiriniYenile();
        // This run raises the run counter, so any check run still pending from before is discarded
        // when it ends.
        await KontrolleriCalistirAsync();
    }

    // ---------------------------------------------------------------- Durum

    private void DurumSekmesiniKur(TabPage sekme)
    {
        int sag = sekme.ClientSize.Width - 16;

        _servisEtiketi.AutoSize = false; _servisEtiketi.Left = 16; _servisEtiketi.Top = 10;
        // Leaves 392 px for the three service buttons: 120 + 8 + 120 + 8 + 128 = 384, starting at
        // sag - 384, 8 px after the label.
        _servisEtiketi.Width = sag - 16 - 392; _servisEtiketi.Height = 52; _servisEtiketi.Anchor = UstSolSag;

        _kontrolListesi.Left = 16; _kontrolListesi.Top = 64;
        _kontrolListesi.Width = sag - 16; _kontrolListesi.Height = sekme.ClientSize.Height - 64 - 60;
        _kontrolListesi.View = View.Details;
        _kontrolListesi.FullRowSelect = true;
        _kontrolListesi.GridLines = true;
        _kontrolListesi.Anchor = HerYan;
        _kontrolListesi.Columns.Add("", 32);
        _kontrolListesi.Columns.Add("Kontrol", 190);
        _kontrolListesi.Columns.Add("Durum", 260);
        _kontrolListesi.Columns.Add("Ne yapmalı", 260);
        ListeYardimcisi.SonSutunuGenislet(_kontrolListesi);

        _kontrolButonu.Text = "Yeniden Kontrol Et";
        // At sag - 360 and 160 px wide, it ends at sag - 200, 8 px before the 192 px report button
        // at sag - 192.
        _kontrolButonu.Left = sag - 360; _kontrolButonu.Top = sekme.ClientSize.Height - 46;
        _kontrolButonu.Width = 160; _kontrolButonu.Height = 30; _kontrolButonu.Anchor = AltSag;
        _kontrolButonu.Click += async (_, _) => await KontrolleriCalistirAsync();

        sekme.Controls.AddRange(new Control[]
        {
            _servisEtiketi,
            Dugme("Başlat", sag - 384, 14, 120, UstSag, async () => await ServisIslemiAsync(ServisYonetimi.Baslat)),
            Dugme("Durdur", sag - 256, 14, 120, UstSag, async () => await ServisIslemiAsync(ServisYonetimi.Durdur)),
            Dugme("Yeniden Başlat", sag - 128, 14, 128, UstSag, async () => await ServisIslemiAsync(ServisYonetimi.YenidenBaslat)),
            _kontrolListesi, _kontrolButonu,
            Dugme("Durum Raporunu Kopyala", sag - 192, sekme.ClientSize.Height - 46, 192, AltSag, RaporuKopyala),
        });
    }

    private void ServisSatiriniYenile()
    {
        // Queries the service state and version anew on each call; the 52 px label fits both
        // lines.
        _servisEtiketi.Text = $"Köprü servisi: {ServisYonetimi.Durum().Aciklama}{Environment.NewLine}Sürüm: {ServisYonetimi.Surum()}";
    }

    /// <summary>Servis işlemleri 20 sn'ye kadar bekleyebildiği için arayüz iş parçacığı dışında çalışır.</summary>
    private async Task ServisIslemiAsync(Action islem)
    {
        // Exceptions thrown by the operation come back through the await and are shown as an error
        // message.
        try { await Task.Run(islem); }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        // The window may have closed during the await; a disposed label is not touched.
        if (!IsDisposed) { ServisSatiriniYenile(); }
    }

    private async Task KontrolleriCalistirAsync()
    {
        // The number is taken before the await; a later run raises the counter, and this run then
        // drops its results.
        int buCalisma = ++_kontrolSirasi;
        // Only the run that is still newest re-enables the button; a cancelled or superseded run
        // leaves that to the newest one.
        _kontrolButonu.Enabled = false;
        // Cleared at once, so old results are not shown while the new run is pending.
        _kontrolListesi.Items.Clear();
        List<Kontrol> sonuclar;
        try
        {
            sonuclar = await Teshis.CalistirAsync(_ayarlar, _iptal.Token);
        }
        catch (OperationCanceledException) { return; }
        // A run started meanwhile (e.g. by "Kaydet ve Uygula") owns the list; the window may also
        // have closed while the checks ran.
        if (IsDisposed || buCalisma != _kontrolSirasi) { return; }
        _kontrolButonu.Enabled = true;
        _sonKontroller = sonuclar;

        _kontrolListesi.BeginUpdate();
        _kontrolListesi.Items.Clear();
        foreach (Kontrol kontrol in _sonKontroller)
        {
            // Cell order matches the column headers: light, check, state, what to do.
            ListViewItem satir = new(new[] { kontrol.Isik, kontrol.Baslik, kontrol.Aciklama, kontrol.Cozum })
            {
                ForeColor = kontrol.Seviye switch
                {
                    Seviye.Iyi => Yesil,
                    Seviye.Uyari => Turuncu,
                    Seviye.Kotu => HataKirmizisi,
                    _ => Color.Gray,
                },
            };
            _kontrolListesi.Items.Add(satir);
        }
        _kontrolListesi.EndUpdate();
    }

    private void RaporuKopyala()
    {
        // The report is built from the settings and the newest finished results.
        Clipboard.SetText(Teshis.DurumMetni(_ayarlar, _sonKontroller));
        MessageBox.Show(this, "Durum raporu panoya kopyalandı.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    // ---------------------------------------------------------------- Günlük

    private void GunlukSekmesiniKur(TabPage sekme)
    {
        int sag = sekme.ClientSize.Width - 16;

        Label dosyaEtiketi = new() { Text = "Günlük dosyası", Left = 16, Top = 18, AutoSize = true };
        _gunlukKutusu.Left = 120; _gunlukKutusu.Top = 14; _gunlukKutusu.Width = 220;
        // DropDownList allows only a listed file to be chosen.
        _gunlukKutusu.DropDownStyle = ComboBoxStyle.DropDownList;
        _gunlukKutusu.SelectedIndexChanged += (_, _) => GunluguGoster();

        _sorunKutusu.Text = "Yalnızca uyarı ve hatalar";
        _sorunKutusu.Left = 356; _sorunKutusu.Top = 16; _sorunKutusu.AutoSize = true;
        // Both the file choice and the filter checkbox redraw the text from the file.
        _sorunKutusu.CheckedChanged += (_, _) => GunluguGoster();

        _gunlukMetni.Left = 16; _gunlukMetni.Top = 52;
        // Fills the page below the toolbar, leaving 16 px at the bottom.
        _gunlukMetni.Width = sag - 16; _gunlukMetni.Height = sekme.ClientSize.Height - 52 - 16;
        _gunlukMetni.Multiline = true;
        _gunlukMetni.ReadOnly = true;
        _gunlukMetni.WordWrap = false;
        _gunlukMetni.ScrollBars = ScrollBars.Both;
        _gunlukMetni.BackColor = Color.White;
        _gunlukMetni.Font = new Font(FontFamily.GenericMonospace, 9F);
        _gunlukMetni.Anchor = HerYan;

        sekme.Controls.AddRange(new Control[]
        {
            dosyaEtiketi, _gunlukKutusu, _sorunKutusu,
            Dugme("Yenile", sag - 248, 12, 110, UstSag, GunlukleriYukle),
            Dugme("Klasörü Aç", sag - 130, 12, 130, UstSag, GunlukOkuyucu.KlasoruAc),
            _gunlukMetni,
        });
        // A box filled while its tab was hidden is scrolled to the end again when the tab opens.
        _sekmeler.SelectedIndexChanged += (_, _) => { if (_sekmeler.SelectedTab == sekme) { SonaKaydir(); } };
    }

    /// <summary>Dosya listesini yeniden okur; seçili dosya hâlâ varsa o, yoksa bugünkü seçilir.</summary>
    private void GunlukleriYukle()
    {
        // Kept before the items are cleared: the current choice, else today's file, else null.
        string? seciliYol = (_gunlukKutusu.SelectedItem as GunlukDosyasi)?.Yol ?? GunlukOkuyucu.Bugun()?.Yol;
        List<GunlukDosyasi> dosyalar = GunlukOkuyucu.Dosyalar();
        _gunlukKutusu.Items.Clear();
        _gunlukKutusu.Items.AddRange(dosyalar.ToArray<object>());
        // Matches by exact path string; with a null path, no file matches.
        int sira = dosyalar.FindIndex(d => d.Yol == seciliYol);
        // Example: the chosen file is gone and there is no file for today, so the first file is
        // picked; with no files, the index stays -1 and the selection is cleared.
        if (sira < 0 && dosyalar.Count > 0) { sira = 0; }
        // Changing the selection shows the file; the explicit call covers an unchanged index and
        // the empty list.
        _gunlukKutusu.SelectedIndex = sira;
        GunluguGoster();
    }

    private void GunluguGoster()
    {
        if (_gunlukKutusu.SelectedItem is not GunlukDosyasi dosya)
        {
            // A placeholder, shown when nothing is selected, i.e. when the list is empty.
            _gunlukMetni.Text = "(günlük dosyası yok)";
            return;
        }
        // The lines returned by GunlukOkuyucu, filtered by the checkbox, are joined with the
        // platform newline.
        _gunlukMetni.Text = string.Join(Environment.NewLine, GunlukOkuyucu.Satirlar(dosya.Yol, 500, _sorunKutusu.Checked));
        SonaKaydir();
    }

    private void SonaKaydir()
    {
        // The caret goes to the start of the last line, so the box is not scrolled sideways too.
        _gunlukMetni.SelectionStart = _gunlukMetni.Text.LastIndexOf('\n') + 1;
        _gunlukMetni.ScrollToCaret();
    }
}
