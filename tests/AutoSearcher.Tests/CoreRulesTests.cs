/*
 * Tests the core rules through Matcher, Normalize, AppSettings, Store, OfferView, ListingInspector
 * and VinDecoding. Listings come from the Car builder and are adjusted per case by a callback.
 * Store tests open a fresh store from PortalScanTests.NewStore and feed listings through Ingest,
 * keying the per-source state as profile id + ":" + source. Portal traffic goes to two fakes: an
 * HTTP handler that serves fixed pages, and a browser whose every read fails with HTTP 410.
 */
using System.Net;
using AutoSearcher.Core;

namespace AutoSearcher.Tests;

public class CoreRulesTests
{
    /// <summary>
    /// Builds a full Ford Focus listing whose Url ends in the id. Damaged, Vin and coordinates are
    /// not set here, so checks that need them see unknown values. The callback runs last, so its
    /// changes override these defaults.
    /// </summary>
    static Listing Car(string source, string id, Action<Listing>? set = null)
    {
        var l = new Listing { Source = source, SourceId = id, Url = $"https://autoplac.pl/oferta/{id}", Title = "Ford Focus 1.5 EcoBoost", Make = "Ford", Model = "Focus",
            Year = 2019, Price = 45000, PriceKind = "gross", Mileage = 123456, Power = 150, Capacity = 1499, Gearbox = "Manualna", Fuel = "Benzyna", Body = "Kombi", City = "Wrocław" };
        set?.Invoke(l); return l;
    }

    [Fact]
    public void MatcherRejectsKnownValuesOutsideFiltersAndLeavesMissingOnesUnverified()
    {
        // Price has only a 50000 ceiling and Year only a 2018 floor. Damaged = false asks for
        // proof that the car is undamaged.
        var profile = new SearchProfile { Make = "Ford", Model = "Focus", Price = new(null, 50000), Year = new(2018), Gearboxes = ["Manualna"], Damaged = false };
        // The base car fits every filter it states a value for but says nothing about damage, so
        // the result is Unverified, not Matched.
        Assert.Equal(MatchKind.Unverified, Matcher.Evaluate(profile, Car("Autoplac", "1")).Kind);
        Assert.Equal(MatchKind.Matched, Matcher.Evaluate(profile, Car("Autoplac", "1", l => l.Damaged = false)).Kind);
        // 55000 is above the 50000 ceiling. That known breach rejects the car even though the
        // gearbox is now unknown, and the reason is expected to name "cena".
        var rejected = Matcher.Evaluate(profile, Car("Autoplac", "1", l => { l.Price = 55000; l.Gearbox = null; }));
        Assert.Equal(MatchKind.Rejected, rejected.Kind);
        Assert.Contains("cena", rejected.Reason);
        // A known model that differs from the profile's model is a rejection, not an open
        // question.
        Assert.Equal(MatchKind.Rejected, Matcher.Evaluate(profile, Car("Autoplac", "1", l => l.Model = "Mondeo")).Kind);
        // Without make and model fields the title decides; a foreign price is not compared.
        var card = Car("Marketplace", "2", l => { l.Make = l.Model = null; l.Damaged = false; });
        Assert.Equal(MatchKind.Matched, Matcher.Evaluate(profile, card).Kind);
        // A price in EUR cannot be checked against the złoty range, so the car drops back to
        // Unverified.
        card.Currency = "EUR";
        Assert.Equal(MatchKind.Unverified, Matcher.Evaluate(profile, card).Kind);
    }

    [Fact]
    public void MatcherChecksRadiusFromListingPointOrTown()
    {
        var profile = new SearchProfile { City = "Wrocław", RadiusKm = 50, CenterLatitude = 51.11, CenterLongitude = 17.03 };
        Assert.Equal(MatchKind.Matched, Matcher.Evaluate(profile, Car("Autoplac", "1")).Kind);
        Assert.Equal(MatchKind.Rejected, Matcher.Evaluate(profile, Car("Autoplac", "1", l => l.City = "Opole")).Kind);
        // The listing's own coordinates win over its town. 51.2, 17.1 lies about 0.09° north and
        // 0.07° east of the centre, roughly 11 km, so it is inside 50 km even though Opole alone
        // was rejected.
        Assert.Equal(MatchKind.Matched, Matcher.Evaluate(profile, Car("Autoplac", "1", l => { l.City = "Opole"; l.Latitude = 51.2; l.Longitude = 17.1; })).Kind);
        // With neither a town nor coordinates, the distance cannot be checked.
        Assert.Equal(MatchKind.Unverified, Matcher.Evaluate(profile, Car("Autoplac", "1", l => l.City = null)).Kind);
        var townOnly = new SearchProfile { City = "Wrocław" };
        // Without a radius, a listing in a different named town is rejected.
        Assert.Equal(MatchKind.Rejected, Matcher.Evaluate(townOnly, Car("Autoplac", "1", l => l.City = "Legnica")).Kind);
    }

    [Fact]
    public void NormalizeBringsPortalValuesToOneForm()
    {
        // Text lowercases, strips Polish diacritics and punctuation, turns hyphens into spaces and
        // collapses runs of spaces.
        Assert.Equal("mercedes benz klasa c", Normalize.Text(" Mercedes-Benz  Klasa C!"));
        Assert.Equal("ogloszenie nie jest juz dostepne", Normalize.Text("Ogłoszenie nie jest już dostępne."));
        // Number skips grouping spaces and trailing units, reads a comma as the decimal point, and
        // gives null when there are no digits.
        Assert.Equal(1499m, Normalize.Number("1 499 cm3"));
        Assert.Equal(51.25m, Normalize.Number("51,25"));
        Assert.Null(Normalize.Number("brak"));
        Assert.Equal("WF0XXXGCDXKA12345", Normalize.Vin(" wf0xxxgcdxka12345 "));
        // The last character is the letter O, which the VIN standard excludes, so Vin yields null.
        Assert.Null(Normalize.Vin("WF0XXXGCDXKA1234O"));
        Assert.Equal("https://www.olx.pl/d/oferta/a-IDx.html", Normalize.CanonicalUrl("https://www.olx.pl/d/oferta/a-IDx.html?reason=ad#photo"));
        // Gearbox, Fuel and Body map English and Polish labels to one Polish form. A body with no
        // mapping, such as Pick-up, becomes null.
        Assert.Equal(["Automatyczna", "Manualna"], new[] { Normalize.Gearbox("Automatic transmission"), Normalize.Gearbox("manualna") });
        Assert.Equal(["Benzyna + LPG", "Hybryda Plug-in", "Diesel", "Elektryczny", "Benzyna"], new[] { "Benzyna+LPG", "Plug-in hybrid", "Diesel", "Elektryczny", "Gasoline" }.Select(Normalize.Fuel));
        Assert.Equal(["Kombi", "SUV", "Kabriolet", null], new[] { "Station wagon", "SUV / Terenowe", "Cabrio", "Pick-up" }.Select(Normalize.Body));
    }

    [Fact]
    public void QuietHoursWrapMidnightAndEqualHoursMeanTheWholeDay()
    {
        // 22 to 7 wraps past midnight: 23:00 and 06:59 are quiet, but 07:00 is not, so the end
        // hour is exclusive.
        var s = new AppSettings { QuietEnabled = true, QuietFrom = 22, QuietTo = 7 };
        Assert.True(s.IsQuiet(new DateTime(2026, 1, 1, 23, 0, 0)) && s.IsQuiet(new DateTime(2026, 1, 1, 6, 59, 0)));
        Assert.False(s.IsQuiet(new DateTime(2026, 1, 1, 7, 0, 0)));
        s.QuietFrom = 8; s.QuietTo = 16;
        Assert.True(s.IsQuiet(new DateTime(2026, 1, 1, 8, 0, 0)));
        Assert.False(s.IsQuiet(new DateTime(2026, 1, 1, 16, 0, 0)));
        // Equal start and end hours mean the whole day, not an empty window.
        s.QuietTo = 8;
        Assert.True(s.IsQuiet(new DateTime(2026, 1, 1, 12, 0, 0)));
        s.QuietEnabled = false;
        Assert.False(s.IsQuiet(new DateTime(2026, 1, 1, 12, 0, 0)));
    }

    [Fact]
    public void StoreRefusesInvalidProfilesAndSettingsAndRaisesShortIntervals()
    {
        using var store = PortalScanTests.NewStore();
        // Each of these saves must throw ArgumentException: an unknown source, an OLX URL that
        // points to one offer rather than a search, a 30 km radius on a profile with no town, and
        // MaxPages of 11.
        Assert.Throws<ArgumentException>(() => store.SaveProfile(new SearchProfile { Sources = ["Allegro"] }));
        Assert.Throws<ArgumentException>(() => store.SaveProfile(new SearchProfile { OlxSearchUrl = "https://www.olx.pl/d/oferta/a-IDx.html" }));
        Assert.Throws<ArgumentException>(() => store.SaveProfile(new SearchProfile { RadiusKm = 30 }));
        Assert.Throws<ArgumentException>(() => store.SaveSettings(new AppSettings { MaxPages = 11 }));
        store.SaveProfile(new SearchProfile { Name = "OLX", Sources = ["OLX"], OlxSearchUrl = "https://www.olx.pl/motoryzacja/samochody/ford/" });
        var settings = store.Settings();
        // Settings were never saved, so these are the store's defaults. Under them OLX cannot be
        // scanned but OTOMOTO can.
        Assert.True(settings.FirstRun && !settings.ShowPhotoPreview && !settings.RevealListingVin && !settings.CheckInactiveOffers);
        Assert.Equal(30, settings.IntervalMinutes);
        Assert.False(PortalCatalog.CanScan("OLX", settings));
        Assert.True(PortalCatalog.CanScan("OTOMOTO", settings));
    }

    [Fact]
    public void ImportWritesNoProfileWhenOneIsInvalidAndAddsValidOnesUnderNewIds()
    {
        using var store = PortalScanTests.NewStore();
        var existing = new SearchProfile { Name = "Focus", Sources = ["OTOMOTO"] };
        store.SaveProfile(existing);
        // The second profile is invalid, so the import throws and the valid first profile is not
        // written either.
        Assert.Throws<ArgumentException>(() => store.ImportProfiles([new SearchProfile { Name = "Ceed", Sources = ["Autoplac"] }, new SearchProfile { Sources = ["Allegro"] }]));
        Assert.Single(store.Profiles());
        // Imported profiles get fresh ids, so the one carrying the existing id becomes a third
        // profile and does not overwrite "Focus".
        store.ImportProfiles([new SearchProfile { Id = existing.Id, Name = "Kopia", Sources = ["OTOMOTO"] }, new SearchProfile { Name = "Ceed", Sources = ["Autoplac"] }]);
        var profiles = store.Profiles();
        Assert.Equal(3, profiles.Select(p => p.Id).Distinct().Count());
        Assert.Equal("Focus", Assert.Single(profiles, p => p.Id == existing.Id).Name);
    }

    [Fact]
    public void BackupOpensAsAStoreWithTheSameListings()
    {
        using var store = PortalScanTests.NewStore();
        var p = new SearchProfile { Sources = ["Autoplac"] };
        store.SaveProfile(p);
        var car = Car("Autoplac", "1");
        store.Ingest([car], p, car.Source, new ScanResult([car], true, "Test"), store.State(p.Id + ":" + car.Source), store.Settings());
        string path = Path.Combine(Path.GetTempPath(), "as-backup-" + Guid.NewGuid().ToString("N") + ".db");
        store.Backup(path);
        using var copy = new Store(path);
        // The key and price of every listing must match, in order, between the store and its
        // reopened backup.
        Assert.Equal(store.Listings().Select(l => (l.Key, l.Price)), copy.Listings().Select(l => (l.Key, l.Price)));
    }

    [Fact]
    public void CopiesOfOneCarOnTwoPortalsBecomeOneOffer()
    {
        using var store = PortalScanTests.NewStore();
        var p = new SearchProfile { Sources = ["OTOMOTO", "Autoplac"] };
        store.SaveProfile(p);
        // The first two cars share one VIN on different portals. The third has no VIN and a
        // different mileage.
        foreach (var car in new[] { Car("Autoplac", "1", l => l.Vin = "WF0XXXGCDXKA12345"), Car("OTOMOTO", "9", l => { l.Vin = "WF0XXXGCDXKA12345"; l.Url = "https://www.otomoto.pl/osobowe/oferta/ford-ID9.html"; }), Car("Autoplac", "2", l => l.Mileage = 99999) })
            store.Ingest([car], p, car.Source, new ScanResult([car], true, "Test"), store.State(p.Id + ":" + car.Source), store.Settings());
        // Three listings become two offers. The grouped offer is led by the OTOMOTO copy, and each
        // copy gives the VIN as its evidence.
        var offers = OfferView.Build(store.Listings(), [p]);
        Assert.Equal(2, offers.Count);
        var grouped = Assert.Single(offers, o => o.Copies.Length == 2);
        Assert.Equal("OTOMOTO", grouped.Listing.Source);
        Assert.All(grouped.Copies, c => Assert.Equal(DuplicateEvidence.Vin, c.GroupingEvidence));
    }

    [Fact]
    public void OfferWhoseIdChangedKeepsOneRowWithItsPriceHistory()
    {
        using var store = PortalScanTests.NewStore();
        var p = new SearchProfile { Sources = ["Autoplac"] };
        store.SaveProfile(p);
        // The URL stays the same while the id moves from 1 to 1b and the price falls from 45000 to
        // 42000. The last round repeats 1b at 42000.
        foreach (var (id, price) in new[] { ("1", 45000), ("1b", 42000), ("1b", 42000) })
        {
            var car = Car("Autoplac", id, l => { l.Url = "https://autoplac.pl/oferta/1"; l.Price = price; });
            store.Ingest([car], p, car.Source, new ScanResult([car], true, "Test"), store.State(p.Id + ":" + car.Source), store.Settings());
        }
        // One row remains under the newest key, one pending entry has a "price:" key, and the
        // history has two lines for the three rounds.
        Assert.Equal("Autoplac:1b", Assert.Single(store.Listings()).Key);
        Assert.Single(store.Pending(), n => n.Key.StartsWith("price:"));
        Assert.Equal(2, store.History("Autoplac:1b").Split('\n').Length);
    }

    sealed class GoneBrowser : IPortalBrowser
    {
        public Task<BrowserDocument> ReadAsync(Uri url, int scrolls, CancellationToken ct) => throw new PortalException("Portal zwrócił HTTP 410.", null, 410);
    }

    sealed class EndedPage : HttpMessageHandler
    {
        /// <summary>
        /// robots.txt is empty. sprzedajemy.pl serves a Vehicle JSON-LD block with a VIN. Every
        /// other host serves an ended-offer heading with a VIN in the description.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(request.RequestUri!.AbsolutePath == "/robots.txt" ? "" : request.RequestUri.Host == "sprzedajemy.pl"
                ? "<script type=\"application/ld+json\">{\"@type\": \"Vehicle\", \"name\": \"Ford Focus\", \"url\": \"https://sprzedajemy.pl/ford-focus-nr3\", \"vehicleIdentificationNumber\": \"WF0XXXGCDXKA54321\"}</script>"
                : "<h1>Ogłoszenie nie jest już dostępne</h1><div data-testid=\"advert-description\">VIN: WF0XXXGCDXKA12345</div>") });
    }

    [Fact]
    public async Task InspectorReportsEndedMissingAndVin()
    {
        using var http = new PortalHttp(new EndedPage());
        var inspector = new ListingInspector(http, new GoneBrowser());
        // With the flag true, the Autoplac page read over HTTP gives Ended, the description's VIN,
        // and VinAttempted set.
        var ended = await inspector.Inspect(Car("Autoplac", "1"), true, CancellationToken.None);
        Assert.Equal((ListingAvailability.Ended, "WF0XXXGCDXKA12345", true), (ended.Availability, ended.Vin, ended.VinAttempted));
        // This read gets the browser's 410, so the result is Missing rather than Ended.
        var gone = await inspector.Inspect(Car("OLX", "2", l => l.Url = "https://www.olx.pl/d/oferta/a-ID2.html"), false, CancellationToken.None);
        Assert.Equal(ListingAvailability.Missing, gone.Availability);
        // A VIN that stands only in the offer's JSON-LD is read by the portal's detail parser.
        var structured = await inspector.Inspect(Car("Sprzedajemy", "3", l => l.Url = "https://sprzedajemy.pl/ford-focus-nr3"), true, CancellationToken.None);
        Assert.Equal((ListingAvailability.Active, "WF0XXXGCDXKA54321"), (structured.Availability, structured.Vin));
    }

    [Fact]
    public void NhtsaAnswerIsSavedListedAndLoadedBack()
    {
        const string vin = "WF0XXXGCDGK124567";
        string Answer(string values) => "{\"Count\": 1, \"Results\": [{" + values + ", \"VIN\": \"" + vin + "\"}]}";
        // The VIN goes in lowercase but is stored and compared in uppercase.
        var report = VinDecoding.ParseNhtsa(vin.ToLowerInvariant(), Answer("\"Make\": \"FORD\", \"ModelYear\": \"2016\", \"Model\": \"Focus\", \"BodyClass\": \"Hatchback\", \"ErrorCode\": \"0\", \"ErrorText\": \"\""));
        using var store = PortalScanTests.NewStore();
        store.SaveVinReport(report);
        var saved = Assert.Single(store.VinReports());
        // The stored report keeps provider id "nhtsa", the decoder URL for this VIN and the same
        // fields.
        Assert.Equal((vin, "nhtsa", VinDecoding.NhtsaUrl(vin)), (saved.Vin, saved.ProviderId, saved.SourceUrl));
        Assert.Equal(report.Fields, saved.Fields);
        Assert.Contains(new VinField("Dane NHTSA", "Model", "Focus"), saved.Fields);
        // A VIN the decoder does not know keeps its make and year but is marked partial; one without a make is refused.
        Assert.StartsWith("WYNIK CZĘŚCIOWY", VinDecoding.ParseNhtsa(vin, Answer("\"Make\": \"FORD\", \"ModelYear\": \"2016\", \"ErrorCode\": \"11\"")).Method);
        Assert.Throws<InvalidDataException>(() => VinDecoding.ParseNhtsa(vin, Answer("\"Make\": \"\", \"ErrorCode\": \"11\"")));
    }
}
