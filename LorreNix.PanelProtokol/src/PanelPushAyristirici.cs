/*
 * Splits the raw byte stream from a panel into framed packets, then decodes access-log frames and
 * builds their replies. PaketleriAyir works on a buffer the caller keeps between reads, so a frame
 * split across reads is completed on a later call. Each returned frame can go to LogPaketiMi or
 * TryGecisOlayiCoz, which both require command 0x51, length byte 112 and exactly 121 bytes. The
 * transaction number from bytes 5-8 is what CreateLogAck echoes back.
 */
using System;
using System.Collections.Generic;

namespace LorreNix.PanelProtokol;

/// <summary>
/// Panelin sunucuya gönderdiği paketleri ayrıştırır.
/// Başlık: AA AA 33 33, CRC(1B), İşlem No(4B), 55 55 CC CC, KOMUT(1B), UZUNLUK(1B).
/// </summary>
public static class PanelPushAyristirici
{
    /// <summary>Geçiş/olay kaydı paketi.</summary>
    public const byte LogPaketiKomutu = 0x51;
    /// <summary>Geçiş kaydına verilen yanıt.</summary>
    public const byte LogYanitKomutu = 0x52;

    /// <summary>Başlıktan sonraki geçiş kaydı yapısının boyutu.</summary>
    public const int LogYapiBoyutu = 106;

    /// <summary>
    /// Log paketinin uzunluk baytındaki değer (paket boyu = değer + 9).
    /// </summary>
    public const int LogPaketUzunlukBayti = 112;

    private const int YapiBaslangici = 15;

    /// <summary>
    /// Largest frame the splitter can yield: the length byte tops out at 255, and 255 + 9 = 264.
    /// </summary>
    public const int MaksPaketBoyutu = 264;

    private const int BaslikBoyutu = 15;

    /// <summary>
    /// Biriken verileri paketlere böler; eksik kalan parçayı sonraki veri için bırakır.
    /// </summary>
    public static List<byte[]> PaketleriAyir(List<byte> biriken, ReadOnlySpan<byte> yeniVeri)
    {
        var paketler = new List<byte[]>();
        foreach (byte b in yeniVeri)
            biriken.Add(b);

        while (true)
        {
            int baslangic = BaslikBul(biriken);
            if (baslangic < 0)
            {
                // With no header found, all but the last three bytes are dropped, since they may
                // begin a header whose remaining bytes have not arrived yet.
                int fazla = biriken.Count - Math.Min(3, biriken.Count);
                biriken.RemoveRange(0, fazla);
                break;
            }
            if (baslangic > 0)
                biriken.RemoveRange(0, baslangic);

            if (biriken.Count < BaslikBoyutu)
                break;

            // İkinci başlık (9-12) doğrulanır.
            if (biriken[9] != 0x55 || biriken[10] != 0x55 || biriken[11] != 0xCC || biriken[12] != 0xCC)
            {
                // A start marker without the second marker is a false match; dropping one byte
                // lets the next search find a later header.
                biriken.RemoveAt(0);
                continue;
            }
            // Frame size is the length byte plus 9; a log frame carries 112, giving 121 = 15
            // header bytes + 106 record bytes.
            int paketUzunlugu = biriken[14] + 9;
            // A length byte below 6 would give a frame shorter than its own header, so it is
            // treated as noise like a bad marker.
            if (paketUzunlugu < BaslikBoyutu)
            {
                biriken.RemoveAt(0);
                continue;
            }
            // Paketin tamamı gelene kadar bekle.
            if (biriken.Count < paketUzunlugu)
                break;

            paketler.Add(biriken.GetRange(0, paketUzunlugu).ToArray());
            biriken.RemoveRange(0, paketUzunlugu);
        }
        return paketler;
    }

    private static int BaslikBul(List<byte> v)
    {
        for (int i = 0; i + 3 < v.Count; i++)
            if (v[i] == 0xAA && v[i + 1] == 0xAA && v[i + 2] == 0x33 && v[i + 3] == 0x33)
                return i;
        return -1;
    }

    /// <summary>Paketin geçiş kaydı paketi olup olmadığını denetler.</summary>
    public static bool LogPaketiMi(byte[] paket, out int islemNo)
    {
        islemNo = 0;
        if (paket.Length < YapiBaslangici || paket[13] != LogPaketiKomutu)
            return false;
        if (paket[14] != LogPaketUzunlukBayti)
            return false;
        if (paket.Length != YapiBaslangici + LogYapiBoyutu)
            return false;
        // Read in BitConverter's machine byte order, the same order CreateLogAck writes it back
        // in.
        islemNo = BitConverter.ToInt32(paket, 5);
        return true;
    }

    /// <summary>
    /// Kaydın geçersiz olarak işaretlenip işaretlenmediğini denetler.
    /// </summary>
    public static bool GecersizIsaretliMi(byte[] paket) =>
        LogPaketiMi(paket, out _) && paket[35] == 0;

    /// <summary>
    /// Geçiş kaydı paketini çözer.
    /// </summary>
    public static bool TryGecisOlayiCoz(byte[] paket, out PanelGecisOlayi olay)
    {
        olay = null;
        if (!LogPaketiMi(paket, out int islemNo))
            return false;

        var kart = new System.Text.StringBuilder(12);
        for (int i = 0; i < 12; i++)
        {
            // Card text occupies frame bytes 23 to 34; zero bytes are skipped wherever they fall,
            // and any other byte outside printable ASCII 33-126 rejects the record.
            byte c = paket[YapiBaslangici + 8 + i];
            if (c == 0) continue;
            if (c < 33 || c > 126) return false;
            kart.Append((char)c);
        }
        if (kart.Length == 0)
            return false;

        // Frame byte 35 is the validity flag that GecersizIsaretliMi tests for zero; the reader
        // index follows at 36.
        int g = YapiBaslangici + 8 + 12;
        bool gecerli = paket[g] != 0;
        byte okuyucu = paket[g + 1];

        long hamKart = 0;
        // Bytes 37-41 are read high byte first, so 00 00 01 02 03 gives 66051.
        for (int i = 0; i < 5; i++)
            hamKart = (hamKart << 8) | paket[g + 2 + i];

        byte sonuc = paket[g + 2 + 5 + 2 + 8];

        int z = g + 2 + 5 + 2 + 8 + 1;
        // Frame bytes 53-58 hold day, month, two-digit year, hour, minute and second; byte 59 is
        // skipped and 60 holds the reader direction.
        byte gun = paket[z], ay = paket[z + 1], yil = paket[z + 2];
        byte saat = paket[z + 3], dak = paket[z + 4], san = paket[z + 5];
        byte okuyucuYonu = paket[z + 7];

        DateTime yerel;
        // Year 24 becomes 2024; an impossible date such as month 0 makes the decode return false
        // instead of throwing.
        try { yerel = new DateTime(2000 + yil, ay, gun, saat, dak, san, DateTimeKind.Unspecified); }
        catch (ArgumentOutOfRangeException) { return false; }

        // The card text fills the first field and the raw number's decimal text the third.
        olay = new PanelGecisOlayi(kart.ToString(), gecerli, hamKart.ToString(), yerel, okuyucu, okuyucuYonu, sonuc);
        return true;
    }
    /// <summary>
    /// Geçiş kaydı için 15 baytlık onay paketini oluşturur.
    /// </summary>
    public static byte[] CreateLogAck(int islemNo)
    {
        var buf = new byte[BaslikBoyutu];
        buf[0] = 0xAA; buf[1] = 0xAA; buf[2] = 0x33; buf[3] = 0x33; // header
        buf[4] = 0x00;
        BitConverter.GetBytes(islemNo).CopyTo(buf, 5);
        buf[9] = 0x55; buf[10] = 0x55; buf[11] = 0xCC; buf[12] = 0xCC;
        buf[13] = LogYanitKomutu;
        // Length byte 6 gives 6 + 9 = 15, this reply's own size, so PaketleriAyir accepts it as a
        // complete frame.
        buf[14] = 0x06;
        return buf;
    }
}
