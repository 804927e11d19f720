/*
 * RobotsRules.Allows decides whether robots.txt text permits a path. PortalHttp fetches pages only
 * from four fixed HTTPS hosts and runs one document fetch per host at a time. Requests to a host
 * start at least three seconds apart, robots.txt is reused for six hours and pages for sixty
 * seconds. GetDocumentAsync validates the host, takes the host gate and checks the cache. It then
 * loops over same-host redirects, applies robots rules before each request and turns bad statuses
 * or verification pages into PortalException.
 */
using System.Text.RegularExpressions;

namespace AutoSearcher.Core;

public static class RobotsRules
{
    /// <summary>
    /// A group is one or more consecutive User-agent lines plus the rules after them. A User-agent
    /// line that follows a rule starts a new group. Rule lines that come before any User-agent are
    /// ignored.
    /// </summary>
    public static bool Allows(string text, string path, string agent = "AutoSearcher")
    {
        var groups = new List<(List<string> Agents, List<(string Pattern, bool Allow)> Rules)>();
        var agents = new List<string>();
        var rules = new List<(string, bool)>();
        bool seenRule = false;
        foreach (var raw in text.Split('\n'))
        {
            // Drops any trailing '#' comment before parsing the key and value.
            var line = raw.Split('#')[0].Trim();
            int i = line.IndexOf(':'); if (i < 0) continue;
            var k = line[..i].Trim().ToLowerInvariant(); var v = line[(i + 1)..].Trim();
            if (k == "user-agent")
            {
                if (seenRule) { groups.Add((agents, rules)); agents = []; rules = []; seenRule = false; }
                agents.Add(v.ToLowerInvariant());
            }
            else if ((k == "allow" || k == "disallow") && agents.Count > 0)
            {
                // Set even for an empty value, so an empty Disallow still closes the group but
                // adds no rule.
                seenRule = true;
                if (v.Length > 0) rules.Add((v, k == "allow"));
            }
        }
        // The last group is added even when it has no agents or rules.
        groups.Add((agents, rules));
        // A non-'*' token matches when it is contained in the agent string, ignoring case, so
        // "autosearcher" matches "AutoSearcher". Only when no group matches this way are the '*'
        // groups used.
        var specific = groups.Where(g => g.Agents.Any(a => a != "*" && agent.Contains(a, StringComparison.OrdinalIgnoreCase))).ToList();
        var applicable = specific.Count > 0 ? specific : groups.Where(g => g.Agents.Contains("*")).ToList();
        // Each pattern becomes an anchored prefix regex: '*' becomes ".*" and a trailing '$'
        // anchors the end. The longest pattern, not counting '*', wins, and on a tie Allow wins.
        // For path "/a/b/c", Allow "/a/b" (4) beats Disallow "/a" (2). A match taking over one
        // second throws.
        var matches = applicable.SelectMany(g => g.Rules).Where(r => { string p = Regex.Escape(r.Pattern.TrimEnd('$')).Replace("\\*", ".*"); return Regex.IsMatch(path, "^" + p + (r.Pattern.EndsWith('$') ? "$" : ""), RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)); })
            .OrderByDescending(r => r.Pattern.Replace("*", "").Length).ThenByDescending(r => r.Allow).ToList();
        // With no matching rule the path is allowed.
        return matches.Count == 0 || matches[0].Allow;
    }
}

public sealed class PortalHttp : IDisposable
{
    private readonly HttpClient client;
    /// <summary>
    /// Per host, the robots.txt text and when it was fetched.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (string Text, DateTimeOffset At)> robots = new();
    /// <summary>
    /// Keyed by the URL first requested, so a redirected fetch is found again under its starting
    /// URL.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (BrowserDocument Document, DateTimeOffset At)> cache = new();
    /// <summary>
    /// One semaphore per host, so concurrent document fetches for the same host run one after
    /// another.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> hostGates = new();
    /// <summary>
    /// Start time of the latest request per host, used for the three-second spacing.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTimeOffset> lastRequests = new();
    private readonly Func<AppSettings>? settings;
    private readonly SyncDiagnostics diagnostics;
    public PortalHttp(HttpMessageHandler? handler = null, Func<AppSettings>? settings = null, SyncDiagnostics? diagnostics = null)
    {
        this.diagnostics = diagnostics ?? SyncDiagnostics.None;
        this.settings = settings;
        // Automatic redirects are off so the loop below can check each hop's host and robots rules
        // itself.
        client = new(handler ?? new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = System.Net.DecompressionMethods.All }) { Timeout = TimeSpan.FromSeconds(25), MaxResponseContentBufferSize = 8_000_000 };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("AutoSearcher/1.0"); client.DefaultRequestHeaders.Accept.ParseAdd("text/html,text/plain;q=0.9");
    }
    public async Task<string> GetAsync(Uri uri, CancellationToken ct) => (await GetDocumentAsync(uri, ct)).Html;
    public async Task<BrowserDocument> GetDocumentAsync(Uri uri, CancellationToken ct)
    {
        ValidateHost(uri);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        diagnostics.Write("http.document.start", ("host", uri.Host), ("kind", SyncDiagnostics.RequestKind(uri)));
        // The gate is taken before the cache check, so a second caller for the same host waits and
        // can then hit the cache.
        var gate = hostGates.GetOrAdd(uri.Host, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            string requestedUrl = uri.AbsoluteUri;
            if (cache.TryGetValue(requestedUrl, out var cached) && DateTimeOffset.UtcNow - cached.At < TimeSpan.FromSeconds(60)) { diagnostics.Write("http.cache_hit", ("host", uri.Host)); return cached.Document; }
            int n = 0;
            // n counts redirects: at most five requests are sent, and a fifth redirect response
            // ends the loop with an exception.
            while (n < 5)
            {
                // Checked again after a redirect, because the new URL may change the scheme or
                // port even when the host stays the same.
                ValidateHost(uri);
                // Fetched when missing or older than six hours. It goes through Check, so any
                // non-success status for robots.txt throws.
                if (!robots.TryGetValue(uri.Host, out var rules) || DateTimeOffset.UtcNow - rules.At > TimeSpan.FromHours(6))
                using (var r = await RequestAsync(new(uri.GetLeftPart(UriPartial.Authority) + "/robots.txt"), ct))
                {
                    await Check(r, new(uri.GetLeftPart(UriPartial.Authority) + "/robots.txt")); rules = (await r.Content.ReadAsStringAsync(ct), DateTimeOffset.UtcNow); robots[uri.Host] = rules;
                }
                string? source = uri.Host is "motogratka.pl" ? "Gratka" : uri.Host is "sprzedajemy.pl" ? "Sprzedajemy" : null;
                // Only these two hosts can skip a robots exclusion, and only when the settings
                // list their source name.
                bool authorized = source is not null && settings?.Invoke().AuthorizedSources.Contains(source) == true;
                if (!RobotsRules.Allows(rules.Text, Uri.UnescapeDataString(uri.PathAndQuery)) && !authorized)
                    throw new PortalException("Portal wyklucza ten adres w robots.txt. Brak skonfigurowanego uprawnionego dostępu.");
                using var response = await RequestAsync(uri, ct); int code = (int)response.StatusCode;
                // A relative Location is resolved against the current URL. A 3xx without Location
                // falls through to Check and throws there.
                if (code is >= 300 and < 400 && response.Headers.Location is { } loc)
                {
                    var next = new Uri(uri, loc); if (next.Host != uri.Host) throw new PortalException("Portal przekierował do innego hosta."); uri = next; n++; continue;
                }
                await Check(response, uri);
                var html = await response.Content.ReadAsStringAsync(ct);
                diagnostics.Write("http.document.read", ("characters", html.Length), ("redirects", n));
                // Only pages shorter than 15,000 characters are searched for verification phrases.
                if (html.Length < 15_000 && Regex.IsMatch(html, "captcha|access denied|verify you are human", RegexOptions.IgnoreCase)) throw new PortalException("Portal wymaga weryfikacji dostępu. Automatyczne pobieranie zatrzymano.");
                // The whole cache is emptied once it holds over 100 entries.
                if (cache.Count > 100) cache.Clear();
                var loaded = new BrowserDocument(uri.AbsoluteUri, "", html, "");
                cache[requestedUrl] = (loaded, DateTimeOffset.UtcNow);
                return loaded;
            }
            throw new PortalException("Portal zwrócił zbyt wiele przekierowań.");
        }
        catch (Exception ex)
        {
            // Logs and rethrows every failure, including cancellation, with whether the token was
            // cancelled.
            diagnostics.Error("http.document.failed", ex, ("cancelled", ct.IsCancellationRequested));
            throw;
        }
        finally
        {
            diagnostics.Write("http.document.end", ("elapsedMs", clock.ElapsedMilliseconds));
            gate.Release();
        }
    }
    private static void ValidateHost(Uri uri)
    {
        if (uri.Scheme != "https" || !string.IsNullOrEmpty(uri.UserInfo) || !uri.IsDefaultPort || uri.Host is not ("autoplac.pl" or "www.otomoto.pl" or "motogratka.pl" or "sprzedajemy.pl"))
            throw new PortalException("Nieobsługiwany adres portalu.");
    }
    private async Task<HttpResponseMessage> RequestAsync(Uri uri, CancellationToken ct)
    {
        // For a host not yet requested, the default timestamp makes due negative, so there is no
        // wait.
        var due = TimeSpan.FromSeconds(3) - (DateTimeOffset.UtcNow - lastRequests.GetValueOrDefault(uri.Host));
        if (due > TimeSpan.Zero)
        {
            diagnostics.Write("http.throttle", ("waitMs", (long)due.TotalMilliseconds));
            await Task.Delay(due, ct);
        }
        // Recorded before sending, so spacing runs from request start to request start. Robots.txt
        // fetches count too.
        lastRequests[uri.Host] = DateTimeOffset.UtcNow;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        diagnostics.Write("http.request", ("host", uri.Host), ("kind", SyncDiagnostics.RequestKind(uri)));
        var response = await client.GetAsync(uri, ct);
        diagnostics.Write("http.response", ("host", uri.Host), ("status", (int)response.StatusCode), ("elapsedMs", clock.ElapsedMilliseconds),
            ("bytes", response.Content.Headers.ContentLength), ("retryAfterSeconds", response.Headers.RetryAfter?.Delta?.TotalSeconds));
        return response;
    }
    private static Task Check(HttpResponseMessage r, Uri uri)
    {
        // 401 and 403 carry a one-hour delay and the status code.
        if ((int)r.StatusCode is 401 or 403) throw new PortalException("Portal odmówił dostępu (HTTP " + (int)r.StatusCode + "). Nie omijamy blokady.", TimeSpan.FromHours(1), (int)r.StatusCode);
        if (r.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
        {
            // Uses Retry-After as a delta, then as a date minus now, and otherwise 30 minutes.
            var delay = r.Headers.RetryAfter?.Delta ?? (r.Headers.RetryAfter?.Date - DateTimeOffset.UtcNow) ?? TimeSpan.FromMinutes(30);
            throw new PortalException("Portal ograniczył liczbę zapytań.", delay, 429);
        }
        if (!r.IsSuccessStatusCode) throw new PortalException("Portal zwrócił HTTP " + (int)r.StatusCode + ".", null, (int)r.StatusCode, uri.AbsoluteUri);
        return Task.CompletedTask;
    }
    /// <summary>
    /// Also disposes every per-host semaphore created by GetDocumentAsync.
    /// </summary>
    public void Dispose() { client.Dispose(); foreach (var gate in hostGates.Values) gate.Dispose(); }
}
