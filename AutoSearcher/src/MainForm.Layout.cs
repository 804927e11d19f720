/*
 * Builds the main window in code: the header with its action buttons, a loading banner, the tab
 * pages, a progress and status footer, and a tray icon with its own menu. The constructor wires
 * scheduler and browser events into the form, then runs a ticking timer that checks the
 * open-window signal and starts a scan at most every 30 seconds. The tab index of each page
 * follows the order of the Page calls, and the dashboard and car-list code switch tabs by those
 * fixed indexes. The car and profile grids get their columns, filters and buttons here, while
 * their handlers live elsewhere in the class.
 */
using AutoSearcher.Core;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Linq;
namespace AutoSearcher;

internal sealed partial class MainForm : Form
{
    public MainForm(
        Store store,
        Scheduler scheduler,
        INotifier notifier,
        string folder,
        EventWaitHandle openEvent,
        bool background,
        bool smoke,
        PortalBrowser browser,
        Action<string>? openListingLink = null,
        ProductTelemetry? telemetry = null)
    {
        this.store = store; this.scheduler = scheduler; this.notifier = notifier; this.folder = folder; this.openEvent = openEvent;
        this.background = background; this.smoke = smoke; this.browser = browser; this.telemetry = telemetry;
        // When no opener is passed in, listing links open through the shared Windows link helper.
        this.openListingLink = openListingLink ?? WindowsIntegration.OpenLink;
        // The title keeps only the part of ProductVersion before any '+', so "1.4.0+abc123" shows
        // as "1.4.0".
        Text = "FenlaRen " + System.Windows.Forms.Application.ProductVersion.Split('+')[0] + " · Twój następny samochód"; Font = new Font("Segoe UI", 10); BackColor = Ui.Background; ForeColor = Ui.Ink;
        Icon = appIcon;
        Size = new Size(1260, 820); MinimumSize = new Size(1050, 660); StartPosition = FormStartPosition.CenterScreen;
        pause = Ui.Button("Wstrzymaj", TogglePause); scanButton = Ui.Button("Sprawdź teraz", () => StartScan(true), true); scanButton.MinimumSize = new Size(135, 36);
        var top = new TableLayoutPanel { Dock = DockStyle.Top, Height = 98, ColumnCount = 2, Padding = new Padding(20, 10, 20, 5), BackColor = Color.White };
        top.ColumnStyles.Add(new(SizeType.Percent, 100)); top.ColumnStyles.Add(new());
        var left = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown };
        left.Controls.Add(Ui.Label("FenlaRen", 21, true)); left.Controls.Add(Ui.Label("Twoje kryteria. Nowe oferty. Jedno miejsce.", 9));
        top.Controls.Add(left);
        var donate = Ui.Button("☕ Postaw kawę", () => Ui.Try(this, () => WindowsIntegration.OpenLink("https://buycoffee.to/example-project")));
        donate.BackColor = Color.FromArgb(0, 148, 85); donate.ForeColor = Color.White;
        var actions = Ui.Flow(donate, scanButton, pause); actions.WrapContents = false; actions.MinimumSize = new Size(450, 60);
        top.Controls.Add(actions);
        loadingBanner.Controls.Add(loadingText); loadingBanner.Controls.Add(loadingSpinner);
        // WinForms docks controls in reverse order of addition, so top, added last here, takes the
        // window's top edge before the banner and tabs are laid out.
        Controls.Add(tabs); Controls.Add(loadingBanner); Controls.Add(top);
        var bottom = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 88, Padding = new Padding(14, 4, 14, 5), ColumnCount = 1, RowCount = 3 };
        bottom.ColumnStyles.Add(new(SizeType.Percent, 100));
        // Of the footer's 88 px, less 9 px of vertical padding, the rows get about 30, 19 and 30
        // px for progress text, progress bar and status.
        bottom.RowStyles.Add(new(SizeType.Percent, 38));
        bottom.RowStyles.Add(new(SizeType.Percent, 24));
        bottom.RowStyles.Add(new(SizeType.Percent, 38));
        // With autosize off and filling its cell, a long status line is cut with an ellipsis
        // instead of widening the footer.
        status.AutoSize = false; status.AutoEllipsis = true; status.MaximumSize = Size.Empty;
        status.Dock = DockStyle.Fill; status.Margin = Padding.Empty;
        status.TextAlign = ContentAlignment.MiddleLeft;
        bottom.Controls.Add(scanProgressText, 0, 0); bottom.Controls.Add(scanProgress, 0, 1); bottom.Controls.Add(status, 0, 2);
        Controls.Add(bottom);
        // The build calls run in tab order: the dashboard is index 0, cars 1 and profiles 2, and
        // ShowCars and the dashboard callbacks rely on these indexes.
        BuildDashboard(); BuildCars(); BuildProfiles(); BuildSources(); BuildSettings();
        vinPage = Page("VIN"); vinPanel = new VinPanel(store, folder); vinPage.Controls.Add(vinPanel);
        mapPage = Page("Mapa"); mapPage.Padding = Padding.Empty;
        // The map is built only when its tab is first selected, not at startup.
        tabs.SelectedIndexChanged += (_, _) =>
        {
            if (ReferenceEquals(tabs.SelectedTab, mapPage)) EnsureVehicleMap();
        };
        var support = Page("Wsparcie i kontakt"); support.Controls.Add(new SupportPanel());
        var menu = new ContextMenuStrip();
        menu.Items.Add("Otwórz aplikację", null, (_, _) => OpenWindow());
        scanMenuItem.Click += (_, _) => StartScan(true);
        menu.Items.Add(scanMenuItem);
        menu.Items.Add("Wstrzymaj / wznów", null, (_, _) => TogglePause());
        menu.Items.Add(new ToolStripSeparator()); menu.Items.Add("Zakończ program", null, (_, _) => Exit());
        // In smoke mode the tray icon stays hidden.
        tray = new NotifyIcon { Text = "FenlaRen", Icon = Icon, ContextMenuStrip = menu, Visible = !smoke };
        tray.DoubleClick += (_, _) => OpenWindow();
        scheduler.Changed += OnChanged; scheduler.Progress += OnProgress; browser.Progress += OnProgress;
        browser.SessionClosed += BrowserSessionClosed;
        // The angle moves 22 degrees each tick and wraps, so 350 becomes 12; it keeps advancing
        // while the window is hidden, but repainting is skipped then.
        loadingTimer.Tick += (_, _) =>
        {
            loadingSpinner.Angle = (loadingSpinner.Angle + 22) % 360;
            if (!Visible || WindowState == FormWindowState.Minimized) return;
            loadingSpinner.Invalidate();
            // Only rows with a running scan are invalidated, and the CellPainting handler in
            // BuildProfiles draws the spinner there.
            foreach (DataGridViewRow row in profiles.Rows)
                if (row.Tag is SearchProfile profile && scheduler.ActiveScans.Any(e => e.ProfileId == profile.Id))
                    profiles.InvalidateCell(0, row.Index);
        };
        if (!smoke) SystemEvents.PowerModeChanged += PowerChanged;
        // A user close hides the window to the tray; the form really closes only once exiting is
        // set or the close comes from another reason, such as system shutdown.
        FormClosing += (_, e) => { if (!exiting && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
        // Smoke mode stops after the first refresh, with no telemetry, timer or scan; the privacy
        // prompt and onboarding appear only outside background mode, and a scan starts at once
        // after the timer.
        Shown += (_, _) => { RefreshViews(); if (smoke) return; telemetry?.Start(); if (!background) AskPrivacy(); if (background) Hide(); if (store.Settings().FirstRun && !background) Onboard(); timer.Start(); StartScan(true); };
        // The open signal is polled with a zero timeout so the tick never blocks; a tick at time t
        // sets the next scan to t+30 s, and the timer's scans pass false while the button and tray
        // item pass true.
        timer.Tick += (_, _) => { if (openEvent.WaitOne(0)) OpenWindow(); if (DateTimeOffset.UtcNow >= nextTick) { nextTick = DateTimeOffset.UtcNow.AddSeconds(30); StartScan(false); } };
    }

    /// <summary>
    /// Each call appends a new tab, so call order decides the tab index.
    /// </summary>
    private TabPage Page(string title) { var p = new TabPage(title) { BackColor = Ui.Background, Padding = new Padding(18) }; tabs.TabPages.Add(p); return p; }

    private void BuildDashboard()
    {
        // The numbers passed to ShowCars are state-filter indexes; the profile and new-profile
        // callbacks go to tab 2 or the profile editor.
        var p = Page("Pulpit"); dashboard = new DashboardPanel(() => ShowCars(0, true), () => ShowCars(2, false), () => ShowCars(5, false),
            () => tabs.SelectedIndex = 2, () => EditProfile(null), () => tabs.SelectedIndex = 3);
        p.Controls.Add(dashboard);
    }
    private void ShowCars(int state, bool fresh)
    { profileFilter.SelectedIndex = 0; sourceFilter.SelectedIndex = 0; search.Clear(); stateFilter.SelectedIndex = state; onlyNew.Checked = fresh; tabs.SelectedIndex = 1; RefreshCars(false); }

    private void BuildCars()
    {
        var page = Page("Samochody");
        Ui.Columns(cars, "Stan", "Samochód", "Cena", "Rok", "Przebieg", "Moc", "Portale", "Profil", "Wykryto");
        cars.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        // The nine widths match the nine columns made just above; the link columns are added after
        // the loop and are not covered by it.
        var widths = new[] { 105, 210, 210, 115, 100, 75, 100, 170, 120 };
        for (var i = 0; i < cars.Columns.Count; i++)
        { cars.Columns[i].SortMode = DataGridViewColumnSortMode.Programmatic; cars.Columns[i].Width = widths[i];
          // Columns 0, 3, 4 and 5 stay at a fixed width; the rest fill the space in proportion to
          // their width, but never shrink below 70 px.
          cars.Columns[i].FillWeight = widths[i]; cars.Columns[i].MinimumWidth = i is 0 or 3 or 4 or 5 ? widths[i] : 70;
          cars.Columns[i].AutoSizeMode = i is 0 or 3 or 4 or 5 ? DataGridViewAutoSizeColumnMode.None : DataGridViewAutoSizeColumnMode.Fill; }
        cars.Columns[3].ToolTipText = "Rok produkcji; dopisek (model) oznacza rok modelowy lub rok z tytułu, który nie potwierdza filtra roku produkcji.";
        // The link columns are appended after the data columns, so indexes 0 to 8 still address
        // the same data, and only DisplayIndex moves them on screen.
        cars.Columns.Add(new DataGridViewLinkColumn { Name = "OpenOffer", HeaderText = "Ogłoszenie", Width = 150, MinimumWidth = 150,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None, SortMode = DataGridViewColumnSortMode.NotSortable,
            ToolTipText = "Otwórz ogłoszenie bezpośrednio w domyślnej przeglądarce i oznacz auto jako obejrzane." });
        cars.Columns["OpenOffer"]!.DisplayIndex = 2;
        cars.Columns.Add(new DataGridViewLinkColumn { Name = "OfferGroup", HeaderText = "Oferty", Width = 78, MinimumWidth = 78,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None, SortMode = DataGridViewColumnSortMode.NotSortable,
            ToolTipText = "Rozwiń pozostałe ogłoszenia tego samochodu. OTOMOTO jest preferowaną ofertą główną. Strzałki lewo/prawo zwijają i rozwijają grupę." });
        cars.Columns["OfferGroup"]!.DisplayIndex = 0;
        // Mono's link column sets its colours only once it belongs to a grid.
        foreach (var link in cars.Columns.OfType<DataGridViewLinkColumn>()) { link.LinkColor = link.ActiveLinkColor = link.VisitedLinkColor = Ui.Accent; link.TrackVisitedState = false; }
        photoPreview = new OfferPhotoPreview(this, cars, null) { Enabled = store.Settings().ShowPhotoPreview };
        cars.Columns[1].ToolTipText = "Najedź na wiersz, aby zobaczyć pierwsze zdjęcie. Dwuklik otwiera ogłoszenie.";
        cars.ColumnHeaderMouseClick += CarsColumnHeaderClick;
        // Sorting refreshes with true and the other filters with false; while refreshing is set,
        // these handlers do nothing, so changes made during a refresh start no further refresh.
        sortFilter.SelectedIndexChanged += (_, _) => { if (!refreshing) RefreshCars(true); };
        cars.CellContentClick += CarsCellContentClick; cars.CellDoubleClick += CarsCellDoubleClick; cars.KeyDown += CarsKeyDown;
        sourceFilter.Items.AddRange(PortalCatalog.All.Select(x => x.Name).ToArray());
        foreach (var filter in new[] { profileFilter, sourceFilter, stateFilter }) filter.SelectedIndexChanged += (_, _) => { if (!refreshing) RefreshCars(false); };
        search.TextChanged += (_, _) => RefreshCars(false);
        // The saved value is applied before the handler is attached, so loading it does not save
        // it again.
        onlyNew.Checked = store.Settings().OnlyNewOffers;
        onlyNew.CheckedChanged += (_, _) =>
        {
            var settings = store.Settings(); settings.OnlyNewOffers = onlyNew.Checked;
            store.SaveSettings(settings); RefreshCars(false);
        };
        // Filtry czytają się w porządku: zakres (profil lub źródło), kryterium, sortowanie
        // i dopiero potem pole wyszukiwania.
        var filters = Ui.Flow(profileFilter, sourceFilter, stateFilter, sortFilter, search, onlyNew);
        cars.MultiSelect = true;
        // The delete button starts disabled and is enabled through UpdateCarSelection when the
        // selection changes.
        deleteCarsButton = Ui.Button("Usuń zaznaczone", DeleteSelectedCars); deleteCarsButton.ForeColor = Color.FromArgb(160, 45, 40); deleteCarsButton.Enabled = false;
        cars.SelectionChanged += (_, _) => UpdateCarSelection();
        var selectActions = Ui.Flow(Ui.Button("Zaznacz wszystkie", SelectVisibleCars), Ui.Button("Odznacz wszystkie", () => cars.ClearSelection()), deleteCarsButton, selectionCount,
            Ui.Button("VIN wybranego auta", ShowSelectedVin), Ui.Button("Plan oględzin", ShowInspectionTrip), Ui.Button("Mapa aut", ShowVehicleMap, true));
        foreach (var b in selectActions.Controls.OfType<Button>()) { b.Font = new Font("Segoe UI", 9); b.Padding = new Padding(6, 3, 6, 3); b.Margin = new Padding(2); }
        selectActions.Dock = DockStyle.Bottom;
        detachOfferButton = Ui.Button("Odłącz ogłoszenie", DetachOffer); detachOfferButton.Enabled = false;
        var actions = Ui.Flow(Ui.Button("Historia i parametry", Details), Ui.Button("Ulubione ★", () => Flags("favorite")), Ui.Button("Ukryj / przywróć", () => Flags("hidden")), Ui.Button("Oznacz obejrzane", () => Flags("read")),
            Ui.Button("Połącz wybrane", Merge), detachOfferButton, Ui.Button("Eksport CSV", ExportCsv));
        actions.Dock = DockStyle.Bottom;
        foreach (var b in actions.Controls.OfType<Button>()) { b.Font = new Font("Segoe UI", 9); b.Padding = new Padding(6, 3, 6, 3); b.Margin = new Padding(2); }
        // Because docking runs in reverse order, actions, added last, ends up at the very bottom
        // with selectActions just above it.
        page.Controls.Add(cars); page.Controls.Add(filters);
        page.Controls.Add(carSummary);
        page.Controls.Add(selectActions);
        page.Controls.Add(actions);
    }
    private void BuildProfiles()
    {
        var page = Page("Profile"); Ui.Columns(profiles, "Stan", "Nazwa", "Marka / model", "Rocznik", "Cena", "Portale"); profiles.Columns[1].FillWeight = 200;
        profiles.Columns[0].MinimumWidth = 135;
        profiles.CellPainting += (_, e) =>
        {
            // The handler only paints data rows in the state column whose profile has an active
            // scan, and every other cell keeps the default painting.
            if (e.RowIndex < 0 || e.ColumnIndex != 0 || profiles.Rows[e.RowIndex].Tag is not SearchProfile profile || !scheduler.ActiveScans.Any(b => b.ProfileId == profile.Id)) return;
            e.Paint(e.ClipBounds, e.PaintParts);
            // Sizes scale with DPI: at 144 DPI the spinner is 27 px with a 13 px left inset; in a
            // 30 px cell it starts 1 px below the top.
            var size = 18 * this.DeviceDpi / 96;
            LoadingSpinner.Draw(e.Graphics, new Rectangle(e.CellBounds.Left + 9 * this.DeviceDpi / 96, e.CellBounds.Top + (e.CellBounds.Height - size) / 2, size, size), loadingSpinner.Angle);
            // Setting Handled stops the grid from painting the cell again over the spinner.
            e.Handled = true;
        };
        // Double-clicks on the header row, index -1, are ignored.
        profiles.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EditSelected(); };
        var actions = Ui.Flow(Ui.Button("Nowy profil", () => EditProfile(null), true), Ui.Button("Edytuj", EditSelected), Ui.Button("Duplikuj", Duplicate),
            Ui.Button("Włącz / wyłącz", ToggleProfile), Ui.Button("Usuń", DeleteProfile), Ui.Button("Eksport konfiguracji", ExportProfiles), Ui.Button("Import konfiguracji", ImportProfiles));
        page.Controls.Add(profiles); page.Controls.Add(actions);
    }
}
