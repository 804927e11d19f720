/*
 * Runs one scanning pass over every enabled search profile and each portal it lists. A semaphore
 * allows only one pass at a time. Checks are grouped by portal: each portal's checks run one after
 * another, while different portals run concurrently. Each check passes permission, adapter,
 * configuration, backoff and interval gates. It then scans through the adapter, stores and
 * evaluates the listings, and can inspect them for VIN and availability; failures set backoff on
 * both the profile's and the portal's state. A store ProfileChanged subscription cancels jobs
 * whose profile was edited. The jobs table, the counters and the Active* fields are shared under
 * one lock, and pending notifications are delivered at the end.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace AutoSearcher.Core;

/// <summary>
/// The inspector is optional; when it is null the VIN and availability inspection step is never
/// entered.
/// </summary>
public sealed class Scheduler(Store store, IEnumerable<IPortalAdapter> adapters, INotifier notifier, IListingInspector? inspector = null)
{
    private readonly Store store = store;
    private readonly IEnumerable<IPortalAdapter> adapters = adapters;
    private readonly INotifier notifier = notifier;
    private readonly IListingInspector? inspector = inspector;
    /// <summary>
    /// ScanAsync waits on this with a zero timeout, so a second concurrent call returns at once
    /// instead of queueing; it is released in the outer finally.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Guards the jobs table and the check counters, which the per-portal queues and the
    /// ProfileChanged handler touch concurrently.
    /// </summary>
    private readonly object activityGate = new();
    /// <summary>
    /// Keyed "profileId:source". Each entry holds the profile snapshot the scan started from, a
    /// stop source linked to the run token, and the latest progress text.
    /// </summary>
    private readonly Dictionary<string, (SearchProfile Profile, CancellationTokenSource Stop, ScanActivity Activity)> jobs = [];
    /// <summary>
    /// Returns a copied array taken under the lock, so callers can enumerate it while jobs are
    /// added or removed.
    /// </summary>
    public ScanActivity[] ActiveScans { get { lock (activityGate) return [.. jobs.Values.Select(j => j.Activity)]; } }
    public event Action? Changed;
    public event Action<string>? Progress;
    /// <summary>
    /// Invoked with "search_executed" just before each adapter scan; any exception it throws is
    /// swallowed.
    /// </summary>
    public Action<string>? ProductEvent { get; set; }
    /// <summary>
    /// Handed to each adapter for the length of one check and swapped back to None afterwards.
    /// </summary>
    public SyncDiagnostics Diagnostics { get; set; } = SyncDiagnostics.None;
    public bool IsRunning { get; private set; }
    public string? ActiveSource { get; private set; }
    public string? ActiveProfile { get; private set; }
    public string? ActiveProfileId { get; private set; }
    /// <summary>
    /// One-based position of ActiveSource in the profile's sources; 0 after clearing or when the
    /// source is not in the list (IndexOf gives -1).
    /// </summary>
    public int ActiveSourceIndex { get; private set; }
    public string[] ActiveProfileSources { get; private set; } = [];
    public string ActiveProgress { get; private set; } = "";
    public int TotalChecks { get; private set; }
    public int CompletedChecks { get; private set; }
    public int SkippedChecks { get; private set; }
    public int ProblemChecks { get; private set; }
    public string CheckStatus { get; private set; } = "Oczekiwanie na sprawdzenie";
    /// <summary>
    /// Held at 99 until the final status is set, so 10/10 reads 99 while notifications are still
    /// delivered. Example: 7 of 9 gives 700/9 = 77. The long multiplication keeps
    /// 100*CompletedChecks from overflowing int.
    /// </summary>
    public int ProgressPercent => TotalChecks == 0 ? 0 : Math.Min(CheckStatus == "Zakończono" ? 100 : 99, (int)(100L * CompletedChecks / TotalChecks));
    public string ProgressCaption => TotalChecks == 0 ? CheckStatus : $"{CheckStatus} · {ProgressPercent}% wykonano / {100 - ProgressPercent}% pozostało · {CompletedChecks}/{TotalChecks} kontroli (profil + portal) · pominięte: {SkippedChecks} · błędy / niepełne: {ProblemChecks}";
    /// <summary>
    /// force bypasses the paused setting, the interval and a scheduled NextTry with no failures. It
    /// does not bypass failure backoff. sourceOnly limits the pass to one portal name.
    /// </summary>
    public async Task ScanAsync(bool force, CancellationToken ct, string? sourceOnly = null)
    {
        string run = Guid.NewGuid().ToString("N");
        // Only logs; the check is counted as skipped in the per-check finally because skipReason
        // keeps its default value.
        void Skip(string reason, DateTimeOffset? next = null) => Diagnostics.Write("check.skipped", ("reason", reason), ("nextTry", next));
        using IDisposable runScope = Diagnostics.Scope(new SyncContext(run, null, null, null));
        if (!await gate.WaitAsync(0, ct)) { Diagnostics.Write("run.skipped", ("reason", "already_running")); return; }
        Stopwatch runClock = Stopwatch.StartNew();
        Diagnostics.Write("run.start", ("force", force), ("sourceOnly", sourceOnly is null ? null : SyncDiagnostics.Source(sourceOnly)));
        // Subscribed before any job starts so edits made mid-run can cancel them; the outer
        // finally unsubscribes, including on the paused early return.
        store.ProfileChanged += CancelChangedProfile;
        IsRunning = true;
        CompletedChecks = TotalChecks = SkippedChecks = ProblemChecks = 0;
        CheckStatus = "Przygotowanie";
        Changed?.Invoke();
        try
        {
            AppSettings settings = store.Settings();
            if (settings.Paused && !force) { CheckStatus = "Sprawdzanie wstrzymane"; Diagnostics.Write("run.skipped", ("reason", "paused")); return; }
            // Every stored state goes through the one-time migration. The name after the last
            // colon covers both "portal:X" and "profileId:X" keys.
            foreach (var state in store.States())
            {
                string sourceName = state.Key[(state.Key.LastIndexOf(':') + 1)..];
                RecoverObsoleteFailure(state, sourceName);
            }
            // One check per enabled profile and source pair. Example: profile A with [OLX, Gratka]
            // and B with [OLX] gives 3 checks, or 2 when sourceOnly is "OLX".
            var checks = store.Profiles().Where(p => p.Enabled)
                .SelectMany(p => p.Sources.Where(source => sourceOnly is null || source == sourceOnly).Select(source => (Profile: p, Source: source))).ToArray();
            TotalChecks = checks.Length;
            CheckStatus = TotalChecks == 0 ? "Brak aktywnych profili lub wybranych portali" : "Sprawdzanie";
            Diagnostics.Write("run.queue", ("checks", TotalChecks), ("intervalMinutes", settings.IntervalMinutes), ("maxPages", settings.MaxPages), ("revealVin", settings.RevealListingVin), ("checkInactive", settings.CheckInactiveOffers));
            Changed?.Invoke();
            // Example queues: OLX runs A then B, while Gratka runs A in parallel with them. A
            // failure that sets the OLX portal backoff therefore skips B.
            await Task.WhenAll(checks.GroupBy(c => c.Source).Select(async queue =>
            {
                foreach (var (p, source) in queue)
                {
                    using IDisposable scope = Diagnostics.Scope(new SyncContext(run, Guid.NewGuid().ToString("N"), SyncDiagnostics.Token(p.Id), SyncDiagnostics.Source(source)));
                    Stopwatch clock = Stopwatch.StartNew();
                    // Thrown outside the per-check try, so it leaves the queue without a check.end
                    // record and surfaces from WhenAll.
                    ct.ThrowIfCancellationRequested();
                    // The profile was edited, disabled or deleted after the checks were built. It
                    // leaves the total rather than counting as skipped.
                    if (!ProfileStillExpected(p)) { Skip("profile_changed"); lock (activityGate) TotalChecks--; Changed?.Invoke(); continue; }
                    // "skipped" stays for every early continue. The scan path sets "complete" or
                    // "problem", and "removed" shrinks the total. null means interrupted and is
                    // counted nowhere.
                    string? skipReason = "skipped";
                    try
                    {
                        var adapter = adapters.FirstOrDefault(a => a.Name == source);
                        var state = store.State($"{p.Id}:{source}");
                        // Single throws unless the catalog has exactly one entry for the source.
                        // NextTry is left unchanged, so the check is reconsidered on the next
                        // pass.
                        if (PortalCatalog.RequiresPermission(source) && !settings.AuthorizedSources.Contains(source))
                        {
                            state.Status = "Wymaga konfiguracji: " + PortalCatalog.All.Single(x => x.Name == source).Explanation;
                            store.SaveState(state);
                            Skip("permission_required");
                            continue;
                        }
                        if (adapter is null)
                        {
                            state.Status = "Brak adaptera — integracja nieobsługiwana w tej instancji: " + source;
                            state.NextTry = DateTimeOffset.UtcNow.AddMinutes(settings.IntervalMinutes);
                            store.SaveState(state);
                            Skip("adapter_missing", state.NextTry);
                            continue;
                        }
                        // NextTry is set to MinValue so the check runs on the first pass after the
                        // adapter stops reporting an error.
                        string? configurationError = adapter.ConfigurationError(p);
                        if (configurationError is not null)
                        {
                            state.ConfigurationRequired = true;
                            state.Status = "Wymaga konfiguracji: " + configurationError;
                            state.Failures = 0;
                            state.NextTry = DateTimeOffset.MinValue;
                            store.SaveState(state);
                            Skip("configuration_required");
                            continue;
                        }
                        // Portal-wide state shared by all profiles on this source. A failed check
                        // copies its backoff here, so later profiles in the same queue wait too.
                        var portalState = store.State("portal:" + source);
                        RecoverObsoleteFailure(portalState, source);
                        RecoverObsoleteFailure(state, source);
                        // Clears the flag left by the configuration-error branch once the adapter
                        // accepts the profile. Session failures keep it until ResumeBrowserSetup
                        // clears LocalSetupFailure.
                        if (state.ConfigurationRequired && !state.LocalSetupFailure) { state.ConfigurationRequired = false; state.Failures = 0; state.NextTry = DateTimeOffset.MinValue; store.SaveState(state); }
                        if (portalState.NextTry > DateTimeOffset.UtcNow)
                        {
                            Skip("portal_backoff", portalState.NextTry);
                            continue;
                        }
                        // force skips only a plain schedule. With Failures > 0 even a forced run
                        // waits for the backoff.
                        if (state.NextTry > DateTimeOffset.UtcNow && (!force || state.Failures > 0)) { Skip("profile_backoff_or_schedule", state.NextTry); continue; }
                        // Example: last scan at 10:00 with a 30-minute interval skips until 10:30
                        // unless forced.
                        if (!force && state.LastScanAt is { } last && last.AddMinutes(settings.IntervalMinutes) > DateTimeOffset.UtcNow) { Skip("interval", last.AddMinutes(settings.IntervalMinutes)); continue; }
                        // Linked to the run token, so both application cancellation and
                        // CancelChangedProfile stop the adapter. It is disposed when the iteration
                        // ends.
                        using var jobStop = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        string jobKey = $"{p.Id}:{source}";
                        // Registered before the adapter runs so CancelChangedProfile can find and
                        // cancel it.
                        lock (activityGate) jobs[jobKey] = (p, jobStop, new ScanActivity(p.Id, p.Name, source, ""));
                        adapter.Diagnostics = Diagnostics;
                        // Drops reports after cancellation. Otherwise it replaces the job's
                        // activity text and recomputes the aggregate Active* fields under the
                        // lock.
                        Action<string> report = text =>
                        {
                            if (jobStop.IsCancellationRequested) return;
                            Diagnostics.Progress(text);
                            string value = $"{source} · {p.Name}: {text}";
                            lock (activityGate) { jobs[jobKey] = (p, jobStop, new ScanActivity(p.Id, p.Name, source, value)); UpdateActivity(); }
                            Progress?.Invoke(value);
                        };
                        adapter.ScanProgress = report;
                        Diagnostics.Write("check.start", ("maxPages", settings.MaxPages), ("initialized", state.Initialized), ("failures", state.Failures));
                        report("rozpoczynam skan…");
                        Changed?.Invoke();
                        int observed = 0;
                        try
                        {
                            // Rechecked after registration to cover an edit made between the
                            // earlier check and the job becoming visible to the handler.
                            if (!ProfileStillExpected(p)) jobStop.Cancel();
                            jobStop.Token.ThrowIfCancellationRequested();
                            try { ProductEvent?.Invoke("search_executed"); } catch { }
                            ScanResult result = await adapter.ScanAsync(p, settings.MaxPages, jobStop.Token);
                            ct.ThrowIfCancellationRequested();
                            jobStop.Token.ThrowIfCancellationRequested();
                            // The continue still runs both finally blocks; "removed" takes the
                            // check off the total.
                            if (!ProfileStillExpected(p)) { skipReason = "removed"; Diagnostics.Write("check.cancelled", ("reason", "profile_changed")); continue; }
                            // Duplicates by Key are dropped for evaluation and logging only;
                            // Ingest below receives the raw list.
                            var listings = result.Listings.DistinctBy(l => l.Key).ToArray();
                            var evaluated = listings.Select(l => Matcher.Evaluate(p, l)).ToArray();
                            Diagnostics.Write("check.result", ("received", result.Listings.Count), ("unique", evaluated.Length), ("complete", result.Complete),
                                ("matched", evaluated.Count(m => m.Kind == MatchKind.Matched)), ("unverified", evaluated.Count(m => m.Kind == MatchKind.Unverified)), ("rejected", evaluated.Count(m => m.Kind == MatchKind.Rejected)),
                                ("reasons", evaluated.GroupBy(m => m.Reason).OrderByDescending(g => g.Count()).Take(30).ToDictionary(g => g.Key, g => g.Count())),
                                ("partialReasons", result.Complete ? Array.Empty<string>() : SyncDiagnostics.PartialReasons(result.Message)));
                            // Ingest runs before a carried failure is rethrown, so listings from a
                            // partial scan are stored. observed then lets the failure status
                            // report how many were kept.
                            int newMatches = store.Ingest(result.Listings, p, source, result, state, settings);
                            Diagnostics.Write("check.saved", ("unique", evaluated.Length), ("newMatches", newMatches), ("hidden", listings.Count(l => l.Hidden)), ("read", listings.Count(l => l.Read)), ("inactive", listings.Count(l => l.InactiveAt is not null)));
                            observed = listings.Length;
                            // Sends the adapter's failure into the catch blocks below after the
                            // partial data is saved.
                            if (result.Failure is not null) throw result.Failure;
                            if (inspector is not null && (settings.RevealListingVin || settings.CheckInactiveOffers))
                            {
                                var candidates = ListingMaintenance.Candidates(store.Listings(), p, source, settings, DateTimeOffset.UtcNow);
                                int inspected = 0;
                                Diagnostics.Write("inspection.start", ("candidates", candidates.Count));
                                foreach (var listing in candidates)
                                {
                                    jobStop.Token.ThrowIfCancellationRequested();
                                    // Settings are reread each iteration so switching both options
                                    // off stops the loop. Each candidate is retested against them
                                    // and skipped uncounted if it no longer qualifies.
                                    var current = store.Settings();
                                    if (!current.RevealListingVin && !current.CheckInactiveOffers) break;
                                    if (ListingMaintenance.Candidates(new[] { listing }, p, source, current, DateTimeOffset.UtcNow).Count == 0) continue;
                                    report($"VIN i dostępność: {++inspected}/{candidates.Count}");
                                    // The VIN is requested only when revealing is on and the
                                    // stored VIN does not normalize; otherwise only availability
                                    // is checked.
                                    ListingInspection value = await inspector.Inspect(listing, current.RevealListingVin && Normalize.Vin(listing.Vin) is null, jobStop.Token);
                                    jobStop.Token.ThrowIfCancellationRequested();
                                    if (!ProfileStillExpected(p)) { skipReason = "removed"; break; }
                                    store.ApplyInspection(value, store.Settings());
                                    Diagnostics.Write("inspection.saved", ("index", inspected));
                                    Changed?.Invoke();
                                }
                                if (!ProfileStillExpected(p)) { skipReason = "removed"; continue; }
                            }
                            // A scan that returned but was marked incomplete counts as a problem,
                            // not as a success.
                            skipReason = result.Complete ? "complete" : "problem";
                        }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested)
                        {
                            // Application shutdown is rethrown; the outer per-check catch then
                            // marks the check interrupted.
                            Diagnostics.Write("check.cancelled", ("reason", "application_cancelled"));
                            throw;
                        }
                        catch (Exception) when (jobStop.IsCancellationRequested || !ProfileStillExpected(p))
                        {
                            // Rechecks the run token in case shutdown raced with the profile
                            // cancellation, so shutdown still wins.
                            ct.ThrowIfCancellationRequested();
                            skipReason = "removed";
                            Diagnostics.Write("check.cancelled", ("reason", "profile_changed"));
                        }
                        catch (PortalSetupException setupEx)
                        {
                            // A session or setup problem escalates no backoff and leaves the
                            // portal state untouched, so other profiles keep scanning. It retries
                            // after one interval or once ResumeBrowserSetup clears it.
                            state.ConfigurationRequired = true;
                            state.LocalSetupFailure = true;
                            state.Failures = 0;
                            state.NextTry = DateTimeOffset.UtcNow.AddMinutes(settings.IntervalMinutes);
                            state.Status = "Wymaga sprawdzenia sesji: " + setupEx.Message;
                            if (observed > 0) state.Status += $" Zachowano {observed} pobranych ofert.";
                            store.SaveState(state);
                            store.AddScan(source, p.Name, false, observed, state.Status);
                            skipReason = "problem";
                            Diagnostics.Error("check.failed", setupEx, ("retained", observed), ("nextTry", state.NextTry), ("failures", state.Failures));
                        }
                        catch (Exception ex)
                        {
                            state.LocalSetupFailure = false;
                            state.ConfigurationRequired = false;
                            state.Failures++;
                            // 30·2^(Failures−1) minutes with the exponent capped at 7 and the
                            // result at 1440. Failures 1→30, 3→120, 6→960, 7 or more→1440. A
                            // longer portal Retry-After replaces it.
                            TimeSpan delay = TimeSpan.FromMinutes(Math.Min(1440, 30 * Math.Pow(2, Math.Min(state.Failures - 1, 7))));
                            if (ex is PortalException { RetryAfter: { } retry } && retry > delay) delay = retry;
                            state.NextTry = DateTimeOffset.UtcNow + delay;
                            state.Status = ex is PortalException ? ex.Message : ex is System.Net.Http.HttpRequestException ? "Brak połączenia z portalem." : ex is OperationCanceledException ? "Portal nie odpowiedział w wymaganym czasie." : "Nie udało się odczytać danych. Sprawdź diagnostykę.";
                            state.Status += $" Kolejna próba: {state.NextTry.ToLocalTime():g}.";
                            if (observed > 0) state.Status += $" Zachowano {observed} pobranych ofert.";
                            store.SaveState(state);
                            store.AddScan(source, p.Name, false, observed, state.Status);
                            // Copies the backoff to the portal state so the rest of this portal's
                            // queue skips until NextTry.
                            portalState.Failures = state.Failures;
                            portalState.NextTry = state.NextTry;
                            portalState.Status = state.Status;
                            store.SaveState(portalState);
                            skipReason = "problem";
                            Diagnostics.Error("check.failed", ex, ("retained", observed), ("nextTry", state.NextTry), ("failures", state.Failures));
                        }
                        finally
                        {
                            // The same adapter serves later checks in this portal's queue, so the
                            // hooks for this check are detached.
                            adapter.ScanProgress = null; adapter.Diagnostics = SyncDiagnostics.None;
                            lock (activityGate) { jobs.Remove(jobKey); UpdateActivity(); }
                        }
                    }
                    catch (Exception ex) { skipReason = null; Diagnostics.Error("check.interrupted", ex); throw; }
                    finally
                    {
                        Diagnostics.Write("check.end", ("outcome", skipReason ?? "interrupted"), ("elapsedMs", clock.ElapsedMilliseconds));
                        lock (activityGate)
                        {
                            // Only "removed" lowers the total; every other named outcome counts as
                            // completed.
                            if (skipReason == "removed") TotalChecks--;
                            else if (skipReason is not null)
                            {
                                CompletedChecks++;
                                if (skipReason == "skipped") SkippedChecks++;
                                if (skipReason == "problem") ProblemChecks++;
                            }
                        }
                        Changed?.Invoke();
                    }
                }
            }));
            // Clears counters and skips delivery when no enabled profile with sources remains
            // after the pass.
            if (!store.Profiles().Any(p => p.Enabled && p.Sources.Length > 0))
            {
                CompletedChecks = TotalChecks = SkippedChecks = ProblemChecks = 0;
                CheckStatus = "Brak aktywnych profili — skanowanie zatrzymane";
                return;
            }
            DeliverPending();
            // If edits removed every queued check, the total is 0 and the changed-profiles status
            // is used instead. With nothing queued, the earlier no-profiles status stays.
            if (TotalChecks > 0) CheckStatus = "Zakończono";
            else if (checks.Length > 0) CheckStatus = "Profile zmienione — oczekiwanie na kolejne sprawdzenie";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { CheckStatus = "Przerwano"; throw; }
        catch (Exception ex) { CheckStatus = "Sprawdzanie przerwane błędem"; Diagnostics.Error("run.failed", ex); throw; }
        finally
        {
            Diagnostics.Write("run.end", ("status", CheckStatus), ("elapsedMs", runClock.ElapsedMilliseconds), ("total", TotalChecks), ("completed", CompletedChecks), ("skipped", SkippedChecks), ("problems", ProblemChecks));
            store.ProfileChanged -= CancelChangedProfile;
            // The gate is released here so the next pass can start, whatever way this one ended.
            ClearActivity(); IsRunning = false; gate.Release();
            Progress?.Invoke(CheckStatus + ". Szczegóły kontroli znajdziesz w zakładce Źródła i diagnostyka.");
            Changed?.Invoke();
        }
    }
    /// <summary>
    /// Handles store.ProfileChanged. It cancels only when the stored profile really differs from
    /// the snapshot, so a save leaving the profile identical does not stop the job.
    /// </summary>
    private void CancelChangedProfile(string id)
    {
        lock (activityGate)
            foreach (var job in jobs.Values.Where(j => j.Profile.Id == id).ToArray())
                if (!ProfileStillExpected(job.Profile)) job.Stop.Cancel();
    }
    private bool ProfileStillExpected(SearchProfile p)
    {
        var current = store.Profiles().FirstOrDefault(x => x.Id == p.Id);
        // Compares JSON serializations, so any field change, disabling or deletion returns false.
        return current is not null && current.Enabled && Json.Write(current) == Json.Write(p);
    }
    private void UpdateActivity()
    {
        // The caller must hold activityGate. With no jobs the default tuple has a null Profile and
        // the fields are cleared; otherwise the first job drives the single-job fields.
        var first = jobs.Values.FirstOrDefault();
        if (first.Profile is null) { ClearActivity(); return; }
        ActiveSource = first.Activity.Source; ActiveProfile = first.Profile.Name; ActiveProfileId = first.Profile.Id;
        ActiveProfileSources = first.Profile.Sources; ActiveSourceIndex = Array.IndexOf(ActiveProfileSources, ActiveSource) + 1;
        // Joins every running job's text, one per portal queue.
        ActiveProgress = string.Join(" | ", jobs.Values.Select(j => j.Activity.Progress));
    }
    private void ClearActivity()
    {
        ActiveSource = ActiveProfile = ActiveProfileId = null; ActiveSourceIndex = 0; ActiveProfileSources = []; ActiveProgress = "";
    }
    // Only recognized symptoms are made retryable. Unknown failures remain in backoff.
    private void RecoverObsoleteFailure(SourceState state, string source)
    {
        // Version 3 marks a state as migrated. Every state is stamped 3 and saved even when
        // unchanged, so each state goes through this at most once.
        if (state.RecoveryVersion >= 3) return;
        // Patterns needing a version below 1. Example: a Gratka state already at version 1 with
        // the unknown-identifier status is not reset.
        bool changed = state.RecoveryVersion < 1 && ((source == "Gratka" && state.Status.StartsWith("Nieznany format identyfikatora ogłoszenia."))
            || (source == "Sprzedajemy" && state.Status.StartsWith("Sprzedajemy: brak danych samochodu."))
            || (source == "Marketplace" && state.Status.StartsWith("Marketplace: skonfiguruj adres wyszukiwania")));
        if (state.RecoveryVersion < 2 && source == "Marketplace" && state.Status.StartsWith("Marketplace: Facebook nie potwierdził automatycznego ustawienia")) changed = true;
        // Applies to any state below version 3, whatever its earlier version.
        if ((source is "Gratka" or "Sprzedajemy") && state.Status.StartsWith(source + ": brak oczekiwanej listy ofert.")) changed = true;
        state.RecoveryVersion = 3;
        if (changed)
        {
            state.Failures = 0;
            state.NextTry = DateTimeOffset.MinValue;
            state.Status = "Adapter zaktualizowany — oczekuje na sprawdzenie";
        }
        store.SaveState(state);
    }
    /// <summary>
    /// Only Marketplace and OLX are handled. Every profile's state on that source with a session
    /// failure is made eligible again on the next pass.
    /// </summary>
    public void ResumeBrowserSetup(string source)
    {
        if (source is not ("Marketplace" or "OLX")) return;
        foreach (var state in store.States().Where(s => s.Key.EndsWith(":" + source) && s.LocalSetupFailure))
        {
            state.LocalSetupFailure = false;
            state.ConfigurationRequired = false;
            state.NextTry = DateTimeOffset.MinValue;
            state.Status = "Sesja zamknięta — oczekuje na ponowne sprawdzenie";
            store.SaveState(state);
        }
    }
    public void DeliverPending()
    {
        // During quiet hours the items stay pending for a later call.
        if (store.Settings().IsQuiet(DateTime.Now)) return;
        var list = store.Pending();
        if (list.Count == 0) return;
        // Marked submitted before showing; if the notifier throws, all are marked failed instead.
        foreach (var n in list) store.Delivery(n.Key, "submitted");
        try
        {
            // Five or more pending items become one summary notice with a fresh key; four or fewer
            // are shown one by one.
            if (list.Count > 4)
                notifier.Show(new Notice("summary:" + Guid.NewGuid(), $"IzerKa: {list.Count} nowych zdarzeń", "Otwórz aplikację, aby przejrzeć nowe oferty i zmiany cen.", "", DateTimeOffset.UtcNow));
            else foreach (var n in list) notifier.Show(n);
        }
        catch { foreach (var n in list) store.Delivery(n.Key, "failed"); Progress?.Invoke("Windows nie przyjął powiadomienia. Oferty są zapisane w aplikacji."); }
    }
}
