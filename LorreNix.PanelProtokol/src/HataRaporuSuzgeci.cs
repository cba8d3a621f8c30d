/*
 * Masks secrets and personal data in free text by running fixed regex replacements in sequence,
 * each on the previous one's output, so earlier patterns decide what later ones still see. Every
 * pattern shares one match timeout, and a timeout anywhere turns the whole result into the
 * placeholder. KopruOnEki checks a full bridge token and returns its prefix; KopruAyarKurallari
 * relies on it for token validation.
 */
using System.Text.RegularExpressions;

namespace LorreNix.PanelProtokol;

public static class HataRaporuSuzgeci
{
    public const string Gizli = "[gizli]";

    public static string Suz(string? metin)
    {
        if (string.IsNullOrEmpty(metin))
        {
            // Null and empty input come back unchanged; the null-forgiving operator only silences
            // the warning.
            return metin!;
        }

        try
        {
            // Key=value secrets go first so the key name and separator survive and only the value
            // is hidden; a value after a Bearer/Basic scheme word is hidden with it.
            var temiz = AnahtarDeger.Replace(metin, m => m.Groups["ad"].Value + m.Groups["ara"].Value + Gizli);
            temiz = Bearer.Replace(temiz, m => m.Groups[1].Value + " [gizli]");
            temiz = KopruToken.Replace(temiz, Gizli);
            temiz = Eposta.Replace(temiz, "[e-posta]");
            // Runs after the e-mail step, so an address is already "[e-posta]" before long strings
            // are masked.
            temiz = UzunDizi.Replace(temiz, Gizli);
            temiz = Ipv4.Replace(temiz, m => YerelAgMi(m) ? m.Value : "[ip]");
            // Runs before UzunSayi, so "+905325551234" becomes "[telefon]" rather than "[numara]".
            temiz = Telefon.Replace(temiz, "[telefon]");
            temiz = UzunSayi.Replace(temiz, "[numara]");
            return temiz;
        }
        catch (RegexMatchTimeoutException)
        {
            // A timeout returns only the placeholder, not partly masked text.
            return Gizli;
        }
    }

    public static string? KopruOnEki(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        // Matches the whole trimmed string: "PAK-", 10 lowercase hex, "-", 48 lowercase hex;
        // uppercase hex fails here although KopruToken masks it.
        var m = KopruTokenTam.Match(token.Trim());
        return m.Success ? m.Groups["onek"].Value : null;
    }

    private static readonly TimeSpan Sure = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// Example: "api_key=abc123&amp;x=1" gives ad "api_key", ara "=", deger "abc123" (stops at
    /// '&amp;'), producing "api_key=[gizli]&amp;x=1".
    /// </summary>
    private static readonly Regex AnahtarDeger = new(
        @"(?<ad>[\w.\-]*(?:password|passwd|pwd|parola|şifre|sifre|token|secret|apikey|api_key|anahtar|dsn|authorization|cookie)[\w.\-]*)(?<ara>""?\s*[:=]\s*""?)(?<deger>(?:(?:Bearer|Basic)\s+)?[^\s"";,&]+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Sure);

    private static readonly Regex Bearer = new(@"\b(Bearer|Basic)\s+[A-Za-z0-9._~+/=\-]+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Sure);

    private static readonly Regex KopruToken = new(@"\bPAK-[0-9a-fA-F]{10}-[0-9a-fA-F]{8,}",
        RegexOptions.CultureInvariant, Sure);

    // 24+ karakterlik taban64/hex dizini; lookbehind kelime ortasında başlamayı engeller, öngörü en az bir rakam ister.
    private static readonly Regex UzunDizi = new(@"(?<![A-Za-z0-9+/])(?=[A-Za-z0-9+/_\-]*\d)[A-Za-z0-9+/_\-]{24,}={0,2}",
        RegexOptions.CultureInvariant, Sure);

    private static readonly Regex Eposta = new(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}",
        RegexOptions.CultureInvariant, Sure);

    // "0532 555 12 34", "+905325551234", "0532-555-12-34": başta +90/0'lı çeşitleri; hane grubu sınır koruması.
    private static readonly Regex Telefon = new(@"(?<!\d)(?:\+?90[\s\-]?)?0?5\d{2}[\s\-]?\d{3}[\s\-]?\d{2}[\s\-]?\d{2}(?!\d)",
        RegexOptions.CultureInvariant, Sure);

    /// <summary>
    /// Lookarounds reject runs touching another digit or dot, so "1.2.3.4.5" is not partly matched;
    /// octets are not range-checked.
    /// </summary>
    private static readonly Regex Ipv4 = new(@"(?<![\d.])(?<a>\d{1,3})\.(?<b>\d{1,3})\.\d{1,3}\.\d{1,3}(?![\d.])",
        RegexOptions.CultureInvariant, Sure);

    private static readonly Regex UzunSayi = new(@"(?<![\w.])\d{6,}(?![\w.])",
        RegexOptions.CultureInvariant, Sure);

    private static readonly Regex KopruTokenTam = new(@"^PAK-(?<onek>[0-9a-f]{10})-[0-9a-f]{48}$",
        RegexOptions.CultureInvariant, Sure);

    /// <summary>
    /// int.Parse cannot fail because both groups are one to three digits.
    /// </summary>
    private static bool YerelAgMi(Match m)
    {
        var a = int.Parse(m.Groups["a"].Value);
        var b = int.Parse(m.Groups["b"].Value);
        return a is 10 or 127 || (a == 192 && b == 168) || (a == 172 && b is >= 16 and <= 31);
    }
}
