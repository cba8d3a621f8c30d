/*
 * Ranks a diagnostic result from good through warning to bad, or unknown.
 */
namespace LorreNix.KopruAyarlayici.Cekirdek;

public enum Seviye { Iyi, Uyari, Kotu, Bilinmiyor }
