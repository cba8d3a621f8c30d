/*
 * Runs the panel reader against a loopback panel that answers its four read commands. A full read
 * must fill in the identity, server address, push port and clock offset. A panel that never
 * replies must yield a timeout message in OkumaHatasi rather than an exception from the awaited
 * call.
 */
namespace LorreNix.KopruAyarlayici.Tests;

public class PanelTarayiciTestleri
{
    [Fact]
    public async Task BilgileriOkuAsync_kimlik_sunucu_push_portu_ve_saat_farkini_okur()
    {
        using var panel = new PanelTaklidi();
        var bulunan = new BulunanPanel { Ip = "127.0.0.1", Port = panel.Port };

        await PanelTarayici.BilgileriOkuAsync(bulunan);

        Assert.Equal((true, "", "LNX0001", "198.51.100.1", true, (int?)9783),
            (bulunan.Okunabildi, bulunan.OkumaHatasi, bulunan.SeriNo, bulunan.SunucuIp, bulunan.SunucuIpAktif, bulunan.PushPortu));
        // The panel reports UTC+3 minus 600 s, so the offset is about −600. The ±2 s window allows
        // for time passing between the panel writing its clock and the reader comparing it.
        Assert.InRange(bulunan.SaatSapmasi!.Value, -602, -598);
    }

    [Fact]
    public async Task Sessiz_panel_okunamadi_ve_zaman_asimi_der()
    {
        using var panel = new PanelTaklidi { Sessiz = true };
        var bulunan = new BulunanPanel { Ip = "127.0.0.1", Port = panel.Port };

        await PanelTarayici.BilgileriOkuAsync(bulunan);

        Assert.Equal((false, "Panel yanıt vermedi (zaman aşımı)"), (bulunan.Okunabildi, bulunan.OkumaHatasi));
    }
}
