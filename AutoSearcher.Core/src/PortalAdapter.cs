namespace AutoSearcher.Core;

/// <summary>
/// One portal's search. Progress, diagnostics and the configuration check are optional, so an
/// adapter without them gets these defaults.
/// </summary>
public interface IPortalAdapter
{
    string Name { get; }
    Action<string>? ScanProgress { get => null; set { } }
    SyncDiagnostics? Diagnostics { get => null; set { } }
    string? ConfigurationError(SearchProfile profile) => null;
    Task<ScanResult> ScanAsync(SearchProfile profile, int maxPages, CancellationToken ct);
}

/// <summary>
/// Complete is false when the portal was not read to the end. A Failure is thrown by the scheduler
/// after the listings read so far are saved.
/// </summary>
public sealed record ScanResult(List<Listing> Listings, bool Complete, string Message, Exception? Failure = null);
public sealed record Notice(string Key, string Title, string Body, string Url, DateTimeOffset Created);
public sealed record ScanActivity(string ProfileId, string Profile, string Source, string Progress);
