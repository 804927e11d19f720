/*
 * Records structured diagnostic events for synchronization runs and stores them as rotating
 * JSON-lines logs that can be packed into a zip. SyncDiagnostics stamps each event with the
 * SyncContext that Scope set in the current async flow and passes it to a sink, ignoring any
 * failure in the sink. Its static helpers turn identifiers, URLs and exceptions into hashes or
 * short category labels. SyncLogFile appends events under a lock and rotates sync.log into
 * numbered archives before a size cap is passed. Export zips those logs together with a summary in
 * which identifiers are hashed.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using HtmlAgilityPack;

namespace AutoSearcher.Core;

public sealed record SyncContext(string Run, string? Check = null, string? Profile = null, string? Source = null);
public sealed record SyncEvent(DateTimeOffset At, string Event, SyncContext Context, IReadOnlyDictionary<string, object?> Data);

public sealed class SyncDiagnostics
{
    /// <summary>
    /// With no sink, Write builds nothing and returns, so callers can log unconditionally.
    /// </summary>
    public static SyncDiagnostics None { get; } = new(null);
    private Action<SyncEvent>? sink;
    /// <summary>
    /// AsyncLocal makes the scope follow awaits in the flow that set it, so concurrent checks keep
    /// separate contexts.
    /// </summary>
    private readonly AsyncLocal<SyncContext?> context = new();
    public SyncDiagnostics(Action<SyncEvent>? sink = null) => this.sink = sink;
    /// <summary>
    /// Disposing restores the value seen at entry, so nested scopes must be disposed innermost
    /// first. Events written outside any scope carry a null context.
    /// </summary>
    public IDisposable Scope(SyncContext value) { var previous = context.Value; context.Value = value; return new Restore(() => context.Value = previous); }
    public void Write(string name, params (string Key, object? Value)[] data)
    { try { sink?.Invoke(new SyncEvent(DateTimeOffset.UtcNow, name, context.Value!, data.ToDictionary(x => x.Key, x => x.Value))); } catch { } }
    /// <summary>
    /// Keeps the first 16 hex characters (64 bits) of the SHA-256 digest. The result is
    /// deterministic, so the same id gives the same token in events and in exports.
    /// </summary>
    public static string Token(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).Substring(0, 16).ToLowerInvariant();
    /// <summary>
    /// Only exact, case-sensitive catalog names pass through. Any other value becomes "unknown".
    /// </summary>
    public static string Source(string source) => PortalCatalog.All.Any(p => p.Name == source) ? source : "unknown";
    /// <summary>
    /// Only the path is inspected, so queries never reach the log. A path ending in /oferty/x.html
    /// counts as "detail", while /oferty/ without .html falls through to "search_or_detail".
    /// </summary>
    public static string RequestKind(Uri uri) => uri.AbsolutePath == "/robots.txt" ? "robots" : uri.AbsolutePath.Contains("/oferta/") || (uri.AbsolutePath.Contains("/oferty/") && uri.AbsolutePath.EndsWith(".html")) || uri.AbsolutePath.Contains("/d/oferta/") || uri.AbsolutePath.Contains("/marketplace/item/") ? "detail" : "search_or_detail";
    public static string ErrorKind(Exception e)
    {
        // Type checks run first and the first match wins. A PortalException with StatusCode 404
        // yields "http_404".
        if (e is OperationCanceledException or TimeoutException) return "timeout_or_cancelled";
        if (e is PortalSetupException) return "browser_setup";
        if (e is HttpRequestException) return "network";
        if (e is PortalException p && p.StatusCode != null) return "http_" + p.StatusCode.Value;
        // Takes at most 2000 runes, so surrogate pairs are never split. The patterns below are
        // matched against the normalized form of that prefix.
        string text = Normalize.Text(new string(e.Message.EnumerateRunes().Take(2000).Select(r => r.ToString()).SelectMany(s => s).ToArray()));
        if (text.Contains("nie zakonczyl ladowania")) return "timeout";
        if (text.Contains("robots")) return "robots_denied";
        if (text.Contains("weryfikac") || text.Contains("odmowil") || text.Contains("ograniczyl")) return "access_denied";
        if (text.Contains("format") || text.Contains("brak danych") || text.Contains("brak czytelnych") || text.Contains("brak oczekiwanej")) return "page_format";
        if (text.Contains("przekier") || text.Contains("identyfikator")) return "unexpected_navigation";
        return e is PortalException ? "portal" : "unexpected";
    }
    /// <summary>
    /// Matches by case-insensitive substring against the raw message, not the normalized one. A
    /// message can yield several tags in this fixed order, or an empty array.
    /// </summary>
    public static string[] PartialReasons(string message) => new[] { ("limit", "limit"), ("paginac", "pagination"), ("powtórz", "repeated_results"), ("oczekuj", "details_deferred"), ("przerwany", "interrupted_details"), ("Marketplace", "partial_browser_results") }.Where(x => message.Contains(x.Item1, StringComparison.OrdinalIgnoreCase)).Select(x => x.Item2).ToArray();
    /// <summary>
    /// Caller keys come first. httpStatus prefers the PortalException code over the
    /// HttpRequestException one. If building these fields throws, the fallback event keeps only the
    /// type name and drops the caller data.
    /// </summary>
    public void Error(string name, Exception e, params (string Key, object? Value)[] data) { try { Write(name, data.Concat(new (string, object?)[] { ("kind", ErrorKind(e)), ("exception", e.GetType().Name), ("innerException", e.InnerException?.GetType().Name), ("httpStatus", (e as PortalException)?.StatusCode ?? (int?)((e as HttpRequestException)?.StatusCode)), ("frames", new StackTrace(e, false).GetFrames()?.Take(10).Select(f => f.GetMethod()).Select(m => m?.DeclaringType?.FullName + "." + m?.Name).ToArray()) }).ToArray()); } catch { Write(name, ("exception", e.GetType().Name), ("diagnosticFormattingFailed", true)); } }
    /// <summary>
    /// The first phrase that matches picks the stage. Counters are up to six standalone numbers of
    /// 1–4 digits: "3 of 12, id 12345" gives [3, 12].
    /// </summary>
    public void Progress(string text) { var stage = text.Contains("VIN i dostępność") ? "inspection" : text.Contains("wcześniejsze") ? "refresh_old" : text.Contains("szczegóły") ? "details" : text.Contains("stronę") ? "search_page" : "starting"; var counters = System.Text.RegularExpressions.Regex.Matches(text, @"\b[0-9]{1,4}\b").Take(6).Select(m => int.Parse(m.Value)).ToArray(); Write("check.progress", ("stage", stage), ("counters", counters)); }
    /// <summary>
    /// Each Dispose call runs the restore again.
    /// </summary>
    private sealed class Restore : IDisposable { private Action restore; public Restore(Action restore) => this.restore = restore; public void Dispose() => restore(); }
}

public sealed class SyncLogFile
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Serializes appends, rotation and the archive copy in Export, so no log file moves while it
    /// is being zipped.
    /// </summary>
    private readonly object gate = new();
    private string folder; private int maxBytes, archives;
    public string? LastWriteError { get; private set; }
    public SyncLogFile(string folder, int maxBytes = 2000000, int archives = 5) { this.folder = folder; this.maxBytes = maxBytes; this.archives = archives; }
    public void Append(SyncEvent entry)
    {
        lock (gate)
        {
        // An oversized line keeps its context but replaces its data with a marker. With
        // archives=5, rotation moves .4→.5 (overwriting it) down to sync.log→.1, and the append
        // then starts a fresh file. A failure stores only the exception type name, and the next
        // success clears it.
        try { Directory.CreateDirectory(folder); string path = Path.Combine(folder, "sync.log"); string line = JsonSerializer.Serialize(entry, Options) + Environment.NewLine; int lineBytes = Encoding.UTF8.GetByteCount(line); if (lineBytes > 64000) line = JsonSerializer.Serialize(entry with { Data = new Dictionary<string, object?> { ["truncated"] = true, ["originalBytes"] = lineBytes } }, Options) + Environment.NewLine; if (File.Exists(path) && new FileInfo(path).Length + Encoding.UTF8.GetByteCount(line) > maxBytes) for (int i = archives; i >= 1; i--) { var source = i == 1 ? path : path + "." + (i - 1); if (File.Exists(source)) File.Move(source, path + "." + i, true); } File.AppendAllText(path, line, new UTF8Encoding(false)); LastWriteError = null; } catch (Exception e) { LastWriteError = e.GetType().Name; }
        }
    }
    public void Export(string destination, Store store, string version)
    {
        var settings = store.Settings();
        // State keys are split at the last colon. "p1:x" gives source Source("x") and profile
        // Token("p1"), and a key starting with "portal:" has no profile. Only the count of
        // listings is exported.
        var system = new { exportedAt = DateTimeOffset.UtcNow, version, os = Environment.OSVersion.VersionString, clr = Environment.Version.ToString(), settings = new { settings.Paused, settings.IntervalMinutes, settings.MaxPages, settings.OnlyNewOffers, settings.RevealListingVin, settings.CheckInactiveOffers }, profiles = store.Profiles().Select(p => new { id = SyncDiagnostics.Token(p.Id), p.Enabled, sources = p.Sources.Select(SyncDiagnostics.Source), p.NotifyUnverified }), states = store.States().Select(s => new { key = SyncDiagnostics.Token(s.Key), source = SyncDiagnostics.Source(s.Key[(s.Key.LastIndexOf(':') + 1)..]), profile = s.Key.StartsWith("portal:") ? null : SyncDiagnostics.Token(s.Key.Contains(':') ? s.Key[..s.Key.LastIndexOf(':')] : s.Key), s.Initialized, s.Failures, s.NextTry, s.LastScanAt, s.LastSuccess, s.ConfigurationRequired, s.LocalSetupFailure }), listings = store.Listings().Count, loggingError = LastWriteError };
        // The zip is built in a uniquely named temp file and then moved over the destination, so a
        // failure leaves the old file untouched. The finally removes the temp file if the move
        // never happened.
        string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp"; try { lock (gate) { using (var file = System.IO.Compression.ZipFile.Open(temporary, System.IO.Compression.ZipArchiveMode.Create)) { for (int i = archives; i >= 0; i--) { string name = "sync.log" + (i == 0 ? "" : "." + i), path = Path.Combine(folder, name); if (File.Exists(path)) file.CreateEntryFromFile(path, name, System.IO.Compression.CompressionLevel.Optimal); } using (var writer = new StreamWriter(file.CreateEntry("system.json").Open())) writer.Write(JsonSerializer.Serialize(system, Options)); using (var writer = new StreamWriter(file.CreateEntry("CZYTAJ.txt").Open())) writer.Write("IzerKa — diagnostyka synchronizacji.\nPliki sync.log* zawierają po jednym zdarzeniu JSON w wierszu; archiwa z wyższym numerem są starsze.\nŁącz zdarzenia według context.run i context.check. Profile mają skróty identyfikatorów, bez nazw i kryteriów.\nCzasy są w UTC; elapsedMs oznacza milisekundy. check.result pokazuje wynik parsera, check.saved zapis do bazy.\ncheck.skipped zawiera przyczynę i termin kolejnej próby. http.response/browser.navigation.end zawierają status odpowiedzi.\nBrak końca skanu może oznaczać zamknięcie aplikacji lub przerwę w logowaniu; sprawdź session.start i loggingError w system.json.\nPaczka nie zawiera bazy, cookies, HTML, VIN-ów ani pełnych adresów żądań. Nie jest wysyłana automatycznie.\n"); } } File.Move(temporary, destination, true); } finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
