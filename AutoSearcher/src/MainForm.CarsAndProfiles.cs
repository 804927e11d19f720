/*
 * Builds the car grid from stored listings and search profiles, and handles the commands that act
 * on that grid and on the profile list. RefreshCars filters listings, groups them into one offer
 * per car, sorts the groups and expands them into rows. It then either updates cells in place or
 * rebuilds the grid, restoring the current cell, selection and scroll. visibleCarRows matches
 * cars.Rows index by index, and each row's Tag holds its Listing. The selection commands read
 * VehicleIds from those Tags, and most commands that change data write through store and then call
 * RefreshViews.
 */
using AutoSearcher.Core;
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.IO;

namespace AutoSearcher;

sealed partial class MainForm : Form
{
    void RefreshCars(bool resetScroll = false)
    {
        if (refreshing || IsDisposed) return;

        // The view state is captured before the rows can be cleared. While visibleCarRows is still
        // the old list, grid indexes map to the old OfferTableRow entries, and these are later
        // found again by RowId rather than by index.
        int oldScroll = cars.FirstDisplayedScrollingRowIndex;
        var topRow = oldScroll >= 0 && oldScroll < visibleCarRows.Count ? visibleCarRows[oldScroll] : null;
        int oldHorizontalScroll = cars.HorizontalScrollingOffset;
        int oldColumn = cars.CurrentCell?.ColumnIndex ?? 0;
        int oldRow = cars.CurrentRow?.Index ?? -1;
        var oldCurrentRow = oldRow >= 0 && oldRow < visibleCarRows.Count ? visibleCarRows[oldRow] : null;
        var oldSelected = cars.SelectedRows.Cast<DataGridViewRow>()
            .Where(r => r.Visible)
            .Select(r => r.Index)
            .Where(i => i >= 0 && i < visibleCarRows.Count)
            .Select(i => visibleCarRows[i])
            .ToArray();
        var selectedProfile = profileFilter.SelectedItem as SearchProfile;
        // A chosen profile limits both the grouping and the Profil column to itself. With no
        // SearchProfile selected, every enabled profile counts.
        var profilesToUse = selectedProfile != null
            ? new[] { selectedProfile }
            : store.Profiles().Where(p => p.Enabled).ToArray();
        // The new-only checkbox is ignored in the Nieaktywne view.
        bool newOnly = onlyNew.Checked && stateFilter.Text != "Nieaktywne";
        // Hidden cars show only in the Ukryte view. The portal and text filters pick single
        // listings, so a group keeps only its copies that pass them.
        var allListings = store.Listings()
            .Where(l => (!l.Hidden || stateFilter.Text == "Ukryte") && (sourceFilter.SelectedIndex <= 0 || l.Source == sourceFilter.Text)
                && (string.IsNullOrWhiteSpace(search.Text) || Normalize.Text($"{l.Title} {l.City} {l.Vin}").Contains(Normalize.Text(search.Text))))
            .ToList();
        // Offers that match no profile are dropped by Build. Inactive offers stay only when marked
        // favourite, or in the Nieaktywne view. State index 0 shows every state.
        var allOffers = OfferView.Build(allListings, profilesToUse)
            .Where(o => (o.Status != "Nieaktywne" || o.Copies.Any(c => c.Favorite) || stateFilter.Text == "Nieaktywne")
                && (stateFilter.SelectedIndex <= 0 || o.Status == stateFilter.Text) && (!newOnly || o.HasUnread))
            .ToList();
        // A SelectedIndex of -1 (nothing chosen) is clamped to the first sort option.
        var sortOption = CarSortOptions[Math.Max(0, sortFilter.SelectedIndex)];
        // Sources and Profiles are the texts of the Portale and Profil columns; missing values
        // sort last in both directions (OfferSorting).
        var offers = OfferSorting.Sort(allOffers.Select(o => new OfferSortRow(o, string.Join(", ", o.Copies.Select(c => c.Source).Distinct()),
            string.Join(", ", profilesToUse.Where(p => o.Copies.Any(c => Matcher.Evaluate(p, c).Kind != MatchKind.Rejected)).Select(p => p.Name).Distinct().Order(StringComparer.Ordinal)))), sortOption.Field, sortOption.Descending);
        // A child row that was visible keeps its group expanded unless the group was collapsed. The
        // group is found by listing key and recorded under its current lead VehicleId, so a merge
        // that changes the VehicleId still leaves the group open.
        foreach (var old in visibleCarRows.Where(r => r.IsChild && expandedCars.Contains(r.Listing.VehicleId)))
        {
            // The group is located by listing Key because the old lead VehicleId may no longer
            // exist after a merge.
            var offer = offers.FirstOrDefault(g => g.Offer.Copies.Any(l => l.Key == old.Listing.Key));
            if (offer != null) expandedCars.Add(offer.Offer.Listing.VehicleId);
        }
        var rows = OfferTable.Expand(offers, expandedCars);
        // Rows are kept only when the count and the RowId sequence are identical. Cells are then
        // updated in place, so selection, scroll and the photo preview stay as they were. A new
        // sort order changes the sequence and forces a full rebuild.
        bool keepRows = cars.Rows.Count == rows.Count && visibleCarRows.Select(r => r.RowId).SequenceEqual(rows.Select(r => r.RowId));
        if (!keepRows)
        {
            photoPreview?.Reset();
            cars.Rows.Clear();
        }
        // visibleCarRows is replaced before rows are added, so afterwards it indexes exactly like
        // cars.Rows.
        visibleCarRows = rows;
        // The glyph goes on the column whose index equals the numeric value of sortOption.Field,
        // so the Field values must follow the grid's column order.
        foreach (DataGridViewColumn c in cars.Columns)
            c.HeaderCell.SortGlyphDirection = c.Index == (int)sortOption.Field
                ? sortOption.Descending ? SortOrder.Descending : SortOrder.Ascending
                : SortOrder.None;
        var activeProfile = profileFilter.SelectedItem as SearchProfile;
        // Location text appears only when the chosen profile has a non-blank City. A RadiusKm adds
        // "+ N km", and without one the note says the search covers only that town.
        string locationFilter = activeProfile is { City: { } activeCity } && !string.IsNullOrWhiteSpace(activeCity)
            ? " Lokalizacja: " + activeCity + (activeProfile.RadiusKm is { } activeRadius ? $" + {activeRadius} km." : " — tylko ta miejscowość.")
            : "";
        // Counts come from the unsorted allOffers: cars are groups and ogłoszeń is the total of
        // their surviving copies.
        carSummary.Text = $"Widok „{stateFilter.Text}”: {allOffers.Count} samochodów · {allOffers.Sum(o => o.Copies.Length)} ogłoszeń." +
            (newOnly ? " Tylko nowe i zmiany ceny." : "") + locationFilter +
            (allOffers.Count == 0
                ? newOnly ? "\nNie ma nieobejrzanych ofert w tym widoku. Wyłącz filtr nowych, aby zobaczyć pozostałe."
                    : "\nBrak ofert dla tego widoku i kryteriów. Wynik skanu sprawdzisz w Źródłach i diagnostyce."
                : "");
        var selectedProfileForLog = profileFilter.SelectedItem as SearchProfile;
        // The log holds tokens from SyncDiagnostics instead of the raw profile id and source, and
        // records the search only as a flag.
        var log = new { profile = selectedProfileForLog is null ? null : SyncDiagnostics.Token(selectedProfileForLog.Id), source = sourceFilter.SelectedIndex == 0 ? null : SyncDiagnostics.Source(sourceFilter.Text), stateFilter = stateFilter.SelectedIndex, onlyNew = newOnly, hasSearch = !string.IsNullOrWhiteSpace(search.Text), listings = allListings.Count, cars = allOffers.Count };
        var logText = Json.Write(log);
        // A view is logged only when its JSON differs from the last one logged, so repeated
        // refreshes of the same view write nothing.
        if (logText != lastViewLog) { lastViewLog = logText; Log.Sync.Write("cars.view", ("view", log)); }
        for (int row = 0; row < rows.Count; row++)
        {
            var entry = rows[row];
            var l = entry.Listing;
            var o = entry.Group.Offer;
            // Only lead rows of groups with two or more copies show the toggle, for example "▶ 3"
            // when collapsed and "▼ 3" when expanded.
            string groupText = entry.IsChild ? "" : o.Copies.Length >= 2
                ? (expandedCars.Contains(l.VehicleId) ? "▼ " : "▶ ") + o.Copies.Length
                : "";
            // Child rows evaluate the profiles against their own listing, while lead rows reuse
            // the group text computed for sorting.
            string copyProfiles = entry.IsChild
                ? string.Join(", ", profilesToUse.Where(p => Matcher.Evaluate(p, l).Kind != MatchKind.Rejected).Select(p => p.Name).Distinct().Order(StringComparer.Ordinal))
                : entry.Group.Profiles;
            // The order of the values must match the grid's column order. A child row takes its
            // status and first-seen time from its own listing, and a lead row from the whole
            // group.
            var values = new object[] { entry.IsChild ? OfferView.Status([l]) : o.Status, (entry.IsChild ? "↳ " : "") + l.Title, l.PriceText, l.YearText, l.Mileage?.ToString("N0") ?? "?", l.Power?.ToString("0.#") ?? "?", entry.IsChild ? l.Source : entry.Group.Sources, copyProfiles, (entry.IsChild ? l.FirstSeen : o.FirstSeen).ToLocalTime().ToString("g"), "Otwórz · " + l.Source, groupText };
            if (keepRows)
                for (int i = 0; i < values.Length; i++)
                {
                    // Only cells whose value changed are written.
                    if (!Equals(cars.Rows[row].Cells[i].Value, values[i])) cars.Rows[row].Cells[i].Value = values[i];
                }
            else cars.Rows.Add(values);
            // The Tag is reassigned even on kept rows, because the same RowId can now carry a
            // newer Listing, and SelectedCarIds and OpenOfferAtRow read the Tag.
            cars.Rows[row].Tag = l;
            cars.Rows[row].Cells["OpenOffer"].ToolTipText = l.Url;
            // When this listing has no VIN, the tooltip falls back to the first copy in the group
            // that has one.
            cars.Rows[row].Cells[1].ToolTipText = "VIN: " + (l.Vin ?? o.Copies.FirstOrDefault(c => c.Vin != null)?.Vin ?? "nieudostępniony") + (!l.InactiveAt.HasValue ? "" : "\n" + l.AvailabilityReason);
            // Shading alternates by grid index, so child rows count toward the white and tinted
            // alternation of the lead rows.
            cars.Rows[row].DefaultCellStyle.BackColor = entry.IsChild ? Color.FromArgb(234, 242, 239) : row % 2 == 0 ? Color.White : Color.FromArgb(247, 250, 249);
            cars.Rows[row].Cells[1].Style.Padding = entry.IsChild ? new Padding(22, 5, 5, 5) : new Padding(5);
            cars.Rows[row].Cells["OfferGroup"].ToolTipText = o.Copies.Length > 1 ? DuplicateMatcher.Explanation(o.Copies) + (entry.IsChild ? "" : "\nKliknij, aby rozwinąć lub zwinąć pozostałe ogłoszenia.") : "Jedno ogłoszenie tego samochodu.";
            cars.Rows[row].Cells[0].ToolTipText = entry.IsChild || !o.Copies.Any(a => a.PriceChangedSinceRead) ? "" : "Zmiana ceny: " + string.Join(", ", o.Copies.Where(a => a.PriceChangedSinceRead).Select(a => a.Source + " · " + a.PriceText)) + ". Rozwiń grupę, aby porównać oferty.";
        }
        // Selection needs restoring only after a rebuild, since kept rows never lost it.
        if (!keepRows)
        {
            // Keep a selected offer anchored while sorting or responding to filters. A copy row
            // that is gone (its group collapsed) hands over to its car's main row.
            if (oldCurrentRow is not null)
            {
                int newRow = visibleRowIndex(oldCurrentRow);
                if (newRow < 0) newRow = rows.FindIndex(x => !x.IsChild && x.Listing.VehicleId == oldCurrentRow.Listing.VehicleId);
                if (newRow >= 0) cars.CurrentCell = cars.Rows[newRow].Cells[oldColumn];
            }
            // The old selection is reapplied by RowId, and rows that no longer exist simply drop
            // out.
            cars.ClearSelection();
            foreach (var old in oldSelected)
            {
                int newRow = visibleRowIndex(old);
                if (newRow >= 0) cars.Rows[newRow].Selected = true;
            }
        }
        if (cars.Rows.Count > 0)
        {
            // The view scrolls back to the previous top row, or to the previous current row if
            // that row is gone. With resetScroll it scrolls to the top instead.
            int first = resetScroll ? 0 : rows.FindIndex(x => x.RowId == topRow?.RowId);
            if (!resetScroll && first < 0 && oldCurrentRow is not null) first = rows.FindIndex(x => x.RowId == oldCurrentRow.RowId);
            if (first >= 0) cars.FirstDisplayedScrollingRowIndex = first;
            // The horizontal offset is restored whether or not a vertical target was found.
            cars.HorizontalScrollingOffset = oldHorizontalScroll;
        }
        UpdateCarSelection();

        // Rows are matched by RowId, never by position.
        int visibleRowIndex(OfferTableRow target) => rows.FindIndex(x => x.RowId == target.RowId);
    }

    /// <summary>
    /// Returns distinct VehicleIds, so a lead row selected together with its own copy counts as one
    /// car. Hidden rows are excluded.
    /// </summary>
    HashSet<string> SelectedCarIds() => cars.SelectedRows.Cast<DataGridViewRow>()
        .Where(r => r.Visible)
        .Select(r => r.Tag)
        .OfType<Listing>()
        .Select(l => l.VehicleId)
        .ToHashSet();

    void SelectVisibleCars()
    {
        cars.ClearSelection();
        foreach (DataGridViewRow row in cars.Rows)
            if (row.Visible) row.Selected = true;
        UpdateCarSelection();
    }

    /// <summary>
    /// Delete is enabled by the number of selected cars, and detach only when the current row
    /// belongs to a group with more than one copy.
    /// </summary>
    void UpdateCarSelection()
    {
        int selected = SelectedCarIds().Count;
        selectionCount.Text = $"Zaznaczone: {selected}";
        if (deleteCarsButton is not null) deleteCarsButton.Enabled = selected > 0;
        int current = cars.CurrentRow?.Index ?? -1;
        if (detachOfferButton is not null)
            detachOfferButton.Enabled = current >= 0 && current < visibleCarRows.Count && visibleCarRows[current].Group.Offer.Copies.Length > 1;
    }

    void DeleteSelectedCars()
    {
        var ids = SelectedCarIds();
        if (ids.Count == 0) return;
        // Button2 makes No the default, so pressing Enter does not delete.
        if (MessageBox.Show(this,
            $"Usunąć zaznaczone samochody: {ids.Count}?\n\n" +
            "Usunięte zostaną wszystkie zapisane oferty tych aut, ich historia cen i oczekujące powiadomienia — we wszystkich profilach.\n" +
            "Usunięcie nie blokuje ponownego pobrania. Jeśli ogłoszenia są nadal dostępne, mogą wrócić podczas skanowania.\n\n" +
            "Jeśli nie chcesz widzieć tych aut na zwykłej liście, użyj opcji „Ukryj”.",
            "Usuń zaznaczone samochody", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        Ui.Try(this, () => DeleteCars(ids));
    }

    void DeleteCars(HashSet<string> ids)
    {
        // The status reports the count returned by the store, not ids.Count.
        int deleted = store.DeleteVehicles(ids);
        RefreshViews();
        status.Text = $"Usunięto samochody: {deleted}.";
    }

    void EditSelected()
    {
        if (profiles.CurrentRow?.Tag is SearchProfile p) EditProfile(p);
    }

    void EditProfile(SearchProfile p)
    {
        // A null profile opens the editor on a new, empty SearchProfile.
        using var editor = new ProfileForm(p ?? new SearchProfile());
        if (editor.ShowDialog(this) != DialogResult.OK) return;
        Ui.Try(this, () =>
        {
            // Saving happens only after OK, and a rescan follows the refresh.
            store.SaveProfile(editor.Profile);
            RefreshViews();
            status.Text = "Profil zapisany. Zapisane oferty zostały ponownie ocenione.";
            StartScan(true, null);
        });
    }

    void Duplicate()
    {
        if (profiles.CurrentRow?.Tag is SearchProfile p)
        {
            // The copy gets a fresh Id so that saving it cannot overwrite the source profile. It
            // is stored only if the editor returns OK.
            var copy = Json.Copy(p);
            copy.Id = Guid.NewGuid().ToString("N");
            copy.Name += " (kopia)";
            EditProfile(copy);
        }
    }

    void ToggleProfile()
    {
        if (profiles.CurrentRow?.Tag is not SearchProfile p) return;
        // The profile is flipped in place and then persisted.
        p.Enabled = !p.Enabled;
        store.SaveProfile(p);
        RefreshViews();
    }

    void DeleteProfile()
    {
        if (profiles.CurrentRow?.Tag is not SearchProfile p) return;
        if (MessageBox.Show(this, "Usunąć profil „" + p.Name + "”? Zapisane oferty pozostaną.", "Usuń profil",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
            store.DeleteProfile(p.Id);
            RefreshViews();
        }
    }

    void Flags(string flag)
    {
        var ids = SelectedCarIds();
        // Favourite and hidden toggle per car: if any copy has the flag, all copies get false,
        // otherwise true. For example, a car with one favourite copy out of three becomes
        // unfavoured. The read flag is only ever set to true, and the two flags not being set get
        // null.
        foreach (var g in store.Listings().Where(l => ids.Contains(l.VehicleId)).GroupBy(l => l.VehicleId))
            store.SetFlags(g.Key,
                flag == "favorite" ? !g.Any(l => l.Favorite) : null,
                flag == "hidden" ? !g.Any(l => l.Hidden) : null,
                flag == "read" ? true : null);
        RefreshViews();
    }
    void CarsCellContentClick(object? sender, DataGridViewCellEventArgs e)
    {
        // The group toggle responds only on lead rows within range; child rows carry no toggle.
        if (e.ColumnIndex == cars.Columns["OpenOffer"]!.Index) OpenOfferAtRow(e.RowIndex);
        else if (e.ColumnIndex == cars.Columns["OfferGroup"]!.Index && e.RowIndex >= 0 && e.RowIndex < visibleCarRows.Count && !visibleCarRows[e.RowIndex].IsChild)
            ToggleCarGroup(e.RowIndex);
    }

    void CarsCellDoubleClick(object? sender, DataGridViewCellEventArgs e)
    {
        // The two action columns are excluded so a double-click there does not trigger a second
        // action, and index -1 (the row header) is skipped.
        if (e.ColumnIndex >= 0 &&
            e.ColumnIndex != cars.Columns["OpenOffer"]!.Index &&
            e.ColumnIndex != cars.Columns["OfferGroup"]!.Index)
            OpenOfferAtRow(e.RowIndex);
    }

    void OpenOfferAtRow(int index)
    {
        // Rejects header and out-of-range indexes, and rows whose Tag is not a Listing.
        if (index < 0 || index >= cars.Rows.Count || cars.Rows[index].Tag is not Listing l) return;
        Ui.Try(this, () => OpenOffer(l));
    }

    void OpenOffer(Listing listing)
    {
        long now = Environment.TickCount64;
        // A second call within the system double-click time is ignored. With 500 ms, a call 300 ms
        // after the last open returns, which stops a click followed by a double-click from opening
        // the page twice.
        if (lastOfferOpen is { } last && now - last <= SystemInformation.DoubleClickTime) return;
        openListingLink(listing.Url);
        telemetry?.Track("listing_opened");
        lastOfferOpen = Environment.TickCount64;
        // Only the read flag is set, and it applies to the whole car through its VehicleId.
        store.SetFlags(listing.VehicleId, null, null, true);
        RefreshViews();
        status.Text = "Otwarto ogłoszenie w przeglądarce · " + listing.Source;
    }

    void ShowInspectionTrip()
    {
        Ui.Try(this, () =>
        {
            // The trip lives in the app folder. Selected listings are added in grid order, and
            // whether anything was added is passed to the form.
            var tripFile = Path.Combine(folder, "inspection-trip.json");
            var trip = InspectionTripFile.Load(tripFile);
            var selected = cars.SelectedRows.Cast<DataGridViewRow>()
                .Where(r => r.Visible)
                .OrderBy(r => r.Index)
                .Select(r => r.Tag)
                .OfType<Listing>();
            int added = trip.AddListings(selected);
            using var form = new InspectionTripForm(trip, tripFile, added > 0, null, null);
            form.ShowDialog(this);
        });
    }

    void ShowSelectedVin()
    {
        if (cars.CurrentRow?.Tag is not Listing listing)
        {
            status.Text = "Najpierw wybierz samochód na liście.";
            return;
        }
        // A listing without a VIN is swapped for another stored copy of the same car that has one,
        // or kept as it is if none exists.
        var withVin = listing.Vin == null
            ? store.Listings().FirstOrDefault(l => l.VehicleId == listing.VehicleId && l.Vin != null) ?? listing
            : listing;
        tabs.SelectedTab = vinPage;
        vinPanel.UseListing(withVin);
    }

}
