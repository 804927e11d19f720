/*
 * Builds a dashboard of four clickable metric cards, a status card, a source-health card, quick
 * action buttons and a help text. The constructor lays out the controls once and wires every card
 * and button to a callback supplied by the caller. UpdateData afterwards only rewrites label texts
 * and Summary from profiles, listings and source states. Until UpdateData runs, the figures read
 * "0" and the status labels stay empty.
 */
using AutoSearcher.Core;

namespace AutoSearcher;

internal sealed class DashboardPanel : UserControl
{
    private readonly Label fresh = Value();
    private readonly Label viewed = Value();
    private readonly Label favorites = Value();
    private readonly Label profiles = Value();
    private readonly Label heading = TextLabel("Twoje poszukiwania", 23, true);
    private readonly Label state = TextLabel("", 14, true);
    private readonly Label schedule = TextLabel("", 10, false);
    private readonly Label attention = TextLabel("", 11, false);

    /// <summary>
    /// One-line text of the four figures, rebuilt on every UpdateData call; empty before the first
    /// call.
    /// </summary>
    internal string Summary { get; private set; } = "";

    public DashboardPanel(Action showNew, Action showViewed, Action showFavorites, Action showProfiles, Action addProfile, Action showSources)
    {
        Dock = DockStyle.Fill;
        AutoScroll = true;
        BackColor = Ui.Background;
        // The five fixed row heights 54+110+130+62+74 add up to exactly the 430 pixels of this
        // panel.
        TableLayoutPanel layout = new() { Dock = DockStyle.Top, Height = 430, ColumnCount = 2, RowCount = 5, Margin = Padding.Empty };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
        foreach (int height in new[] { 54, 110, 130, 62, 74 })
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));

        layout.Controls.Add(heading, 0, 0);
        layout.SetColumnSpan(heading, 2);

        TableLayoutPanel metrics = new() { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, Margin = Padding.Empty };
        // Each tuple pairs a caption, the figure label UpdateData fills and the action run on
        // click; the caption also serves as the card's accessible name.
        foreach ((string Caption, Label Figure, Action Open) item in new[] { ("Nowe / zmiany ceny", fresh, showNew), ("Obejrzane", viewed, showViewed), ("Ulubione", favorites, showFavorites), ("Aktywne profile", profiles, showProfiles) })
        {
            metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            Panel card = Card<MetricCard>();
            Label title = TextLabel(item.Caption, 10, false);
            title.Dock = DockStyle.Bottom;
            title.Height = 26;
            item.Figure.Dock = DockStyle.Fill;
            // The Fill figure is added before the Bottom title, so docking gives the title its 26
            // pixels first and the figure takes the rest; the status and health cards use the same
            // order.
            card.Controls.Add(item.Figure);
            card.Controls.Add(title);
            card.Cursor = Cursors.Hand;
            card.AccessibleName = item.Caption;
            card.TabStop = true;
            // The labels cover the card and take their own clicks, so the card, the title and the
            // figure all need the handler.
            card.Click += (_, _) => item.Open();
            title.Click += (_, _) => item.Open();
            item.Figure.Click += (_, _) => item.Open();
            // Keyboard equivalent of a click, marked handled so the key does nothing else.
            card.KeyDown += (_, e) =>
            {
                if (e.KeyCode is Keys.Enter or Keys.Space)
                {
                    item.Open();
                    e.Handled = true;
                }
            };
            metrics.Controls.Add(card);
        }
        layout.Controls.Add(metrics, 0, 1);
        layout.SetColumnSpan(metrics, 2);

        Panel status = Card<Panel>();
        state.Dock = DockStyle.Top;
        state.Height = 34;
        schedule.Dock = DockStyle.Fill;
        // As with the metric cards, the Fill label is added before the Top label so the state line
        // keeps its 34 pixels.
        status.Controls.Add(schedule);
        status.Controls.Add(state);
        layout.Controls.Add(status, 0, 2);

        Panel health = Card<Panel>();
        attention.Dock = DockStyle.Fill;
        Button button = Ui.Button("Sprawdź źródła", showSources, false);
        button.Dock = DockStyle.Bottom;
        health.Controls.Add(attention);
        health.Controls.Add(button);
        layout.Controls.Add(health, 1, 2);

        FlowLayoutPanel actions = Ui.Flow(Ui.Button("Przejrzyj nowe oferty", showNew, true), Ui.Button("Dodaj wyszukiwanie", addProfile, false), Ui.Button("Zarządzaj profilami", showProfiles, false));
        actions.Dock = DockStyle.Fill;
        layout.Controls.Add(actions, 0, 3);
        layout.SetColumnSpan(actions, 2);

        Label help = TextLabel("Kliknij „Otwórz” w tabeli lub dwukrotnie wiersz, aby przejść do portalu i oznaczyć auto jako obejrzane.\nNajedź na wiersz, aby zobaczyć pierwsze zdjęcie. Historię ceny znajdziesz pod „Historia i parametry”. Zamknięcie okna pozostawia IzerKę w zasobniku.", 10, false);
        help.ForeColor = Ui.Muted;
        layout.Controls.Add(help, 0, 4);
        layout.SetColumnSpan(help, 2);
        Controls.Add(layout);
    }

    internal void UpdateData(List<SearchProfile> allProfiles, List<Listing> listings, List<SourceState> states, AppSettings settings, Scheduler scheduler)
    {
        SearchProfile[] enabled = allProfiles.Where(p => p.Enabled).ToArray();
        // Only offers of enabled profiles count, and hidden or inactive ones are dropped before
        // any figure is taken.
        var offers = OfferView.Build(listings, enabled).Where(v => v.Status is not ("Ukryte" or "Nieaktywne")).ToArray();
        fresh.Text = offers.Count(v => v.HasUnread).ToString();
        viewed.Text = offers.Count(v => v.Status == "Obejrzane").ToString();
        favorites.Text = offers.Count(v => v.Status == "Ulubione").ToString();
        profiles.Text = enabled.Length.ToString();
        Summary = $"{fresh.Text} nowych / zmian ceny · {viewed.Text} obejrzanych · {favorites.Text} ulubionych · {profiles.Text} aktywnych profili";

        // Keys of the per-profile source states, for example profile "a" with sources X and Y
        // gives "a:X" and "a:Y"; shared per-portal states use "portal:" plus the source instead.
        HashSet<string> selected = enabled.SelectMany(p => p.Sources.Select(s => p.Id + ":" + s)).ToHashSet();
        var relevant = states.Where(s => selected.Contains(s.Key)).ToArray();
        // Takes each state's LastScanAt, or LastSuccess if that is null, and keeps the latest;
        // null when none has a time, which shows as not yet done.
        DateTimeOffset? lastRun = relevant.Select(s => s.LastScanAt ?? s.LastSuccess)
            .Where(t => t.HasValue)
            .Max();

        heading.Text = enabled.Length == 0 ? "Zacznij od swojego wyszukiwania" : "Twoje poszukiwania";
        // Checked in this order, so a running scan wins over an empty or paused setup.
        state.Text = scheduler.IsRunning
            ? "Sprawdzam oferty…"
            : enabled.Length == 0 ? "Brak aktywnych profili"
            : settings.Paused ? "Monitorowanie wstrzymane"
            : "Monitorowanie włączone";
        // The next check is the earliest due time over all enabled profile sources that can be
        // scanned; sources needing configuration are skipped, and if none remains the text asks to
        // configure sources.
        string next = enabled.Length == 0
            ? "dodaj lub włącz profil"
            : settings.Paused
                ? "po wznowieniu"
                : scheduler.IsRunning
                    ? "kontrola w toku"
                    : enabled.SelectMany(p => p.Sources.Where(source => PortalCatalog.CanScan(source, settings)).Select(source =>
                    {
                        SourceState? own = relevant.FirstOrDefault(s => s.Key == p.Id + ":" + source);
                        if (own?.ConfigurationRequired == true) return default(DateTimeOffset?);
                        // A source with no state starts at MinValue, so it is due at once unless a
                        // portal wait or its interval pushes it later.
                        DateTimeOffset candidate = own?.NextTry ?? DateTimeOffset.MinValue;
                        DateTimeOffset? shared = states.FirstOrDefault(s => s.Key == "portal:" + source)?.NextTry;
                        if (shared is DateTimeOffset wait && wait > candidate) candidate = wait;
                        // The latest of the three times wins: last scan at 10:00 with a 30-minute
                        // interval gives 10:30, but a portal retry at 10:45 makes it 10:45; a due
                        // time already past reads as the nearest check.
                        if (own?.LastScanAt is DateTimeOffset last && last.AddMinutes(settings.IntervalMinutes) > candidate) candidate = last.AddMinutes(settings.IntervalMinutes);
                        return candidate;
                    })).Where(t => t.HasValue).Min() is DateTimeOffset due
                        ? due <= DateTimeOffset.UtcNow ? "przy najbliższej kontroli" : due.ToLocalTime().ToString("g")
                        : "skonfiguruj źródła";
        // Every chosen portal paused by its own retry time: the check waits for the end of it.
        if (!settings.Paused && !scheduler.IsRunning && enabled.Length > 0 && enabled.SelectMany(p => p.Sources).All(source => states.Any(s => s.Key == "portal:" + source && s.NextTry > DateTimeOffset.UtcNow)))
            next = $"zaraz po przerwie narzuconej przez portal ({next})";
        schedule.Text = $"Ostatni odczyt: {lastRun?.ToLocalTime().ToString("g") ?? "jeszcze nie wykonano"}\nNastępna kontrola: {next}\nOdstęp automatyczny: {settings.IntervalMinutes} min";
        // Each portal counts once even when several profiles use it.
        string[] used = enabled.SelectMany(p => p.Sources).Distinct().ToArray();
        // A portal needs attention if it cannot be scanned, or if its shared state or any enabled
        // profile's state for it has failures or needs configuration; the EndsWith test keeps a
        // state of a different source from counting. One such portal of three used gives "1 z 3".
        int needsAttention = used.Count(source => !PortalCatalog.CanScan(source, settings) || states.Any(s =>
            (selected.Contains(s.Key) || s.Key == "portal:" + source) && s.Key.EndsWith(":" + source) && (s.Failures > 0 || s.ConfigurationRequired)));
        attention.Text = used.Length == 0
            ? "Wybierz portale w profilu."
            : needsAttention > 0
                ? $"Źródła wymagające uwagi: {needsAttention} z {used.Length}.\nSprawdź sesję lub konfigurację."
                : $"Wybrane źródła: {used.Length}.\nZakres i wyniki kontroli są w diagnostyce.";
    }

    /// <summary>
    /// Shared look of every card; T picks a plain Panel or a focusable MetricCard.
    /// </summary>
    private static T Card<T>() where T : Panel, new() => new() { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(14, 10, 14, 10), Margin = new Padding(0, 0, 10, 10) };
    /// <summary>A plain panel never takes the focus; a metric card does, so Tab reaches it and Enter or Space run its action.</summary>
    private sealed class MetricCard : Panel { public MetricCard() => SetStyle(ControlStyles.Selectable, true); }
    /// <summary>
    /// Large bold figure label, starting at "0".
    /// </summary>
    private static Label Value() => TextLabel("0", 27, true);
    /// <summary>
    /// Every text label fills its cell, is left-aligned in the middle and cuts overlong text with
    /// an ellipsis.
    /// </summary>
    private static Label TextLabel(string text, float size, bool bold = false) => new() { Text = text, Dock = DockStyle.Fill, AutoEllipsis = true, Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular), ForeColor = Ui.Ink, TextAlign = ContentAlignment.MiddleLeft, Margin = Padding.Empty };
}
