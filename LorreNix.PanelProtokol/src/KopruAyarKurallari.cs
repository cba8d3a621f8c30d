/*
 * Validates bridge settings and edits their JSON text while leaving the rest of the file
 * unchanged. Oku builds a KopruAyarOzeti from the "PanelBridge" object, and each writer
 * (BulutAdresiYaz, TokenYaz, PanelleriYaz) first checks its input with the same validators, then
 * passes a change to Degistir. Degistir parses the whole document, applies the change to
 * PanelBridge and writes it back indented. Validators return null for valid input and a
 * user-facing message otherwise. Token format checks go through HataRaporuSuzgeci.KopruOnEki, so
 * the token rule is defined there.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorreNix.PanelProtokol;

/// <summary>Köprü ayarı kontrolleri: bulut adresi/anahtarı, panel kimliği→IP haritası, bulut günlük satırı sınıflandırması — ağ/dosya bağımlılığı yok.</summary>
public static class KopruAyarKurallari
{
    public const string VarsayilanAd = "LorreNixKopru";
    public const int VarsayilanKomutPortu = 9780;
    public const int CanliPushPortu = 9783;
    /// <summary>
    /// Used both in the length check and in its error message, so the two stay in step.
    /// </summary>
    public const int SeriNoEnFazla = 12;

    /// <summary>Loopback olmayan bulut adresi için CanliPushPortu; loopback ya da çözümlenemeyen adres için null.</summary>
    public static int? BeklenenPushPortu(string? bulutWsUrl)
        => Uri.TryCreate(bulutWsUrl?.Trim(), UriKind.Absolute, out var uri) && !uri.IsLoopback
            ? CanliPushPortu
            : null;

    /// <summary>Bulut adresi güvenlik kuralı (ws:// yalnızca loopback).</summary>
    public static bool BulutAdresiGuvenliMi(string? bulutWsUrl, out string hata)
    {
        // Stays empty on every successful path.
        hata = "";
        if (!Uri.TryCreate(bulutWsUrl?.Trim(), UriKind.Absolute, out var uri))
        {
            hata = "adres çözümlenemedi";
            return false;
        }

        if (uri.Scheme == "wss")
        {
            return true;
        }

        if (uri.Scheme != "ws")
        {
            hata = $"desteklenmeyen şema '{uri.Scheme}' (yalnızca wss/ws)";
            return false;
        }

        // IsLoopback covers localhost and loopback addresses.
        if (uri.IsLoopback)
        {
            return true;
        }

        hata = "şifresiz 'ws://' yalnızca localhost için kullanılabilir; anahtar düz metin gider";
        return false;
    }

    /// <summary>null = geçerli; bir mesaj = neden geçersiz.</summary>
    public static string? TokenHatasi(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return "Bağlantı anahtarı boş.";
        }

        // A token is valid only if KopruOnEki can take a prefix from it, so the check and the
        // prefix extraction cannot disagree.
        return HataRaporuSuzgeci.KopruOnEki(token) == null
            ? "Anahtar biçimi tanınmadı (PAK-... ile başlamalı, tam kopyalandığından emin olun)."
            : null;
    }

    /// <summary>Tam anahtar yerine yalnız önek gösterilir: "PAK-önek-…"; önek yoksa "tanımlı".</summary>
    public static string TokenGorunumu(string? onEki)
    {
        // Example: prefix "0a1b2c3d4e" shows as "PAK-0a1b2c3d4e-…"; the full token is never shown.
        return onEki != null ? "PAK-" + onEki + "-…" : "tanımlı";
    }

    /// <summary>null = geçerli panel kimliği. Boşluk, ':', '/' ve '\' olamaz; en fazla 12 karakter.</summary>
    public static string? SeriNoHatasi(string? seriNo)
    {
        if (string.IsNullOrWhiteSpace(seriNo))
        {
            return "Panel kimliği boş.";
        }

        var temiz = seriNo.Trim();
        // Length is measured after trimming, so " AB12 " counts as 4.
        if (temiz.Length > SeriNoEnFazla)
        {
            return $"Panel kimliği en fazla {SeriNoEnFazla} karakter olabilir.";
        }

        // Backslash and control characters are rejected too, though the message names only some
        // characters.
        return temiz.Any(c => c is '/' or ':' or '\\' || char.IsWhiteSpace(c) || char.IsControl(c))
            ? "Panel kimliğinde boşluk, ':' ya da '/' olamaz."
            : null;
    }

    /// <summary>"192.168.76.201:9780" ya da yalnız IPv4; port yoksa protokol komut portu. Geçersizse null.</summary>
    public static (string Ip, int Port)? PanelAdresiAyristir(string? deger)
    {
        if (string.IsNullOrWhiteSpace(deger))
        {
            return null;
        }

        deger = deger.Trim();
        var ip = deger;
        var port = VarsayilanKomutPortu;

        var ikiNokta = deger.LastIndexOf(':');
        if (ikiNokta > 0 && deger.Count(c => c == ':') == 1)
        {
            ip = deger[..ikiNokta];
            if (!int.TryParse(deger[(ikiNokta + 1)..], out port) || port is < 1 or > 65535)
            {
                return null;
            }
        }

        // Returns the parsed address's string form, not the raw input.
        return System.Net.IPAddress.TryParse(ip, out var adres)
                && adres.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                // kısa biçimler ("10.1" gibi) dört parçalı sayılmaz
                && ip.Split('.').Length == 4
                   ? (adres.ToString(), port)
                   : null;
    }

    /// <summary>Köprü ayar JSON metni → özet; boş ya da bozuk metin için null.</summary>
    public static KopruAyarOzeti? Oku(string? json)
    {
        JsonNode? kokDugum;
        try
        {
            // Null or whitespace input gives a null root, which returns null below.
            kokDugum = string.IsNullOrWhiteSpace(json) ? null : JsonNode.Parse(json);
        }
        catch (JsonException)
        {
            return null;
        }

        // A valid JSON root that is not an object, such as an array, also returns null.
        if (kokDugum is not JsonObject kok)
        {
            return null;
        }

        // A missing PanelBridge section still yields a summary, with an empty address, no token
        // and no panels.
        var bridge = kok["PanelBridge"] as JsonObject;
        var token = Metin(bridge?["Token"]);
        var eslesmeler = new List<PanelEslemesi>();
        if ((bridge?["PanelEslesmeleri"] as JsonObject) is { } harita)
        {
            foreach (var (seri, deger) in harita)
            {
                // Only JSON string values count; non-string entries and blank keys or addresses
                // are skipped, and addresses are not validated here.
                var adres = Metin(deger);
                if (!string.IsNullOrWhiteSpace(seri) && !string.IsNullOrWhiteSpace(adres))
                {
                    eslesmeler.Add(new PanelEslemesi(seri!, adres!.Trim()));
                }
            }
        }

        return new KopruAyarOzeti(
            Metin(bridge?["BulutWsUrl"])?.Trim() ?? "",
            !string.IsNullOrWhiteSpace(token),
            HataRaporuSuzgeci.KopruOnEki(token),
            eslesmeler.OrderBy(p => p.SeriNo, StringComparer.OrdinalIgnoreCase).ToList());
    }

    /// <summary>
    /// Bad input throws ArgumentException before the JSON is read; broken JSON or a missing section
    /// then throws InvalidOperationException from Degistir.
    /// </summary>
    public static string BulutAdresiYaz(string json, string adres)
    {
        if (!BulutAdresiGuvenliMi(adres, out var hata))
        {
            throw new ArgumentException("Sunucu adresi geçersiz: " + hata, nameof(adres));
        }

        return Degistir(json, kok => PanelBridge(kok)["BulutWsUrl"] = adres.Trim());
    }

    public static string TokenYaz(string json, string token)
    {
        var hata = TokenHatasi(token);
        if (hata != null)
        {
            throw new ArgumentException(hata, nameof(token));
        }

        return Degistir(json, kok => PanelBridge(kok)["Token"] = token.Trim());
    }

    /// <summary>Mevcut bridge ayarlarına dokunmadan yalnız panel eşleme tablosunu tam değiştirir.</summary>
    public static string PanelleriYaz(string json, IEnumerable<PanelEslemesi> paneller)
    {
        var yeni = new JsonObject();
        foreach (var p in paneller)
        {
            var hata = SeriNoHatasi(p.SeriNo);
            if (hata != null)
            {
                throw new ArgumentException(p.SeriNo + ": " + hata, nameof(paneller));
            }

            if (PanelAdresiAyristir(p.Adres) == null)
            {
                throw new ArgumentException(p.SeriNo + ": '" + p.Adres + "' bir IPv4 adresi (ya da ip:port) değil.", nameof(paneller));
            }

            var seri = p.SeriNo.Trim();
            // Duplicates are compared on trimmed keys, ignoring case, so "ab" and "AB" cannot both
            // be stored.
            if (yeni.Any(k => string.Equals(k.Key, seri, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException(seri + " iki kez tanımlı.", nameof(paneller));
            }

            // Stores the trimmed input, not the normalized address, so an entry without a port
            // stays without one.
            yeni[seri] = p.Adres.Trim();
        }

        // The whole table is replaced; other PanelBridge keys and other root sections are kept.
        return Degistir(json, kok => PanelBridge(kok)["PanelEslesmeleri"] = yeni);
    }

    private static string Degistir(string json, Action<JsonObject> islem)
    {
        JsonNode? kok;
        try
        {
            kok = JsonNode.Parse(json);
        }
        catch (JsonException e)
        {
            throw new InvalidOperationException("Ayar dosyası okunamadı (JSON bozuk).", e);
        }

        if (kok is not JsonObject nesne)
        {
            throw new InvalidOperationException("Ayar dosyası okunamadı (boş ya da nesne değil).");
        }

        islem(nesne);
        // The whole document is written back with indentation.
        return nesne.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Never creates the section; writers fail rather than add PanelBridge to a file that lacks it.
    /// </summary>
    private static JsonObject PanelBridge(JsonObject kok)
        => kok["PanelBridge"] as JsonObject
           ?? throw new InvalidOperationException("Dosyada \"PanelBridge\" bölümü bulunamadı — dosya bozuk olabilir.");

    private static string? Metin(JsonNode? dugum)
        => dugum is JsonValue deger && deger.TryGetValue<string>(out var metin) ? metin : null;

    /// <summary>Köprü günlük satırını sınıflandırır; ilk eşleşen kazanır.</summary>
    public static BulutGunlukDurumu GunlukSatiriniSiniflandir(string? satir)
    {
        if (string.IsNullOrEmpty(satir))
        {
            return BulutGunlukDurumu.Ilgisiz;
        }

        // Ordinal comparison: the case and Turkish characters must match exactly. The checks run
        // in this order, so a line containing several phrases gets the first status that matches.
        return satir.Contains("kimlik doğrulaması BAŞARILI", StringComparison.Ordinal)
            ? BulutGunlukDurumu.Basarili
            : satir.Contains("kimlik doğrulaması BAŞARISIZ", StringComparison.Ordinal)
                ? BulutGunlukDurumu.Basarisiz
                : satir.Contains("köprü anahtarını reddediyor", StringComparison.Ordinal)
                    ? BulutGunlukDurumu.AnahtarReddedildi
                    : satir.Contains("Bulut bağlantısı koptu", StringComparison.Ordinal)
                      || satir.Contains("Bulut el sıkışması", StringComparison.Ordinal)
                        ? BulutGunlukDurumu.Koptu
                        : satir.Contains("BulutWsUrl / Token ayarlı değil", StringComparison.Ordinal)
                          || satir.Contains("Bulut adresi güvenli değil", StringComparison.Ordinal)
                            ? BulutGunlukDurumu.AyarEksik
                            : BulutGunlukDurumu.Ilgisiz;
    }
}
