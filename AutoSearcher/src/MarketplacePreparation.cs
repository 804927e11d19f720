using System.Globalization;
using System.Text.Json;
using AutoSearcher.Core;

namespace AutoSearcher;

/// <summary>
/// Prepares the Marketplace page from the profile by script: closes overlays, sets the location
/// and radius in the page's location dialog, then loads the category with the price and the
/// make/model query. Every script is synchronous and returns a short JSON value.
/// </summary>
internal static class MarketplacePreparation
{
    // Optional cookies are declined; other overlays (login prompt, notices) are closed.
    const string DismissScript = """
        (() => { const words = ['odrzuć opcjonalne pliki cookie', 'decline optional cookies', 'zamknij', 'close']; let clicked = 0;
          for (const b of document.querySelectorAll('[role="dialog"] [role="button"], [role="dialog"] button')) {
            const t = ((b.getAttribute('aria-label') || '') + ' ' + (b.innerText || '')).trim().toLowerCase();
            if (words.some(w => t.includes(w))) { b.click(); clicked++; } }
          return clicked; })()
        """;

    /// <summary>Up to three rounds, 500 ms apart, while something was closed; item and search pages get the same overlays.</summary>
    public static async Task DismissOverlays(Func<string, Task<string>> executeScript, Func<Task> checkAccess, CancellationToken ct, bool detailPage)
    {
        for (var round = 0; round < 3 && await executeScript(DismissScript) != "0"; round++) await Task.Delay(500, ct);
        await checkAccess();
    }

    /// <summary>Returns what was set, for the scan status; a location the page does not take fails the read.</summary>
    public static async Task<string> Run(MarketplaceSearch search, Func<string, Task<string>> executeScript, Func<Task> checkAccess,
        CancellationToken ct = default, Action<string>? progress = null)
    {
        await DismissOverlays(executeScript, checkAccess, ct, false);
        progress?.Invoke("Marketplace: lokalizacja " + search.City + "…");
        string city = JsonSerializer.Serialize(search.City);
        // Opens the location dialog from the control that shows the current location.
        await Step("""(() => { const b = [...document.querySelectorAll('[role="button"], button')].find(e => /lokalizacj|location|km/i.test((e.getAttribute('aria-label') || '') + ' ' + (e.innerText || ''))); if (!b) return false; b.click(); return true; })()""");
        // React inputs take a value through the native setter followed by an input event.
        await Step("(() => { const i = document.querySelector('[role=\"dialog\"] input[aria-label*=\"okalizac\"], [role=\"dialog\"] input[aria-label*=\"ocation\"], [role=\"dialog\"] input[type=\"text\"]'); if (!i) return false; i.focus();"
            + "Object.getOwnPropertyDescriptor(HTMLInputElement.prototype, 'value').set.call(i, " + city + "); i.dispatchEvent(new Event('input', { bubbles: true })); return true; })()");
        await Step("(() => { const o = [...document.querySelectorAll('[role=\"option\"], [role=\"listbox\"] li')].find(e => (e.innerText || '').toLowerCase().startsWith(" + city + ".toLowerCase())); if (!o) return false; o.click(); return true; })()");
        // The radius list holds fixed distances; the smallest one that covers the profile's radius
        // is chosen, else the largest.
        string radius = await executeScript("(() => { const s = document.querySelector('[role=\"dialog\"] select'); if (!s) return ''; const want = " + search.RadiusKm.ToString(CultureInfo.InvariantCulture) + ";"
            + "const opts = [...s.options].map(o => [o, parseFloat(o.value || o.text)]).filter(x => !isNaN(x[1])).sort((a, b) => a[1] - b[1]); if (!opts.length) return '';"
            + "const pick = (opts.find(x => x[1] >= want) || opts[opts.length - 1])[0]; s.value = pick.value; s.dispatchEvent(new Event('change', { bubbles: true })); return pick.text; })()");
        await Step("""(() => { const b = [...document.querySelectorAll('[role="dialog"] [role="button"], [role="dialog"] button')].find(e => /^(zastosuj|apply)$/i.test((e.innerText || e.getAttribute('aria-label') || '').trim())); if (!b) return false; b.click(); return true; })()""");
        progress?.Invoke("Marketplace: cena i wyszukiwanie…");
        var query = new List<string>();
        if (search.MinPrice is { } min) query.Add("minPrice=" + min.ToString("0", CultureInfo.InvariantCulture));
        if (search.MaxPrice is { } max) query.Add("maxPrice=" + max.ToString("0", CultureInfo.InvariantCulture));
        if (search.Query.Length > 0) query.Add("query=" + Uri.EscapeDataString(search.Query));
        if (query.Count > 0)
        {
            await executeScript("location.assign(" + JsonSerializer.Serialize(search.StartUrl.AbsoluteUri + "?" + string.Join("&", query)) + ")");
            await Task.Delay(3000, ct);
            await DismissOverlays(executeScript, checkAccess, ct, false);
        }
        string shown = JsonSerializer.Deserialize<string>(radius) ?? "";
        return search.City + (shown.Length > 0 ? " · promień " + shown : "")
            + (search.MinPrice is null && search.MaxPrice is null ? "" : $" · cena {search.MinPrice:0}–{search.MaxPrice:0} zł")
            + (search.Query.Length > 0 ? " · „" + search.Query + "”" : "");

        async Task Step(string script)
        {
            ct.ThrowIfCancellationRequested();
            if (await executeScript(script) != "true")
                throw new PortalSetupException("Marketplace nie przyjął lokalizacji z profilu. Otwórz sesję Marketplace w Ustawieniach i sprawdź stronę.");
            await Task.Delay(1000, ct);
        }
    }
}
