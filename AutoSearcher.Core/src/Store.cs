/*
 * Keeps search profiles, settings, listings, per-source scan state, price history, notices, a scan
 * log and VIN reports in one SQLite database, most of them as JSON in a data column keyed by id.
 * The constructor creates or upgrades the schema by user_version and then regroups stored listings
 * into vehicles. Public methods take the same lock before using the single connection, and
 * multi-row changes run inside a transaction. Ingest is the main path: each scanned listing is
 * joined to its stored predecessor, inherits inspection, identity and user flags, has its profile
 * matches and price history updated, and may raise new-offer or price notices. ApplyInspection
 * later folds VIN and availability checks into a stored listing.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using static AutoSearcher.Core.Normalize;

namespace AutoSearcher.Core;

public sealed class Store : IDisposable
{
    /// <summary>
    /// The one connection every method uses; public methods wrap their access in lock(gate) so
    /// calls from several threads take turns on it.
    /// </summary>
    readonly SqliteConnection db;
    /// <summary>
    /// Raised with the profile id after a save or delete, outside the lock.
    /// </summary>
    public event Action<string> ProfileChanged;
    public Action<string> ProductEvent { get; set; }
    /// <summary>
    /// Any exception from the handler is swallowed, so a failing ProductEvent subscriber cannot
    /// undo or abort a store operation.
    /// </summary>
    void TrackProduct(string name) { try { ProductEvent?.Invoke(name); } catch { } }
    readonly object gate = new();

    public Store(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        // ForeignKeys=true is needed for the ON DELETE CASCADE clauses on matches to take effect.
        db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, ForeignKeys = true }.ToString());
        db.Open();
        Execute("PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000;");
        // Upgrade steps run in order by user_version: 0 creates the base tables (version 1), below
        // 2 adds matches, below 4 drops deleted_listings. A fresh file runs all three, 0→1→2→4; a
        // version-3 file runs only the last step.
        int version = Convert.ToInt32(Scalar("PRAGMA user_version"));
        if (version > 4) throw new InvalidDataException("Baza pochodzi z nowszej wersji aplikacji.");
        if (version == 0)
        {
            using var t = db.BeginTransaction();
            Execute(@"CREATE TABLE profiles(id TEXT PRIMARY KEY, data TEXT NOT NULL);
CREATE TABLE settings(id TEXT PRIMARY KEY, data TEXT NOT NULL);
CREATE TABLE listings(id TEXT PRIMARY KEY, vehicle TEXT NOT NULL, data TEXT NOT NULL);
CREATE INDEX vehicle_index ON listings(vehicle);
CREATE TABLE states(id TEXT PRIMARY KEY, data TEXT NOT NULL);
CREATE TABLE prices(id INTEGER PRIMARY KEY AUTOINCREMENT, listing TEXT NOT NULL, price TEXT, currency TEXT NOT NULL, kind TEXT NOT NULL, at TEXT NOT NULL);
CREATE INDEX price_listing ON prices(listing,id);
CREATE TABLE notices(id TEXT PRIMARY KEY, data TEXT NOT NULL, delivery TEXT NOT NULL DEFAULT 'pending');
CREATE TABLE scans(id INTEGER PRIMARY KEY AUTOINCREMENT, at TEXT NOT NULL, source TEXT NOT NULL, profile TEXT NOT NULL, complete INTEGER NOT NULL, count INTEGER NOT NULL, message TEXT NOT NULL);
PRAGMA user_version=1;");
            t.Commit();
        }
        if (version < 2)
        {
            using var t = db.BeginTransaction();
            Execute(@"CREATE TABLE matches(profile TEXT NOT NULL REFERENCES profiles(id) ON DELETE CASCADE,
    listing TEXT NOT NULL REFERENCES listings(id) ON DELETE CASCADE,
    kind TEXT NOT NULL, reason TEXT NOT NULL, evaluated TEXT NOT NULL,
    PRIMARY KEY(profile,listing));
PRAGMA user_version=2;");
            // Backfills a match row for every existing profile–listing pair; on a freshly created
            // database both tables are empty and nothing is written.
            foreach (var profile in Profiles()) foreach (var listing in Listings()) PutMatch(profile, listing);
            t.Commit();
        }
        if (version < 4) { using var t = db.BeginTransaction(); Execute("DROP TABLE IF EXISTS deleted_listings; PRAGMA user_version=4;"); t.Commit(); }
        // vin_reports sits outside the version chain and is created with IF NOT EXISTS on every
        // open.
        InitializeVinReports();
        // Runs on every open, so stored listings are regrouped each time the store starts.
        GroupExistingListings();
    }

    /// <summary>
    /// A null argument is bound as DBNull, so it is stored as SQL NULL.
    /// </summary>
    SqliteCommand Command(string sql, params (string, object)[] args)
    {
        var command = db.CreateCommand(); command.CommandText = sql;
        foreach (var (name, value) in args) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }
    void Execute(string sql, params (string, object)[] args) { using var command = Command(sql, args); command.ExecuteNonQuery(); }
    object Scalar(string sql, params (string, object)[] args) { using var command = Command(sql, args); return command.ExecuteScalar(); }

    /// <summary>
    /// Deserializes the data column of every row of the table, in no particular order.
    /// </summary>
    List<T> ReadAll<T>(string table)
    {
        var result = new List<T>();
        using var command = Command("SELECT data FROM " + table);
        using var reader = command.ExecuteReader();
        while (reader.Read()) result.Add(Json.Read<T>(reader.GetString(0)));
        return result;
    }

    /// <summary>
    /// Upsert: a new id inserts a row, an existing id has its JSON replaced.
    /// </summary>
    void Put<T>(string table, string key, T value) => Execute("INSERT INTO " + table + "(id,data) VALUES($id,$data) ON CONFLICT(id) DO UPDATE SET data=excluded.data", ("$id", key), ("$data", Json.Write(value)));

    public List<SearchProfile> Profiles() { lock (gate) return ReadAll<SearchProfile>("profiles"); }
    /// <summary>
    /// Validation runs before the lock, and isNew is computed before the write. Every stored
    /// listing is re-evaluated against the profile in the same transaction, so matches never lags a
    /// committed profile change.
    /// </summary>
    public void SaveProfile(SearchProfile p)
    {
        p.Validate();
        lock (gate)
        {
            var isNew = !Profiles().Any(x => x.Id == p.Id);
            using var t = db.BeginTransaction();
            Put("profiles", p.Id, p);
            foreach (var l in Listings()) PutMatch(p, l);
            t.Commit();
            if (isNew) TrackProduct("profile_created");
        }
        ProfileChanged?.Invoke(p.Id);
    }

    /// <summary>
    /// Evaluates and upserts one profile–listing match with a UTC round-trip ("O") timestamp;
    /// callers hold the lock and usually a transaction.
    /// </summary>
    void PutMatch(SearchProfile p, Listing l)
    {
        var r = Matcher.Evaluate(p, l);
        Execute("INSERT INTO matches(profile,listing,kind,reason,evaluated) VALUES($p,$l,$k,$r,$t) ON CONFLICT(profile,listing) DO UPDATE SET kind=excluded.kind,reason=excluded.reason,evaluated=excluded.evaluated",
            ("$p", p.Id), ("$l", l.Key), ("$k", r.Kind.ToString()), ("$r", r.Reason), ("$t", DateTimeOffset.UtcNow.ToString("O")));
    }

    /// <summary>
    /// Returns null when the pair has no stored row; Enum.Parse throws if the kind text is not a
    /// MatchKind name.
    /// </summary>
    public MatchResult SavedMatch(string profile, string listing)
    {
        lock (gate)
        {
            using var command = Command("SELECT kind,reason FROM matches WHERE profile=$p AND listing=$l", ("$p", profile), ("$l", listing));
            using var r = command.ExecuteReader();
            return r.Read() ? new MatchResult(Enum.Parse<MatchKind>(r.GetString(0)), r.GetString(1)) : null;
        }
    }
    public void DeleteProfile(string id)
    {
        // Match rows go by cascade; source states belonging to the profile are found by the key
        // prefix "<id>:".
        lock (gate) { using var t = db.BeginTransaction(); Execute("DELETE FROM profiles WHERE id=$id", ("$id", id)); Execute("DELETE FROM states WHERE id LIKE $prefix", ("$prefix", id + ":%")); t.Commit(); }
        ProfileChanged?.Invoke(id);
    }

    /// <summary>
    /// With no stored row, defaults are returned. An interval below 30 minutes is raised to 30 and
    /// written back, e.g. a stored 10 comes back as 30.
    /// </summary>
    public AppSettings Settings() { lock (gate) { var settings = ReadAll<AppSettings>("settings").FirstOrDefault() ?? new(); if (settings.IntervalMinutes < 30) { settings.IntervalMinutes = 30; Put("settings", "main", settings); } return settings; } }
    public void SaveSettings(AppSettings s) { s.Validate(); lock (gate) Put("settings", "main", s); }
    public List<Listing> Listings() { lock (gate) return ReadAll<Listing>("listings"); }
    public List<SourceState> States() { lock (gate) return ReadAll<SourceState>("states"); }
    /// <summary>
    /// When no state has this key, a new unsaved SourceState is returned; it persists only once
    /// SaveState is called.
    /// </summary>
    public SourceState State(string key)
    {
        lock (gate) return States().FirstOrDefault(s => s.Key == key) ?? new SourceState { Key = key };
    }
    public void SaveState(SourceState s) { lock (gate) Put("states", s.Key, s); }
    /// <summary>
    /// The vehicle id also goes into its own column so vehicle_index can serve it.
    /// </summary>
    void PutListing(Listing l) => Execute("INSERT INTO listings(id,vehicle,data) VALUES($id,$v,$d) ON CONFLICT(id) DO UPDATE SET vehicle=excluded.vehicle,data=excluded.data", ("$id", l.Key), ("$v", l.VehicleId), ("$d", Json.Write(l)));

    /// <summary>
    /// Flags apply to every offer of the vehicle; a null argument leaves that flag unchanged.
    /// favoriteAdded is true only when no offer was already a favorite, so the event fires once per
    /// vehicle. Marking read also clears the price-change marker.
    /// </summary>
    public void SetFlags(string vehicle, bool? favorite = null, bool? hidden = null, bool? read = null)
    {
        lock (gate)
        {
            var offers = Listings().Where(l => l.VehicleId == vehicle).ToArray();
            bool favoriteAdded = favorite == true && offers.Length > 0 && !offers.Any(l => l.Favorite);
            foreach (var l in offers)
            {
                l.Favorite = favorite ?? l.Favorite; l.Hidden = hidden ?? l.Hidden; l.Read = read ?? l.Read;
                if (read == true) l.PriceChangedSinceRead = false;
                PutListing(l);
            }
            if (favoriteAdded) TrackProduct("listing_favorited");
        }
    }

    /// <summary>
    /// Returns the number of distinct vehicles that had stored offers, 0 for empty input. Match
    /// rows go by cascade.
    /// </summary>
    public int DeleteVehicles(IEnumerable<string> vehicleIds)
    {
        var ids = vehicleIds.ToHashSet(StringComparer.Ordinal);
        if (ids.Count == 0) return 0;
        lock (gate)
        {
            using var t = db.BeginTransaction();
            var selected = Listings().Where(l => ids.Contains(l.VehicleId)).ToList();
            var urls = selected.Select(l => l.Url).Where(u => !string.IsNullOrWhiteSpace(u)).ToHashSet(StringComparer.Ordinal);
            var keys = selected.Select(l => l.Key).ToHashSet(StringComparer.Ordinal);
            var newNotices = selected.Select(l => "new:" + l.VehicleId).ToHashSet(StringComparer.Ordinal);
            foreach (var l in selected)
            {
                Execute("DELETE FROM prices WHERE listing=$id", ("$id", l.Key));
                Execute("DELETE FROM listings WHERE id=$id", ("$id", l.Key));
            }
            // Notices are removed by offer URL, by "new:<vehicle>" key, or by a
            // "price:<listing>:<row>" key, cut at the last colon: for "price:abc:17" the last
            // colon sits at 9 and Substring(6, 3) gives "abc", so listing keys that contain colons
            // still match.
            foreach (var n in ReadAll<Notice>("notices").Where(n => urls.Contains(n.Url) || newNotices.Contains(n.Key) || (n.Key.StartsWith("price:", StringComparison.Ordinal) && n.Key.LastIndexOf(':') > 6 && keys.Contains(n.Key.Substring(6, n.Key.LastIndexOf(':') - 6)))))
                Execute("DELETE FROM notices WHERE id=$id", ("$id", n.Key));
            t.Commit();
            return selected.Select(l => l.VehicleId).Distinct().Count();
        }
    }

    /// <summary>
    /// Returns how many incoming listings matched an enabled profile for a vehicle not already
    /// matched before.
    /// </summary>
    public int Ingest(IEnumerable<Listing> incoming, SearchProfile origin, string source, ScanResult result, SourceState state, AppSettings settings)
    {
        lock (gate)
        {
            using var t = db.BeginTransaction();
            var known = Listings();
            var profiles = Profiles().Where(p => p.Enabled).ToArray();
            var time = DateTimeOffset.UtcNow;
            // DistinctBy keeps the first listing per key, and result is rebuilt with that list, so
            // counts below use the deduplicated set.
            int notices = 0, priceChanges = 0; var listings = incoming.DistinctBy(l => l.Key).ToList(); result = result with { Listings = listings };
            foreach (var l in listings)
            {
                // The predecessor is the stored row with the same key or, within the same source,
                // the same offer URL as read by DuplicateMatcher.OfferUrl.
                var previous = known.FirstOrDefault(k => k.Key == l.Key || (k.Source == l.Source && DuplicateMatcher.OfferUrl(l.Url) is { } offer && DuplicateMatcher.OfferUrl(k.Url) == offer));
                l.PhotoUrl = ListingPhoto.Url(l.PhotoUrl) ?? ListingPhoto.Url(previous?.PhotoUrl);
                var oldPrice = previous?.Price;
                // A price change needs both prices present with unchanged currency and price kind;
                // a currency or kind switch is not treated as a change here but still gets a
                // history row below.
                bool priceChanged = previous is not null && l.Price.HasValue && oldPrice.HasValue && l.Price != oldPrice && l.Currency == previous.Currency && l.PriceKind == previous.PriceKind;
                l.FirstSeen = previous?.FirstSeen ?? time; l.LastSeen = time;
                l.Vin = Normalize.Vin(l.Vin);
                KeepInspection(l, previous);
                // MatchIdentity copies Read and the marker from the predecessor, so marking unread
                // must come after it or a price change would be overwritten.
                MatchIdentity(l, previous, known);
                if (priceChanged)
                {
                    l.Read = false; l.PriceChangedSinceRead = true; priceChanges++;
                }
                // Profiles that would show this listing: a full match, or an unverified one when
                // the profile asks to be notified of those.
                var matching = profiles.Where(p =>
                { var m = Matcher.Evaluate(p, l); return m.Kind == MatchKind.Matched || (p.NotifyUnverified && m.Kind == MatchKind.Unverified); }).ToArray();
                PutListing(l);
                // The row of the offer's old key gives way to the new one and hands it its price
                // history, so a later scan cannot find the stale row first.
                if (previous is not null && previous.Key != l.Key)
                {
                    Execute("UPDATE prices SET listing=$new WHERE listing=$old", ("$new", l.Key), ("$old", previous.Key));
                    Execute("DELETE FROM listings WHERE id=$old", ("$old", previous.Key));
                }
                // Only enabled profiles are re-evaluated; match rows for disabled profiles keep
                // their last result.
                foreach (var profile in profiles) PutMatch(profile, l);
                long priceRowId = 0;
                // A history row is added for a new offer or any change in price, currency or kind.
                // priceRowId stays 0 when no row is added.
                if (previous is null || l.Price != previous.Price || l.Currency != previous.Currency || l.PriceKind != previous.PriceKind)
                {
                    Execute("INSERT INTO prices(listing,price,currency,kind,at) VALUES($l,$p,$c,$k,$t)", ("$l", l.Key), ("$p", l.Price?.ToString(CultureInfo.InvariantCulture)), ("$c", l.Currency), ("$k", l.PriceKind), ("$t", time.ToString("O")));
                    priceRowId = Convert.ToInt64(Scalar("SELECT last_insert_rowid()"));
                }
                if (matching.Length > 0 && !l.Hidden && l.InactiveAt is null)
                {
                    // Offers already in known for this vehicle (including earlier ones from this
                    // batch, added below) are checked, so each vehicle raises at most one new
                    // notice and is counted once.
                    bool visibleAlreadyKnown = known.Where(k => k.VehicleId == l.VehicleId).Any(k => profiles.Any(p => { var r = Matcher.Evaluate(p, k); return r.Kind == MatchKind.Matched || (p.NotifyUnverified && r.Kind == MatchKind.Unverified); }));
                    if (!visibleAlreadyKnown) notices++;
                    // The "Do weryfikacji" prefix is used only when every matching profile sees
                    // the listing as unverified.
                    string names = string.Join(", ", matching.Select(p => p.Name)), prefix = matching.All(p => Matcher.Evaluate(p, l).Kind == MatchKind.Unverified) ? "Do weryfikacji · " : "";
                    // On a source's first scan matches are counted but no per-offer notices are
                    // raised; the baseline notice below summarizes them.
                    if (!visibleAlreadyKnown && state.Initialized)
                        AddNotice(new Notice("new:" + l.VehicleId, prefix + l.Title + " · " + l.PriceText, $"{l.Parameters}\n{l.Source} · {names}", l.Url, time));
                    // Price notices need a gross price or a matching profile that accepts
                    // unverified data, then PLN only; drops always qualify, rises only when
                    // PriceIncreases is set.
                    if (priceChanged && (l.PriceKind == "gross" || matching.Any(p => p.NotifyUnverified)))
                    {
                        if (l.Currency == "PLN" && (l.Price < oldPrice || settings.PriceIncreases))
                        {
                            decimal movement = Math.Abs(l.Price.Value - oldPrice.Value);
                            // Example: 50,000 to 47,500 moves 2,500, which is 5 percent; with a 5
                            // percent threshold the notice is added. An old price of 0 in percent
                            // mode gives MaxValue and always passes.
                            decimal changeSize = settings.ThresholdPercent ? (oldPrice == 0 ? decimal.MaxValue : movement / oldPrice.Value * 100) : movement;
                            // A price change always wrote a history row above, so the key carries
                            // that row's id and each change gets its own notice.
                            if (changeSize >= settings.PriceThreshold)
                            AddNotice(new Notice($"price:{l.Key}:{priceRowId}", prefix + (l.Price < oldPrice ? "Spadek ceny: " : "Wzrost ceny: ") + l.Title, $"{oldPrice:N0} → {l.PriceText}\n{l.Source} · {names}", l.Url, time));
                        }
                    }
                }
                // Keeps known current so later listings in the same batch compare against this
                // one.
                if (previous is not null) known.Remove(previous);
                known.Add(l);
            }
            // The first scan of a source leaves one baseline notice; later scans with no new
            // matches leave one only when NotifyEmpty is set, keyed by Unix seconds.
            if (!state.Initialized) AddNotice(new Notice("baseline:" + state.Key, "Pierwsze sprawdzenie: " + origin.Name, $"Zapisano {notices} dopasowań z {source}. " + result.Message, "", time));
            else if (notices == 0 && settings.NotifyEmpty) AddNotice(new Notice("empty:" + state.Key + ":" + time.ToUnixTimeSeconds(), "Brak nowych dopasowań", origin.Name + " · " + source + ". " + result.Message, "", time));
            // A successful ingest clears failures and setup flags; LastSuccess moves only for a
            // complete scan, and the next try is one interval from now.
            state.Initialized = true; state.Failures = 0; state.ConfigurationRequired = false; state.LocalSetupFailure = false; state.LastSuccess = result.Complete ? time : state.LastSuccess; state.LastScanAt = time; state.NextTry = time.AddMinutes(settings.IntervalMinutes); state.Status = result.Message;
            var matches = result.Listings.DistinctBy(l => l.Key).Select(l => Matcher.Evaluate(origin, l).Kind).ToList();
            state.Status += $" Dla profilu: {matches.Count(k => k == MatchKind.Matched)} z pełnymi danymi, {matches.Count(k => k == MatchKind.Unverified)} z brakującymi danymi, {matches.Count(k => k == MatchKind.Rejected)} odrzuconych.";
            Put("states", state.Key, state);
            AddScan(source, origin.Name, result.Complete, result.Listings.Count, state.Status);
            t.Commit();
            // Events fire after the commit, one per detected price change.
            for (int i = 0; i < priceChanges; i++) TrackProduct("price_change_detected");
            return notices;
        }
    }

    public void AddScan(string source, string profile, bool complete, int count, string message)
    {
        lock (gate) Execute("INSERT INTO scans(at,source,profile,complete,count,message) VALUES($t,$s,$p,$c,$n,$m)",
            ("$t", DateTimeOffset.UtcNow.ToString("O")), ("$s", source), ("$p", profile), ("$c", complete ? 1 : 0), ("$n", count), ("$m", message));
    }

    /// <summary>
    /// INSERT OR IGNORE keeps an existing notice's data and delivery state when the key repeats.
    /// </summary>
    void AddNotice(Notice n) => Execute("INSERT OR IGNORE INTO notices(id,data) VALUES($id,$d)", ("$id", n.Key), ("$d", Json.Write(n)));
    /// <summary>
    /// Undelivered notices in insertion order.
    /// </summary>
    public List<Notice> Pending() { lock (gate) { var result = new List<Notice>(); using var command = Command("SELECT data FROM notices WHERE delivery='pending' ORDER BY rowid"); using var r = command.ExecuteReader(); while (r.Read()) result.Add(Json.Read<Notice>(r.GetString(0))); return result; } }
    /// <summary>
    /// Any value other than 'pending' removes the notice from Pending.
    /// </summary>
    public void Delivery(string key, string state) { lock (gate) Execute("UPDATE notices SET delivery=$s WHERE id=$id", ("$s", state), ("$id", key)); }
    public string History(string key)
    {
        lock (gate)
        {
            // Newest first; times are shown in local time and a missing price as "?".
            var rows = new List<string>(); using var command = Command("SELECT at,price,currency,kind FROM prices WHERE listing=$id ORDER BY id DESC", ("$id", key));
            using var r = command.ExecuteReader();
            while (r.Read()) rows.Add($"{DateTimeOffset.Parse(r.GetString(0)).ToLocalTime():g} · {(r.IsDBNull(1)?"?":r.GetString(1))} {r.GetString(2)} · {r.GetString(3)}");
            return string.Join(Environment.NewLine, rows);
        }
    }
    public string Diagnostics()
    {
        lock (gate)
        {
            // The latest 100 scans: a complete scan is "pełny", an incomplete one with offers
            // "częściowy", otherwise "niepełny / błąd".
            var rows = new List<string>(); using var command = Command("SELECT at,source,profile,complete,count,message FROM scans ORDER BY id DESC LIMIT 100");
            using var r = command.ExecuteReader(); while (r.Read()) rows.Add($"{DateTimeOffset.Parse(r.GetString(0)).ToLocalTime():g} | {r.GetString(1)} | {r.GetString(2)} | {(r.GetInt32(3) == 1 ? "pełny" : r.GetInt32(4) > 0 ? "częściowy" : "niepełny / błąd")} | {r.GetInt32(4)} ofert | {r.GetString(5)}");
            return string.Join(Environment.NewLine, rows);
        }
    }
    public void Merge(string keep, string other)
    {
        // Both groups move to keep and are marked manual, which stops MatchIdentity from splitting
        // them by VIN later.
        lock (gate) { using var t = db.BeginTransaction(); foreach (var l in Listings().Where(l => l.VehicleId == other || l.VehicleId == keep)) { l.VehicleId = keep; l.ManualIdentity = true; PutListing(l); } t.Commit(); }
    }
    public void Split(string listingKey)
    {
        // Single throws when the key is absent; the offer gets a fresh random vehicle id marked
        // manual.
        lock (gate) { var l = Listings().Single(x => x.Key == listingKey); l.VehicleId = Guid.NewGuid().ToString("N"); l.ManualIdentity = true; PutListing(l); }
    }
    public void Backup(string path)
    {
        lock (gate)
        {
            // Copies the whole database to the file at path using SQLite's online backup, under
            // the lock so no write runs meanwhile.
            using var target = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path }.ToString()); target.Open(); db.BackupDatabase(target);
        }
    }
    public void ImportProfiles(IEnumerable<SearchProfile> profiles)
    {
        // All profiles are validated before anything is written, so one invalid profile leaves the
        // import empty; fresh ids mean imports never overwrite existing profiles.
        var list = profiles.ToList(); foreach (var p in list) p.Validate();
        lock (gate) { using var t = db.BeginTransaction(); foreach (var p in list) { p.Id = Guid.NewGuid().ToString("N"); Put("profiles", p.Id, p); foreach (var l in Listings()) PutMatch(p, l); } t.Commit(); }
    }
    public void Dispose() { lock(gate) db.Dispose(); }

    void GroupExistingListings()
    {
        // Listings are visited oldest first; a vehicle id already visited is not used again as a
        // starting point.
        using var transaction = db.BeginTransaction(); var all = Listings(); var done = new HashSet<string>();
        foreach (var l in all.OrderBy(l => l.FirstSeen).ThenBy(l => l.Key, StringComparer.Ordinal))
        {
            if (!done.Add(l.VehicleId)) continue;
            var related = DuplicateMatcher.Related(l, all); if (related.Length > 0) MergeAutomatic(related, all);
        }
        transaction.Commit();
    }

    /// <summary>
    /// Copies identity, user flags and grouping evidence from the predecessor. Without a manual
    /// identity, a VIN that conflicts with another offer of the same vehicle splits this offer onto
    /// a new vehicle id, before related offers are looked up and merged.
    /// </summary>
    void MatchIdentity(Listing l, Listing previous, List<Listing> known)
    {
        if (previous is not null)
        {
            l.VehicleId = previous.VehicleId; l.ManualIdentity = previous.ManualIdentity;
            l.Favorite = previous.Favorite; l.Hidden = previous.Hidden; l.Read = previous.Read; l.PriceChangedSinceRead = previous.PriceChangedSinceRead;
            l.GroupingEvidence = previous.GroupingEvidence;
            if (!l.ManualIdentity && Normalize.Vin(l.Vin) is { } vin && known.Any(k => k.Key != previous.Key && k.VehicleId == l.VehicleId && Normalize.Vin(k.Vin) is { } oldVin && oldVin != vin)) l.VehicleId = Guid.NewGuid().ToString("N");
        }
        var related = DuplicateMatcher.Related(l, known.Where(k => k.Key != previous?.Key).Append(l));
        if (related.Length == 0) return;
        var previousOffers = related.Where(k => k != l).ToArray();
        // A brand-new offer joining an existing vehicle starts read only if every related offer
        // was already read.
        if (previous is null) l.Read = previousOffers.All(k => k.Read);
        MergeAutomatic(related, known);
    }

    void MergeAutomatic(Listing[] related, List<Listing> known)
    {
        // The group takes the vehicle id of its oldest offer by FirstSeen, then key, so the result
        // does not depend on visit order.
        string id = related.OrderBy(l => l.FirstSeen).ThenBy(l => l.Key, StringComparer.Ordinal).First().VehicleId;
        var oldIds = related.Select(l => l.VehicleId).ToHashSet();
        // Compares every pair once: three related offers give three comparisons.
        var evidence = related.SelectMany((a, i) => related.Skip(i + 1).Select(b => DuplicateMatcher.Compare(a, b))).ToArray();
        // Order of strength is Parameters, then Vin, then Link. Once Parameters is present
        // it stays.
        var merged = related.Any(l => l.GroupingEvidence == DuplicateEvidence.Parameters) || evidence.Contains(DuplicateEvidence.Parameters) ? DuplicateEvidence.Parameters : evidence.Contains(DuplicateEvidence.Vin) ? DuplicateEvidence.Vin : DuplicateEvidence.Link;
        // A vehicle is favorite or hidden if any of its merged offers was.
        bool favorite = related.Any(l => l.Favorite), hidden = related.Any(l => l.Hidden);
        foreach (var l in related.Concat(known.Where(k => oldIds.Contains(k.VehicleId))).Distinct())
        {
            l.VehicleId = id; l.Favorite = favorite; l.Hidden = hidden; l.GroupingEvidence = merged;
            // Only rows already in known are written here; a new incoming offer is saved
            // afterwards by Ingest.
            if (known.Contains(l)) PutListing(l);
        }
        // Of the pending new-offer notices for the merged vehicle ids, only the oldest is kept.
        foreach (var n in Pending().Where(n => oldIds.Contains(n.Key.StartsWith("new:") ? n.Key[4..] : "")).OrderBy(n => n.Created).Skip(1).ToArray())
            Execute("DELETE FROM notices WHERE id=$id", ("$id", n.Key));
    }

    public void ApplyInspection(ListingInspection result, AppSettings settings)
    {
        lock (gate)
        {
            // A result for a deleted listing, or one whose URL has since changed, is ignored.
            var all = Listings(); var old = all.FirstOrDefault(c => c.Key == result.Key);
            if (old is null || !ListingMaintenance.SameUrl(old.Url, result.Url)) return;
            // Edits go to a copy so old stays as it was for lookups and as the predecessor passed
            // to MatchIdentity.
            var l = Json.Copy(old);
            using var transaction = db.BeginTransaction();
            // Only results newer than the last VIN check count; a found VIN fills only an empty
            // VIN, then identity is rechecked.
            if (settings.RevealListingVin && result.VinAttempted && (l.VinCheckedAt is null || result.At > l.VinCheckedAt))
            {
                l.VinCheckedAt = result.At;
                if (Normalize.Vin(l.Vin) is null && Normalize.Vin(result.Vin) is { } vin)
                {
                    l.Vin = vin;
                    MatchIdentity(l, old, all);
                }
            }
            // Active resets the missing count; Ended marks inactive keeping the first time.
            // Missing counts checks at least 30 minutes apart: missing at 10:00 sets 1, 10:10 is
            // not counted, 10:40 makes 2 and is 40 minutes after the first, so the offer becomes
            // inactive at 10:40.
            if (settings.CheckInactiveOffers && (l.AvailabilityCheckedAt is null || result.At > l.AvailabilityCheckedAt))
            {
                var previousCheck = l.AvailabilityCheckedAt; l.AvailabilityCheckedAt = result.At;
                if (result.Availability == ListingAvailability.Active) { l.MissingChecks = 0; l.FirstMissingAt = l.InactiveAt = null; l.AvailabilityReason = result.Reason; }
                else if (result.Availability == ListingAvailability.Ended) { l.InactiveAt ??= result.At; l.AvailabilityReason = result.Reason; }
                else if (result.Availability == ListingAvailability.Missing)
                {
                    if (l.FirstMissingAt is null) { l.FirstMissingAt = result.At; l.MissingChecks = 1; }
                    else if (!(previousCheck is not null && result.At - previousCheck < TimeSpan.FromMinutes(30))) l.MissingChecks++;
                    if (l.MissingChecks >= 2 && result.At - l.FirstMissingAt >= TimeSpan.FromMinutes(30)) { l.InactiveAt ??= result.At; l.AvailabilityReason = "Dwukrotnie potwierdzono brak strony (404/410). Nie jest to potwierdzenie sprzedaży."; }
                }
            }
            PutListing(l);
            // Once inactive, pending notices pointing at the offer's URL are dropped.
            if (l.InactiveAt is not null)
                foreach (var n in Pending().Where(n => n.Url == l.Url))
                    Execute("DELETE FROM notices WHERE id=$id", ("$id", n.Key));
            transaction.Commit();
        }
    }

    static void KeepInspection(Listing incoming, Listing previous)
    {
        if (previous is null) return;
        // Scans carry no inspection data, so these fields come from the predecessor; only the VIN
        // keeps the incoming value when one is present.
        incoming.Vin ??= previous.Vin; incoming.VinCheckedAt = previous.VinCheckedAt;
        incoming.AvailabilityCheckedAt = previous.AvailabilityCheckedAt; incoming.FirstMissingAt = previous.FirstMissingAt;
        incoming.MissingChecks = previous.MissingChecks; incoming.InactiveAt = previous.InactiveAt; incoming.AvailabilityReason = previous.AvailabilityReason;
    }

    void InitializeVinReports() => Execute("CREATE TABLE IF NOT EXISTS vin_reports(id TEXT PRIMARY KEY, data TEXT NOT NULL)");
    /// <summary>
    /// Newest reports first.
    /// </summary>
    public List<VinReport> VinReports() { lock (gate) return ReadAll<VinReport>("vin_reports").OrderByDescending(r => r.RetrievedAt).ToList(); }
    public void SaveVinReport(VinReport report)
    {
        // Single throws for an unknown provider id. The report is rejected unless its VIN is
        // already in the form Validate returns, the provider accepts the source URL, the export
        // stays within 200,000 characters, and it has fields or text.
        string vin = VinDecoding.Validate(report.Vin); var provider = VinDecoding.Providers.Single(p => p.Id == report.ProviderId);
        if (vin != report.Vin || !provider.Allows(report.SourceUrl) || report.ExportText().Length > 200_000 || (report.Fields.Count == 0 && string.IsNullOrWhiteSpace(report.Text))) throw new ArgumentException("Nieprawidłowy raport VIN.");
        lock (gate) Put("vin_reports", report.Id, report);
    }
    public void DeleteVinReport(string id) { lock (gate) Execute("DELETE FROM vin_reports WHERE id=$id", ("$id", id)); }
}
