/*
 * Turns a VIN plus a decoder's output into a VinReport of labelled fields. VinProvider describes
 * each supported decoder site and checks that a result URL is on that site's host. VinDecoding
 * holds the provider list and picks a provider for a car make. It has four entry points: Import
 * for text the user pasted, and ParseFord, ParseLastVin and ParseNhtsa for a fetched page or JSON
 * reply, whose addresses LookupUrl and NhtsaUrl build. Each entry point normalises the VIN through
 * Validate, limits input size, confirms the result belongs to that VIN and rejects results over
 * 1500 fields.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace AutoSearcher.Core;

public sealed record VinProvider(string Id, string Name, string Url, string Hint)
{
    public override string ToString() => Name;
    public bool Allows(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == "https" && u.IsDefaultPort && u.UserInfo.Length == 0 && u.Host.Equals(new Uri(Url).Host, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Only Ford gets a per-VIN card address, built from the validated VIN in lower case;
    /// ParseFord's path check ignores case, so this address passes it. Other providers return their
    /// start page, and their VIN is not validated here.
    /// </summary>
    public string LookupUrl(string vin) => Id == "ford" ? "https://ford-esklep.pl/vin-img/" + VinDecoding.Validate(vin).ToLowerInvariant() + "/0" : Url;
}

public sealed record VinField(string Section, string Name, string Value);

public static class VinDecoding
{
    /// <summary>
    /// ParseFord takes Providers[0] as the Ford entry, so this order matters. Ids must stay unique
    /// because Provider uses Single.
    /// </summary>
    public static readonly VinProvider[] Providers =
    [
        new("ford", "Ford · ford-esklep.pl", "https://ford-esklep.pl/", "Ford: otwórz kartę auta, a następnie przenieś dane i wyposażenie. Część modeli od 2022 r. może być niedostępna."),
        new("mdecoder", "BMW · MDecoder", "https://www.mdecoder.com/", "Wklej VIN w dekoderze. Po uzyskaniu wyniku zaznacz jego tekst i przenieś do IzerKi."),
        new("bimmer", "BMW / MINI / Alpina / Rolls-Royce · bimmer.work", "https://bimmer.work/", "Wklej VIN w dekoderze. Po uzyskaniu wyniku zaznacz jego tekst i przenieś do IzerKi."),
        new("lastvin", "Mercedes-Benz · LastVIN", "https://www.lastvin.com/", "Wklej VIN i otwórz kartę fabryczną. Przenieś dane pojazdu i kody wyposażenia do tabeli IzerKi."),
        new("mbvin", "Mercedes / Smart / Maybach · mb.vin", "https://mb.vin/", "Wklej VIN w dekoderze. Zaznacz tekst wyniku, aby przenieść go do IzerKi."),
        new("partsouq", "Marki japońskie i koreańskie · PartSouq", "https://partsouq.com/", "Wyszukaj VIN w katalogu części. Zakres danych zależy od marki; zaznacz dane auta do przeniesienia."),
        new("vagcode", "VW / Audi / Škoda / SEAT · VAGcode", "https://vagcode.info/services/vin-decoder", "Podstawowe dane VIN. Wklej numer w dekoderze, następnie zaznacz tekst wyniku do przeniesienia."),
        new("sevenzap", "Wiele marek · 7zap", "https://7zap.com/pl/vin-decoder/", "Bezpłatnie: marka, model i rok modelowy, zależnie od VIN-u. Pełne wyposażenie wymaga Premium. Zaznacz uzyskany wynik lub wklej go do IzerKi."),
        new("nhtsa", "Wiele marek · NHTSA (rynek USA)", "https://vpic.nhtsa.dot.gov/decoder/", "Bezpłatny odczyt podstawowych danych do tabeli. Głównie samochody na rynek USA; europejski VIN może dać wynik częściowy albo brak danych. To nie jest karta wyposażenia fabrycznego.")
    ];

    public static readonly string[] Brands = ["Inna / nieznana", "Alfa Romeo", "Alpina", "Audi", "BMW", "Chevrolet", "Chrysler", "Citroën", "Cupra", "Dacia", "Dodge", "DS", "Fiat", "Ford", "Honda", "Hyundai", "Infiniti", "Jaguar", "Jeep", "Kia", "Land Rover", "Lancia", "Lexus", "Mazda", "Mercedes-Benz", "MINI", "Mitsubishi", "Nissan", "Opel", "Peugeot", "Porsche", "RAM", "Renault", "Rolls-Royce", "Saab", "SEAT", "Škoda", "Smart", "Subaru", "Suzuki", "Tesla", "Toyota", "Volvo", "Volkswagen"];

    public static string Validate(string value)
    {
        // Whitespace is removed and letters upper-cased before Normalize.Vin, so a VIN pasted with
        // spaces or in lower case is accepted in compact form; a null result becomes an
        // ArgumentException.
        string? vin = Normalize.Vin(Regex.Replace(value, @"\s+", "").ToUpperInvariant());
        return vin ?? throw new ArgumentException("VIN musi mieć 17 liter i cyfr, bez liter I, O oraz Q. Sprawdź numer w ogłoszeniu lub dowodzie rejestracyjnym.");
    }

    /// <summary>
    /// Keys are lower-case, space-separated forms compared with the Normalize.Text output. Every id
    /// returned here exists in Providers. Any make not listed, including an empty one, falls back
    /// to 7zap.
    /// </summary>
    public static VinProvider Suggest(string make) => Provider(Normalize.Text(make) switch
    {
        "ford" => "ford",
        "bmw" => "mdecoder",
        "mini" or "alpina" or "rolls royce" => "bimmer",
        "mercedes" or "mercedes benz" => "lastvin",
        "smart" or "maybach" => "mbvin",
        "audi" or "seat" or "skoda" or "volkswagen" or "vw" => "vagcode",
        "kia" or "toyota" or "nissan" or "subaru" or "suzuki" or "infiniti" or "lexus" or "mazda" or "honda" or "hyundai" or "mitsubishi" => "partsouq",
        "jeep" or "ram" or "chrysler" or "dodge" or "tesla" or "chevrolet" => "nhtsa",
        _ => "sevenzap"
    });

    /// <summary>
    /// Single throws InvalidOperationException for an unknown id.
    /// </summary>
    public static VinProvider Provider(string id) => Providers.Single(p => p.Id == id);

    /// <summary>
    /// Works only on user-selected text, so the result is marked unverified and keeps the raw text
    /// next to the fields.
    /// </summary>
    public static VinReport Import(string vin, VinProvider provider, string text, string? url = null)
    {
        vin = Validate(vin);
        text = text.Trim();
        if (text.Length < 20) throw new ArgumentException("Zaznacz lub wklej dane auta i wyposażenia — sam VIN nie jest wynikiem dekodowania.");
        if (text.Length > 150_000) throw new ArgumentException("Wynik jest zbyt długi. Wybierz samą kartę pojazdu, bez pozostałej treści strony.");
        // Collects every 17-character token from the VIN alphabet (no I, O or Q) that has no
        // letter or digit on either side, after upper-casing. Any token other than this VIN
        // rejects the text; text with no VIN, or only this one, passes.
        if (Regex.Matches(text.ToUpperInvariant(), @"(?<![A-Z0-9])[A-HJ-NPR-Z0-9]{17}(?![A-Z0-9])").Select(m => m.Value).Distinct().ToArray().Any(v => v != vin)) throw new ArgumentException("Tekst zawiera inny VIN. Sprawdź numer lub zaznacz wynik tylko jednego auta.");
        if (url is not null && !provider.Allows(url)) throw new ArgumentException("Wynik nie pochodzi z wybranego dekodera.");
        string source = url is null ? provider.Url : new Uri(url).GetLeftPart(UriPartial.Path);
        List<VinField> fields = [];
        foreach (string line in text.Split('\n'))
        {
            // Splits on runs of tabs, or on a colon with the spaces after it. "Model: Focus" gives
            // two parts, while "Czas: 12:30" gives three and is skipped. A match taking over one
            // second throws RegexMatchTimeoutException out of Import.
            string[] parts = Regex.Split(line.Trim(), @"\t+|:\s*", RegexOptions.None, TimeSpan.FromSeconds(1));
            if (parts.Length != 2) continue;
            if (parts[0].Length <= 0 || parts[0].Length > 100 || parts[1].Length <= 0 || parts[1].Length > 2000 || parts[0].StartsWith("http", StringComparison.OrdinalIgnoreCase)) continue;
            fields.Add(new("Tekst użytkownika — niezweryfikowany", parts[0].Trim(), parts[1].Trim()));
        }
        // The cap is checked after parsing, so too many pairs reject the whole text instead of
        // truncating it.
        if (fields.Count > 1500) throw new ArgumentException("Zaznacz tylko kartę jednego pojazdu.");
        return new(vin, provider.Id, provider.Name, source, DateTimeOffset.UtcNow, fields, text, "Tekst wybrany przez użytkownika; niezweryfikowany automatycznie. Do tabeli wydzielono tylko jawne pary parametr–wartość.");
    }

    public static VinReport ParseFord(string vin, string url, string html)
    {
        // The size limit is checked before the VIN or the HTML is parsed.
        if (html.Length > 2_000_000) throw new InvalidDataException("Karta VIN jest zbyt duża.");
        vin = Validate(vin);
        var provider = Providers[0];
        // The path must be exactly /vin-img/{VIN}/0 with an optional trailing slash, ignoring
        // case, so a card opened for another VIN is refused; Regex.Escape keeps the VIN literal.
        if (!provider.Allows(url) || !Regex.IsMatch(new Uri(url).AbsolutePath, "^/vin-img/" + Regex.Escape(vin) + "/0/?$", RegexOptions.IgnoreCase)) throw new ArgumentException("Otwórz kartę dokładnie tego VIN-u w ford-esklep.pl przed przeniesieniem wyniku.");
        var doc = new HtmlDocument();
        doc.LoadHtml(html);
        // Padding the class attribute with spaces matches the whole class token, so a class such
        // as c-vin-car-info__item-x does not count.
        var items = doc.DocumentNode.SelectNodes("//*[contains(concat(' ',normalize-space(@class),' '),' c-vin-car-info__item ')]");
        List<VinField> fields = [];
        foreach (HtmlNode item in items ?? Enumerable.Empty<HtmlNode>())
        {
            string section = Clean(item.SelectSingleNode("./div[contains(@class,'__attribute')]")?.InnerText).TrimEnd(':').Trim();
            var values = item.SelectNodes("./div[contains(@class,'__value')]");
            if (values is null) continue;
            foreach (HtmlNode v in values) {
                var cells = v.Elements("div").ToArray();
                // In a section whose label starts with Wyposażenie, a value with exactly two child
                // divs becomes an equipment name and value. Any other value is stored under Dane
                // pojazdu with the section label as its name, even an equipment value of another
                // shape. Values with an empty label are dropped.
                if (section.StartsWith("Wyposażenie", StringComparison.OrdinalIgnoreCase) && cells.Length == 2) fields.Add(new("Wyposażenie", Clean(cells[0].InnerText).TrimEnd(':'), Clean(cells[1].InnerText)));
                else if (section.Length > 0) fields.Add(new("Dane pojazdu", section, Clean(v.InnerText)));
            }
        }
        // A page with no matching items yields no fields and fails here too, since SelectNodes
        // returns null and the loop runs over an empty sequence.
        if (!fields.Any(f => f.Name == "Marka" && f.Value.Equals("FORD", StringComparison.OrdinalIgnoreCase) ) || !fields.Any(f => f.Name == "Model" && f.Value.Length > 0)) throw new InvalidDataException("Brak karty pojazdu. Serwis może nie znać VIN-u, wymagać obsługi w przeglądarce lub mieć zmieniony układ strony.");
        if (fields.Count > 1500) throw new InvalidDataException("Nieoczekiwanie duży wynik dekodowania.");
        return new(vin, provider.Id, provider.Name, new Uri(url).GetLeftPart(UriPartial.Path), DateTimeOffset.UtcNow, fields, "", "Dane odczytane z karty VIN w ford-esklep.pl; oryginalne etykiety i wartości źródła");
    }

    /// <summary>
    /// Decodes HTML entities, collapses whitespace runs to one space and trims; null gives an empty
    /// string.
    /// </summary>
    private static string Clean(string? text) => Regex.Replace(HtmlEntity.DeEntitize(text ?? ""), @"\s+", " ").Trim();

    public static VinReport ParseLastVin(string vin, string url, string html)
    {
        vin = Validate(vin);
        var provider = Provider("lastvin");
        // The path may carry a two-letter lower-case prefix, as in /pl/vin/ABC/. The VIN in the
        // path is not compared here; identity is checked against the table instead.
        if (!provider.Allows(url) || !Regex.IsMatch(new Uri(url).AbsolutePath, @"^/(?:[a-z]{2}/)?vin/[A-Za-z0-9]+/?$")) throw new ArgumentException("Otwórz kartę pojazdu w LastVIN przed przeniesieniem danych.");
        if (html.Length > 2_000_000) throw new InvalidDataException("Karta VIN jest zbyt duża.");
        var doc = new HtmlDocument(); doc.LoadHtml(html);
        // Reads tbody rows inside divs that have the given class token, keeps rows with exactly
        // two td cells and a non-empty name, and returns an empty list when nothing matches.
        // Whole-token matching keeps "dataTable" from selecting "dataTableGeneral" divs.
        List<VinField> Rows(string container, string section) => doc.DocumentNode.SelectNodes("//div[contains(concat(' ',normalize-space(@class),' '),' " + container + " ')]//tbody/tr")?.Select(row => row.SelectNodes("./td")?.ToArray()).Where(cells => cells?.Length == 2).Select(cells => new VinField(section, Clean(cells![0].InnerText), Clean(cells[1].InnerText))).Where(field => field.Name.Length > 0).ToList() ?? [];
        var fields = Rows("dataTableGeneral", "Dane pojazdu");
        // The VIN or FIN row and the Model row are required among the general rows, checked before
        // the equipment codes are appended.
        if (!fields.Any(f => f.Name is "VIN" or "FIN" && f.Value.Equals(vin, StringComparison.OrdinalIgnoreCase)) || !fields.Any(f => f.Name == "Model" && f.Value.Length > 0)) throw new InvalidDataException("Karta LastVIN nie potwierdza tego VIN-u lub nie zawiera modelu. Otwórz właściwy wynik.");
        fields.AddRange(Rows("dataTable", "Kody wyposażenia / produkcji"));
        if (fields.Count > 1500) throw new InvalidDataException("Nieoczekiwanie duża karta VIN.");
        return new(vin, provider.Id, provider.Name, new Uri(url).GetLeftPart(UriPartial.Path), DateTimeOffset.UtcNow, fields, "", "Karta LastVIN: sprawdzono VIN/FIN w danych pojazdu. Oryginalne opisy i kody źródła, także kody produkcyjne.");
    }

    public static string NhtsaUrl(string vin) => "https://vpic.nhtsa.dot.gov/api/vehicles/DecodeVinValues/" + Validate(vin) + "?format=json";

    public static VinReport ParseNhtsa(string vin, string json)
    {
        vin = Validate(vin);
        if (json.Length > 1_000_000) throw new InvalidDataException("Odpowiedź dekodera jest zbyt duża.");
        // Malformed JSON throws JsonException; the document is disposed when the method ends.
        using var document = JsonDocument.Parse(json);
        if (!document.RootElement.TryGetProperty("Results", out var results) || results.ValueKind != JsonValueKind.Array || results.GetArrayLength() != 1) throw new InvalidDataException("Nieprawidłowa odpowiedź NHTSA.");
        var result = results[0];
        // Returns the trimmed string, or an empty string when the key is missing or not a string.
        string Value(string key) => result.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()?.Trim() ?? "" : "";
        if (!Value("VIN").Equals(vin, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Odpowiedź NHTSA dotyczy innego VIN-u.");
        if (Value("Make").Length == 0) throw new InvalidDataException("NHTSA nie rozpoznała marki dla tego VIN-u. Wybierz dekoder marki; baza USA może nie znać europejskiego auta.");
        // ErrorCode "0" with both Model and ModelYear filled gives a full result; any other code,
        // or a missing model or year, marks it partial.
        bool partial = Value("ErrorCode") != "0" || Value("Model").Length == 0 || Value("ModelYear").Length == 0;
        List<VinField> fields = [new("Zakres wyniku", "Status", partial ? "Wynik częściowy / uwagi NHTSA — sprawdź komunikaty źródła" : "Podstawowe dane VIN — bez pełnej karty wyposażenia")];
        var names = new Dictionary<string, string> { ["Make"]="Marka", ["Model"]="Model", ["ModelYear"]="Rok modelowy", ["Manufacturer"]="Producent", ["BodyClass"]="Nadwozie", ["VehicleType"]="Typ pojazdu", ["Doors"]="Liczba drzwi", ["DriveType"]="Napęd", ["DisplacementL"]="Pojemność silnika (l)", ["EngineCylinders"]="Liczba cylindrów", ["EngineModel"]="Model silnika", ["FuelTypePrimary"]="Paliwo główne", ["FuelTypeSecondary"]="Paliwo dodatkowe", ["EngineHP"]="Moc wg źródła (hp)", ["TransmissionStyle"]="Skrzynia biegów", ["TransmissionSpeeds"]="Liczba przełożeń", ["PlantCountry"]="Kraj fabryki", ["PlantCity"]="Miasto fabryki", ["Series"]="Seria", ["Trim"]="Wersja", ["ErrorCode"]="Kod odpowiedzi NHTSA", ["ErrorText"]="Komunikat NHTSA", ["AdditionalErrorText"]="Dodatkowy komunikat NHTSA", ["SuggestedVIN"]="VIN sugerowany przez NHTSA (nie zmieniono numeru)" };
        // Fields follow the order of the JSON object. VIN is skipped since it is already checked,
        // and non-string values are skipped.
        foreach (var prop in result.EnumerateObject().Where(p => p.Name != "VIN" && p.Value.ValueKind == JsonValueKind.String)) {
            string? text = prop.Value.GetString()?.Trim();
            // Empty values are dropped. Keys containing Error, plus SuggestedVIN, go under source
            // messages, and keys missing from names keep their English name.
            if ((text ?? "").Length != 0) fields.Add(new(prop.Name.Contains("Error") || prop.Name=="SuggestedVIN" ? "Komunikaty źródła" : "Dane NHTSA", names.GetValueOrDefault(prop.Name, prop.Name), text!));
        }
        var provider = Provider("nhtsa");
        // The source address is rebuilt with NhtsaUrl from the VIN rather than passed in, and a
        // partial result gets a prefix on its note.
        return new(vin, provider.Id, provider.Name, NhtsaUrl(vin), DateTimeOffset.UtcNow, fields, "", (partial ? "WYNIK CZĘŚCIOWY. " : "") + "Dane NHTSA dla rynku USA; brak pełnej karty wyposażenia fabrycznego. Dla aut europejskich zakres może być ograniczony. Zachowano komunikaty źródła.");
    }
}
