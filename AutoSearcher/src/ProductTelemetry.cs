using AutoSearcher.Core;

namespace AutoSearcher;

/// <summary>The user's answer to the privacy question; null until one is stored.</summary>
internal sealed class TelemetryPrivacy
{
    public bool? Consent { get; set; }
    public DateTimeOffset? DecidedAt { get; set; }
}

/// <summary>
/// Product usage events (profile_created, listing_opened, ...), kept only in the data folder:
/// nothing is sent anywhere. The answer to the privacy question is in privacy.json; with consent
/// the events go to telemetry-events.jsonl (one TelemetryEvent per line, its Id the installation
/// id of telemetry-id.json). Before the answer they wait in memory; a refusal drops them and
/// removes what was kept.
/// </summary>
internal sealed class ProductTelemetry : IDisposable
{
    readonly object gate = new();
    readonly string privacyPath, identityPath, eventsPath, version;
    readonly Func<DateTimeOffset> clock;
    readonly Action<TelemetryEvent>? recorded;
    readonly bool databaseExistedAtStartup;
    readonly List<TelemetryEvent> waiting = [];
    TelemetryIdentity? identity;
    // Set when the answer could not be saved: telemetry stays off for this session.
    bool off, stopped;

    public TelemetryPrivacy Privacy { get; }

    /// <param name="clock">Time of the events; null is the current UTC time.</param>
    /// <param name="recorded">Also receives every event that is kept; null for none.</param>
    public ProductTelemetry(string folder, string version, Func<DateTimeOffset>? clock, Action<TelemetryEvent>? recorded, bool databaseExistedAtStartup)
    {
        privacyPath = Path.Combine(folder, "privacy.json");
        identityPath = Path.Combine(folder, "telemetry-id.json");
        eventsPath = Path.Combine(folder, "telemetry-events.jsonl");
        this.version = version; this.clock = clock ?? (() => DateTimeOffset.UtcNow); this.recorded = recorded;
        this.databaseExistedAtStartup = databaseExistedAtStartup;
        // An unreadable file counts as no answer, so the question is asked again.
        try
        {
            Privacy = File.Exists(privacyPath) ? Json.Read<TelemetryPrivacy>(File.ReadAllText(privacyPath)) : new();
            identity = File.Exists(identityPath) ? Json.Read<TelemetryIdentity>(File.ReadAllText(identityPath)) : null;
        }
        catch (Exception e) { Log.Error(e); Privacy = new(); }
    }

    /// <summary>Marks the start of a session: app_installed on a new data folder, else app_started.</summary>
    public void Start() => Track(databaseExistedAtStartup ? "app_started" : "app_installed");

    public void Track(string eventName)
    {
        lock (gate)
        {
            if (off || stopped || Privacy.Consent == false) return;
            var e = new TelemetryEvent(identity?.InstallationId ?? "", eventName, clock().ToString("O"), version);
            if (Privacy.Consent == true) Keep(e); else waiting.Add(e);
        }
    }

    /// <summary>Stores the answer; false when it could not be saved, which turns telemetry off for this session.</summary>
    public bool SetConsent(bool consent)
    {
        lock (gate)
        {
            Privacy.Consent = consent; Privacy.DecidedAt = clock();
            try
            {
                File.WriteAllText(privacyPath, Json.Write(Privacy));
                if (consent)
                {
                    identity ??= new TelemetryIdentity(Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"));
                    File.WriteAllText(identityPath, Json.Write(identity));
                    foreach (var e in waiting) Keep(e with { Id = identity.InstallationId });
                }
                else { File.Delete(eventsPath); File.Delete(identityPath); identity = null; }
                waiting.Clear();
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Log.Error(e); off = true; waiting.Clear();
                return false;
            }
        }
    }

    /// <summary>Ends tracking; events are written as they happen, so nothing is left to flush.</summary>
    public Task StopAsync() { lock (gate) stopped = true; return Task.CompletedTask; }

    public void Dispose() { lock (gate) { stopped = true; waiting.Clear(); } }

    void Keep(TelemetryEvent e)
    {
        // A failed write loses only this event.
        try { File.AppendAllText(eventsPath, Json.Write(e).Replace("\n", "") + "\n"); recorded?.Invoke(e); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { Log.Error(error); }
    }
}
