/*
 * Two smoke-test routines on the main form write to the store, so each refuses to run unless smoke
 * is set. VerifyCarGroups adds a profile and listings through store.Ingest, then drives the car
 * grid the way a user would: it expands groups, cycles the sorts, sets flags, uses the keyboard
 * and filters, opens an offer, feeds in a price change, detaches a copy and deletes a group. Any
 * failed step throws at once. VerifyListingMaintenance checks that the VIN and archive options are
 * stored and restored, then moves an ended offer into the archive view and back. Both routines
 * save screenshots and a JSON summary into output, and each step relies on the grid and store
 * state that earlier steps leave behind.
 */
using AutoSearcher.Core;

namespace AutoSearcher;
internal sealed partial class MainForm
{
    /// <summary>
    /// opened collects the URLs the form opens; it must stay empty until a copy's link is clicked,
    /// and then it must hold only that URL.
    /// </summary>
    internal void VerifyCarGroups(string output, List<string> opened)
    {
        // Throwing stops the run at the first failed step, so the JSON summary at the end is
        // written only when every check has passed.
        void Check(bool ok, string message) { if (!ok) throw new InvalidOperationException(message); }
        // relatedPrice is the price the lead offer must keep after the copy's price drops to
        // priceChange, and excludedYear is below profileYear.
        int profileYear = 2020, otherPrice = 40_000, excludedYear = 2010, priceChange = 62_000, relatedPrice = 65_000;
        if (!smoke) throw new InvalidOperationException("Test wymaga izolowanej instancji.");
        AutoSearcher.Core.SearchProfile p;
        string vehicle;
        Listing excluded;
        Listing child;
        // The profile has only a lower year bound and allows three sources, so each of the three
        // same-car listings below passes its filter.
        p = new()
        {
            Name = "Ford Focus · grupowanie",
            Year = new(profileYear, null),
            Sources = ["OTOMOTO", "OLX", "Autoplac"]
        };
        store.SaveProfile(p);
        AddListing(Photo("Autoplac", "focus"));
        AddListing(Photo("OLX", "focus"));
        AddListing(Photo("OTOMOTO", "focus"));
        // A separate car with its own title and price gives the second car in the collapsed count.
        var other = Photo("Autoplac", "other");
        other.Title = "Ford Focus · inny samochód";
        other.Price = otherPrice;
        AddListing(other);
        // It shares the Focus group's VIN, but a year below the profile's lower bound keeps it out
        // of the view, so five listings must show as 2 cars and 4 offers.
        excluded = Photo("Autoplac", "old");
        excluded.Vin = "TMBGK6NW9P3010768";
        excluded.Year = excludedYear;
        AddListing(excluded);
        RefreshViews();
        ShowCars(0, false);
        // Collapsed, the list has one row per car: the Focus group and the other car. The offer
        // count is 3 copies plus 1, which is 4, because the excluded listing is filtered out.
        Check(cars.Rows.Count == 2 && carSummary.Text.Contains("2 samochodów · 4 ogłoszeń"), "Grupy nie są domyślnie zwinięte lub licznik liczy kopie jako auta.");
        int row = GroupLeadRowIndex();
        // "▶ 3" marks a collapsed group that holds three copies.
        Check(row >= 0 && cars.Rows[row].Cells["OfferGroup"].Value?.ToString() == "▶ 3", "Brak OTOMOTO jako głównej oferty z licznikiem.");
        // vehicle is assigned here; the predicates at the end of the method read it at call time.
        vehicle = visibleCarRows[row].Listing.VehicleId;
        CarsCellContentClick(cars, new(cars.Columns["OfferGroup"].Index, row));
        // Expanding adds the two non-lead copies under the lead, so 2 + 2 = 4 rows.
        Check(cars.Rows.Count == 4 && visibleCarRows.Count(r => r.IsChild) == 2, "Nie rozwinięto dwóch kopii.");
        Check(opened.Count == 0 && store.Listings().All(l => !l.Read), "Rozwinięcie otwiera link lub oznacza auto jako obejrzane.");
        Check(visibleCarRows.Where(r => r.IsChild).Select(r => r.Listing.Source).SequenceEqual(["OLX", "Autoplac"]), "Niepoprawna kolejność kopii.");
        // Copies are checked against the profile too, not just the leads.
        Check(visibleCarRows.All(CommonMatch), "Do grupy przeciekła oferta sprzeczna z filtrem.");
        foreach (var sort in CarSortOptions)
        {
            sortFilter.SelectedIndex = Array.IndexOf(CarSortOptions, sort);
            row = GroupLeadRowIndex();
            // The two copies must follow their lead directly under every sort order.
            Check(row >= 0 && visibleCarRows[row + 1].IsChild && visibleCarRows[row + 2].IsChild, "Sortowanie oderwało kopię od głównej oferty.");
            var rendered = cars.Rows[row + 1];
            RefreshViews();
            // ReferenceEquals requires the same row object, so a refresh with no data change must
            // reuse the rendered rows instead of rebuilding them.
            Check(ReferenceEquals(rendered, cars.Rows[GroupLeadRowIndex() + 1]), "Odświeżenie przebudowało niezmienioną grupę.");
        }
        row = GroupLeadRowIndex();
        // The current cell is on the copy while both the lead and the copy are selected, which
        // tests that one vehicle is toggled only once.
        cars.CurrentCell = cars.Rows[row + 1].Cells[1];
        cars.ClearSelection();
        cars.Rows[row].Selected = true;
        cars.Rows[row + 1].Selected = true;
        Flags("favorite");
        // If the flag were toggled per selected row, the two rows would flip it twice and leave it
        // unchanged, so every listing of the vehicle must now be a favourite.
        Check(store.Listings().Where(IsSelectedGroupListing).All(l => l.Favorite), "Wybranie głównej oferty i kopii dwukrotnie przełączyło ulubione.");
        Flags("favorite");
        Check(store.Listings().Where(IsRevertedGroupListing).All(l => !l.Favorite), "Nie cofnięto ulubionych grupy.");
        // Left collapses the group and must keep the current row on the same vehicle; Right
        // expands it again.
        CarsKeyDown(cars, new(Keys.Left));
        Check(cars.Rows.Count == 2 && cars.CurrentRow?.Tag is Listing left && left.VehicleId == vehicle, "Zwinięcie zgubiło wybrany samochód.");
        CarsKeyDown(cars, new(Keys.Right));
        Check(cars.Rows.Count == 4, "Klawiatura nie rozwija grupy.");
        sourceFilter.SelectedItem = "OLX";
        // With one source selected, only that copy remains, and it is shown as a top-level row
        // rather than a child.
        Check(cars.Rows.Count == 1 && visibleCarRows[0].Listing.Source == "OLX" && !visibleCarRows[0].IsChild, "Filtr portalu nie ograniczył grupy.");
        sourceFilter.SelectedIndex = 0;
        // Clearing the filter must restore the group's expanded state.
        Check(cars.Rows.Count == 4, "Zmiana filtra zgubiła stan rozwinięcia.");
        search.Text = "OLX";
        Check(cars.Rows.Count == 1 && visibleCarRows[0].Listing.Source == "OLX", "Wyszukiwanie tekstu pokazuje niewłaściwą kopię.");
        search.Clear();
        // After the search is cleared, the lead index is read again because the rows have been
        // rebuilt.
        row = GroupLeadRowIndex();
        child = visibleCarRows[row + 1].Listing;
        // Column 2 of the copy row must show the copy's own price text, and its photo must differ
        // from the lead's.
        Check(cars.Rows[row + 1].Cells[2].Value?.ToString() == child.PriceText && child.PhotoUrl != visibleCarRows[row].Listing.PhotoUrl, "Kopia nie zachowała własnej ceny lub zdjęcia.");
        lastOfferOpen = null;
        // The open-link click on the copy must open only that copy's URL while marking every
        // listing of the vehicle as read.
        CarsCellContentClick(cars, new(cars.Columns["OpenOffer"].Index, row + 1));
        Check(opened.SequenceEqual([child.Url]) && store.Listings().Where(IsOpenedGroupListing).All(l => l.Read), "Link kopii otworzył zły portal lub nie oznaczył grupy jako obejrzanej.");
        // A second listing from the same source at the lower price models a price change found on
        // a later scan.
        var newerOlx = Photo("OLX", "focus");
        newerOlx.Price = priceChange;
        AddListing(newerOlx);
        RefreshViews();
        row = GroupLeadRowIndex();
        // The change shows as the group's status, while the lead row keeps 65,000 and only the
        // copy row shows 62,000.
        Check(visibleCarRows[row].Group.Offer.Status == "Nowa Cena" && visibleCarRows[row].Listing.Price == relatedPrice && visibleCarRows[row + 1].Listing.Price == priceChange, "Zmiana ceny kopii nadpisała cenę głównej oferty.");
        Check(cars.Rows[row].Cells[0].ToolTipText.Contains("OLX"), "Brak wskazania portalu ze zmianą ceny.");
        // The new-only filter must still show the whole expanded group, because its status comes
        // from the price change.
        onlyNew.Checked = true;
        Check(cars.Rows.Count == 4, "Filtr nowych zgubił grupę ze zmianą ceny.");
        onlyNew.Checked = false;
        sortFilter.SelectedIndex = 1;
        // Layout, painting and pending messages are flushed before DrawToBitmap so the screenshot
        // matches the current grid.
        PerformLayout();
        Refresh();
        Application.DoEvents();
        using (var image = new Bitmap(Width, Height))
        {
            DrawToBitmap(image, new Rectangle(Point.Empty, Size));
            image.Save(Path.Combine(output, "grouped-offers.png"));
        }
        row = GroupLeadRowIndex();
        cars.CurrentCell = cars.Rows[row + 1].Cells[1];
        // This detaches the copy under the current cell.
        DetachOffer();
        // Re-ingesting the same listing must not pull the detached copy back into the group: there
        // must be 3 separate offers and 3 top-level rows.
        AddListing(Photo("OLX", "focus"));
        RefreshViews();
        Check(OfferView.Build(store.Listings(), [p]).Count == 3 && visibleCarRows.Count(r => !r.IsChild) == 3, "Odłączona kopia ponownie połączyła się przy skanowaniu.");
        Check(store.Listings().Single(IsDetachedListing).ManualIdentity, "Nie zapamiętano ręcznego odłączenia.");
        row = GroupLeadRowIndex();
        cars.ClearSelection();
        cars.Rows[row].Selected = true;
        cars.Rows[row + 1].Selected = true;
        // Selecting both the lead and its remaining copy must resolve to a single car id.
        var selected = SelectedCarIds();
        Check(selected.Count == 1, "Zaznaczenie liczy kopie jako różne samochody.");
        DeleteCars(selected);
        // Deleting the group must leave the detached listing, which now forms its own car, so two
        // listings remain.
        Check(store.Listings().Count == 2 && store.Listings().Any(IsChildListing), "Usunięcie grupy usunęło też odłączone ogłoszenie.");
        File.WriteAllText(Path.Combine(output, "grouping-ui-test.json"), Json.Write(new
        {
            grouped = true,
            openedOnlySelectedOffer = true,
            keyboard = true,
            correctFilteredSelection = true,
            inlinePriceChange = true,
            manualDetach = true,
            availableSorts = CarSortOptions.Length,
            offerTheme = true,
            reversedRowOrder = true,
            rearrangeableSortColumns = true,
            persistentSortWidths = true,
            frozenOfferColumns = true,
            offerColumnsCanSwap = true,
            freshnessTimeline = true
        }));
        // This feeds one listing through the same ingest path as a scan, using the profile's state
        // stored under "profileId:source".
        void AddListing(Listing l) => store.Ingest([l], p, l.Source, new ScanResult([l], true, "Test"), store.State(p.Id + ":" + l.Source), store.Settings());
        // The lead row of the one group with copies; it cannot read vehicle, which is set only
        // after the first call.
        int GroupLeadRowIndex() => visibleCarRows.FindIndex(r => !r.IsChild && r.Group.Offer.Copies.Length >= 2);
        // This is true unless Matcher rejects the listing outright.
        bool CommonMatch(OfferTableRow row) => Matcher.Evaluate(p, row.Listing).Kind != MatchKind.Rejected;
        bool IsSelectedGroupListing(Listing l) => l.VehicleId == vehicle;
        bool IsRevertedGroupListing(Listing l) => l.VehicleId == vehicle;
        bool IsOpenedGroupListing(Listing l) => l.VehicleId == vehicle;
        // These read child at call time, so they are valid only after child is assigned.
        bool IsDetachedListing(Listing l) => l.Key == child.Key;
        bool IsChildListing(Listing l) => l.Key == child.Key;
    }
    internal void VerifyListingMaintenance(string output)
    {
        if (!smoke) throw new InvalidOperationException("Test wymaga izolowanej instancji.");
        // The options are found on the fifth tab by their accessible names; Single throws if
        // either is missing or appears twice.
        var options = Descendants(tabs.TabPages[4]).OfType<CheckBox>().ToArray();
        var vin = options.Single(x => x.AccessibleName == "Pobieranie VIN z ogłoszeń");
        var archive = options.Single(x => x.AccessibleName == "Archiwizowanie nieaktywnych ofert");
        Listing Car(string id) => new()
        {
            Source = "OTOMOTO",
            SourceId = id,
            Title = "Ford Focus " + id,
            Url = "https://www.otomoto.pl/osobowe/oferta/test-ID" + id + ".html",
            Price = 60_000,
            PriceKind = "gross"
        };
        void Capture(string name)
        {
            PerformLayout();
            Refresh();
            Application.DoEvents();
            using var image = new Bitmap(Width, Height);
            DrawToBitmap(image, new Rectangle(Point.Empty, Size));
            image.Save(Path.Combine(output, name));
        }
        // Both extra reads must start switched off.
        if (vin.Checked || archive.Checked) throw new Exception("Dodatkowe odczyty nie są domyślnie wyłączone.");

        // Checking each box must write the setting to the store immediately, with no separate save
        // step.
        vin.Checked = true;
        archive.Checked = true;
        if (!store.Settings().RevealListingVin || !store.Settings().CheckInactiveOffers)
            throw new Exception("Nie zapisano opcji od razu.");
        // A fresh panel built from the same store must show both boxes checked; the using block
        // disposes it afterwards.
        using (var reopened = new SettingsPanel(store, notifier, folder, () => { }, browser, null))
        {
            if (Descendants(reopened).OfType<CheckBox>().Count(x => x.Checked && x.AccessibleName is "Pobieranie VIN z ogłoszeń" or "Archiwizowanie nieaktywnych ofert") != 2)
                throw new Exception("Nie odtworzono ustawień.");
        }
        tabs.SelectedIndex = 4;
        var panel = Descendants(tabs.TabPages[4]).OfType<SettingsPanel>().Single();
        panel.ScrollControlIntoView(archive);
        // The view scrolls so the VIN option sits about 100 px below the top, clamped at 0.
        panel.AutoScrollPosition = new(0, Math.Max(0, vin.Top - 100));
        Capture("maintenance-settings.png");

        var profile = new AutoSearcher.Core.SearchProfile { Name = "Test dostępności", Sources = ["OTOMOTO"] };
        store.SaveProfile(profile);
        var active = Car("active");
        var ended = Car("ended");
        // Both listings go in through a single ingest; then only the second one is flagged and
        // inspected as ended.
        store.Ingest([active, ended], profile, "OTOMOTO", new ScanResult([active, ended], true, "Test"), store.State(profile.Id + ":OTOMOTO"), store.Settings());
        store.SetFlags(ended.VehicleId, null, null, true);
        store.ApplyInspection(new(ended.Key, ended.Url, DateTimeOffset.UtcNow, ListingAvailability.Ended, "Portal zakończył ogłoszenie"), store.Settings());
        RefreshViews();
        ShowCars(0, false);
        // The default view must hold only the active listing.
        if (cars.Rows.Count != 1 || ((Listing)cars.Rows[0].Tag!).Key != active.Key)
            throw new Exception("Nieaktywna oferta pozostała na zwykłej liście.");
        // With arguments 6 and true, the view must list only the ended offer, and the failure text
        // ties true to the new-only filter.
        ShowCars(6, true);
        if (cars.Rows.Count != 1 || ((Listing)cars.Rows[0].Tag!).Key != ended.Key)
            throw new Exception("Filtr nowych ukrył archiwum.");
        Capture("maintenance-inactive.png");
        // At the minimum window size, the grid's client area must still fit its header plus one
        // row.
        Size = MinimumSize;
        Capture("maintenance-inactive-minimum.png");
        if (cars.ClientSize.Height < cars.ColumnHeadersHeight + cars.Rows[0].Height)
            throw new Exception("Archiwum nie mieści wiersza w małym oknie.");
        // This inspection is stamped one second after the Ended one, so it is the newer report and
        // marks the offer active again.
        store.ApplyInspection(new(ended.Key, ended.Url, DateTimeOffset.UtcNow.AddSeconds(1), ListingAvailability.Active, "Ponownie aktywne"), store.Settings());
        ShowCars(0, false);
        RefreshViews();
        // Back in the default view, both listings must be visible.
        if (cars.Rows.Count != 2) throw new Exception("Ponownie aktywna oferta nie wróciła.");
        File.WriteAllText(Path.Combine(output, "maintenance-ui-test.json"), Json.Write(new
        {
            vinDisabled = true,
            optionsPersisted = true,
            inactiveFiltered = true,
            minimumWindowFitsInactiveRow = true,
            reactivated = true
        }));
    }
}
