/*
 * Builds a scrollable details window for one listing: every stored listing that shares its
 * VehicleId is shown as one group, each copy with source, price, availability, parameters,
 * per-profile match reasons and price history. Another stored vehicle whose normalized make, model
 * and city and exact year, mileage and capacity equal the selected listing's is then offered as a
 * possible duplicate, which the user can compare or merge. Button handlers that change the store
 * (split, merge) close the form instead of refreshing it.
 */
using AutoSearcher.Core;

namespace AutoSearcher;

internal sealed class DetailsForm : Form
{
    /// <summary>
    /// When openLink is null, the copy buttons fall back to WindowsIntegration.OpenLink; when
    /// telemetry is null, tracking is skipped.
    /// </summary>
    public DetailsForm(Store store, Listing selected, Action<string>? openLink = null,
        ProductTelemetry? telemetry = null)
    {
        Text = selected.Title;
        Size = new Size(940, 780);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 10F);
        BackColor = Ui.Background;
        FlowLayoutPanel panel = new()
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(18)
        };
        panel.Controls.Add(Ui.Label(selected.Title, 23F, true));
        // The group is re-evaluated every open: the user may have edited a
        // merge decision since the row was rendered.
        List<Listing> listings = store.Listings();
        List<Listing> merged = listings.Where(l => l.VehicleId == selected.VehicleId).ToList();
        // The explanation is only shown for a group of two or more listings.
        if (merged.Count > 1)
        {
            panel.Controls.Add(Ui.Label(DuplicateMatcher.Explanation(merged), 10F, false));
        }

        foreach (Listing listing in OfferView.OrderCopies(merged))
        {
            panel.Controls.Add(Ui.Label(listing.Source + " · " + listing.PriceText, 16F, true));
            // An InactiveAt value adds an inactive-since prefix; otherwise a neutral prefix is
            // used. An empty AvailabilityReason becomes a not-yet-checked text, and the last-check
            // line appears only when AvailabilityCheckedAt has a value. Times are shown in local
            // time in the short "g" format.
            panel.Controls.Add(Ui.Label((listing.InactiveAt is { } gone
                ? "Nieaktywne od " + gone.ToLocalTime().ToString("g") + " · "
                : "Dostępność: ")
                + (listing.AvailabilityReason.Length > 0
                    ? listing.AvailabilityReason
                    : "jeszcze nie sprawdzono")
                + (listing.AvailabilityCheckedAt is { } checkedAt
                    ? "\nOstatnia kontrola: " + checkedAt.ToLocalTime().ToString("g")
                    : ""), 9F, false));
            // Damaged is a nullable bool, so true, false and null give three different texts; a
            // missing VIN or Published date also gets placeholder text.
            panel.Controls.Add(Ui.Label(listing.Parameters + "\n" + listing.Body + " · " +
                listing.Gearbox + " · " + listing.Fuel + " · " + listing.City +
                "\nUszkodzony: " + (listing.Damaged == true ? "tak" :
                    listing.Damaged == false ? "nie" : "nie podano") +
                " · VIN: " + (listing.Vin ?? "nieudostępniony") +
                "\nPublikacja: " + (listing.Published?.ToLocalTime().ToString("g") ?? "nieznana") +
                " · Wykryto: " + listing.FirstSeen.ToLocalTime().ToString("g") +
                "\nOstatnio widziane: " + listing.LastSeen.ToLocalTime().ToString("g"),
                10F, false));
            // If opening the link throws, the rest of the lambda is skipped, so the form stays
            // open and nothing is tracked.
            panel.Controls.Add(Ui.Button("Otwórz ogłoszenie na " + listing.Source, () => Ui.Try(this, () =>
            {
                (openLink ?? WindowsIntegration.OpenLink)(listing.Url);
                telemetry?.Track("listing_opened");
                Close();
            }), true));
            // The split button is only shown for a group of two or more listings.
            if (merged.Count > 1)
            {
                panel.Controls.Add(Ui.Button("Odłącz to ogłoszenie", () =>
                {
                    // The store has changed, so the form closes rather than keep showing the old
                    // group.
                    store.Split(listing.Key);
                    Close();
                }));
            }

            // Each enabled profile is evaluated against each copy, so copies of one vehicle can
            // show different verdicts.
            foreach (SearchProfile profile in store.Profiles().Where(p => p.Enabled))
            {
                MatchResult verdict = Matcher.Evaluate(profile, listing);
                panel.Controls.Add(Ui.Label(profile.Name + ": " + verdict.Reason, 10F, false));
            }

            panel.Controls.Add(Ui.Label("Historia ceny", 12F, true));
            panel.Controls.Add(new TextBox
            {
                Text = store.History(listing.Key), Multiline = true, ReadOnly = true,
                Width = 810, Height = 100, ScrollBars = ScrollBars.Vertical,
                BackColor = Color.White
            });
        }

        // A likely duplicate is shown separately and only when the user asks to
        // compare it; it is never merged into another portal's row silently.
        List<Listing> candidates = listings
            .Where(l => l.VehicleId != selected.VehicleId && l.Make is not null &&
                l.Model is not null && l.Year is not null && l.Mileage is not null &&
                l.Capacity is not null && l.City is not null &&
                Normalize.Text(l.Make) == Normalize.Text(selected.Make) &&
                Normalize.Text(l.Model) == Normalize.Text(selected.Model) &&
                l.Year == selected.Year && l.Mileage == selected.Mileage &&
                l.Capacity == selected.Capacity && Normalize.Text(l.City) == Normalize.Text(selected.City))
            .DistinctBy(l => l.VehicleId).Take(10).ToList();
        // A candidate must have all six fields non-null, so a selected listing with, say, a null
        // Year gets no candidates. DistinctBy keeps one listing per other vehicle and Take(10)
        // caps the list at ten.
        if (candidates.Count > 0)
        {
            panel.Controls.Add(Ui.Label("Możliwe duplikaty — wymagają Twojej oceny", 13F, true));
            foreach (Listing candidate in candidates)
            {
                panel.Controls.Add(Ui.Label(candidate.Source + " · " + candidate.Title + " · " + candidate.PriceText, 10F, false));
                panel.Controls.Add(Ui.Flow(
                    Ui.Button("Porównaj ogłoszenie", () => Ui.Try(this, () =>
                    {
                        // The compare button always uses WindowsIntegration.OpenLink and leaves
                        // this form open, so the user can still merge afterwards.
                        WindowsIntegration.OpenLink(candidate.Url);
                        telemetry?.Track("listing_opened");
                    })),
                    Ui.Button("To ten sam samochód", () =>
                    {
                        // Merging changes the stored groups, so the form closes instead of showing
                        // stale data.
                        store.Merge(selected.VehicleId, candidate.VehicleId);
                        Close();
                    })));
            }
        }

        Controls.Add(panel);
    }
}
