/*
 * Hosts the embedded vehicle map, the listing actions (details, merge, CSV export, profile import
 * and export), first-run onboarding, scan start and progress, and shutdown for the main window.
 * Scans go through StartScan, which refuses to overlap and keeps the running task in scanTask;
 * RunScan awaits the scheduler and resets the busy controls when it ends. Scheduler and browser
 * callbacks reach the controls only through BeginInvoke. Exit cancels the shared stop token and
 * awaits the pending scan and telemetry before closing, and Dispose detaches every handler it
 * subscribed. Several internal methods render the window to images and report its state for smoke
 * tests.
 */
using AutoSearcher.Core;
using Microsoft.Win32;

namespace AutoSearcher;

sealed partial class MainForm : Form
{
    /// <summary>
    /// Whether the map exists is read before the tab switch, so a map created during this call is
    /// not refreshed again here. Only an existing map is refreshed with the table context.
    /// </summary>
    void ShowVehicleMap() => Ui.Try(this, () =>
    {
        var initialized = vehicleMap is not null;
        tabs.SelectedTab = mapPage;
        if (initialized) RefreshVehicleMap(true);
    });

    /// <summary>
    /// Creates the map at most once and embeds it as a borderless child form filling the map page.
    /// It receives snapshot arrays of listings and profiles, plus the current profile filter and
    /// selected cars.
    /// </summary>
    void EnsureVehicleMap()
    {
        if (vehicleMap is not null) return;
        vehicleMap = new VehicleMapForm(folder, store.Listings().ToArray(), store.Profiles().ToArray(),
            (profileFilter.SelectedItem as SearchProfile)?.Id, SelectedCarIds(), smoke, openListingLink)
        { TopLevel = false, FormBorderStyle = FormBorderStyle.None, MinimumSize = Size.Empty, Dock = DockStyle.Fill };
        // Refreshes requested by the map itself pass false, so the table's profile and selection
        // are not reapplied.
        vehicleMap.RefreshRequested += () => RefreshVehicleMap(false);
        mapPage.Controls.Add(vehicleMap);
        vehicleMap.Show();
    }

    /// <summary>
    /// The null-conditional makes this a no-op until EnsureVehicleMap has created the map.
    /// </summary>
    void RefreshVehicleMap(bool useTableContext) => vehicleMap?.RefreshData(store.Listings().ToArray(),
        store.Profiles().ToArray(), (profileFilter.SelectedItem as SearchProfile)?.Id, SelectedCarIds(), useTableContext);

    internal void ShowVinPreview()
    {
        tabs.SelectedTab = vinPage;
        Text += " · test VIN";
    }

    internal void VerifyVinUi(string output)
    {
        // Allowed only in an isolated smoke instance.
        if (!smoke) throw new InvalidOperationException("Test VIN wymaga izolowanej instancji.");
        tabs.SelectedTab = vinPage;
        // The VIN panel is captured twice: first at the normal size, then at MinimumSize after
        // forcing layout and pumping messages so the shrink is painted. The original size is
        // restored afterwards.
        vinPanel.VerifyStateAndCapture(output, path => vinPanel.CaptureWindow(path));
        var normal = Size;
        Size = MinimumSize;
        PerformLayout();
        Application.DoEvents();
        vinPanel.VerifyStateAndCapture(output, path => vinPanel.CaptureWindow(path));
        Size = normal;
    }

    void Details()
    {
        // Does nothing when there is no current row or its Tag is not a Listing.
        if (cars.CurrentRow?.Tag is not Listing listing) return;
        store.SetFlags(listing.VehicleId, read: true);
        using var form = new DetailsForm(store, listing, telemetry: telemetry);
        form.ShowDialog(this);
        // Views are refreshed after the modal closes, so the read flag and any edits made in the
        // dialog become visible.
        RefreshViews();
    }

    void Merge()
    {
        // Deduplicating by VehicleId stops two rows of one vehicle from counting as two cars.
        var selected = cars.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Tag).OfType<Listing>()
            .DistinctBy(l => l.VehicleId).ToArray();
        if (selected.Length < 2)
        {
            MessageBox.Show(this, "Zaznacz co najmniej dwa samochody, przytrzymując Ctrl. Połączenie można cofnąć w szczegółach.");
            return;
        }
        // The first selected vehicle is the target. For selected A, B and C, B and C are each
        // merged into A.
        foreach (var one in selected.Skip(1)) store.Merge(selected[0].VehicleId, one.VehicleId);
        RefreshViews();
    }

    void ExportCsv() => Ui.Try(this, () =>
    {
        using var dialog = new SaveFileDialog { Filter = "CSV|*.csv", FileName = "samochody.csv" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var rows = new List<string> { "Portal;Tytuł;Cena;Waluta;Rodzaj ceny;Rok produkcji;Rok modelowy;Przebieg;Moc;Pojemność;URL;Pierwsze wykrycie" };
        // Only vehicles shown in the grid are exported. The rows themselves come from
        // store.Listings, so their order follows the store, not the grid.
        var visibleIds = cars.Rows.Cast<DataGridViewRow>().Select(r => ((Listing)r.Tag!).VehicleId).ToHashSet();
        // Every field is quoted, with inner quotes doubled and null written as an empty quoted
        // field. For example, 5"x becomes "5""x". FirstSeen uses the round-trip "O" format.
        rows.AddRange(store.Listings().Where(l => visibleIds.Contains(l.VehicleId)).Select(l => string.Join(';',
            new[] { l.Source, l.Title, l.Price?.ToString(), l.Currency, l.PriceKind, l.Year?.ToString(), l.ModelYear?.ToString(),
                l.Mileage?.ToString(), l.Power?.ToString(), l.Capacity?.ToString(), l.Url, l.FirstSeen.ToString("O") }.Select(v =>
                $"\"{v?.Replace("\"", "\"\"") ?? ""}\"").ToArray())));
        // UTF8Encoding(true) writes a byte-order mark.
        File.WriteAllLines(dialog.FileName, rows, new System.Text.UTF8Encoding(true));
        status.Text = "Zapisano widoczne samochody do CSV.";
    });

    void ExportProfiles() => Ui.Try(this, () =>
    {
        using var dialog = new SaveFileDialog { Filter = "Konfiguracja JSON|*.json", FileName = "izerka-profile.json" };
        if (dialog.ShowDialog(this) == DialogResult.OK) File.WriteAllText(dialog.FileName,
            Json.Write(store.Profiles()));
    });

    void ImportProfiles() => Ui.Try(this, () =>
    {
        using var dialog = new OpenFileDialog { Filter = "Konfiguracja JSON|*.json" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Files over 2,000,000 bytes are rejected before anything is read or parsed.
        if (new FileInfo(dialog.FileName).Length > 2_000_000)
            throw new ArgumentException("Plik konfiguracji jest zbyt duży.");
        store.ImportProfiles(Json.Read<List<SearchProfile>>(File.ReadAllText(dialog.FileName)));
        RefreshViews();
    });

    void Onboard()
    {
        using var welcome = new Form { Text = "Witaj w IzerKa", Size = new Size(620, 330), StartPosition = FormStartPosition.CenterParent, Font = Font, BackColor = Ui.Background };
        // Autostart is proposed as on by default.
        var startup = new CheckBox { Text = "Uruchamiaj w tle po zalogowaniu do Windows", Checked = true, AutoSize = true, Margin = new Padding(15) };
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(18) };
        panel.Controls.Add(Ui.Label("Zacznij od swojego wyszukiwania", 19, true));
        panel.Controls.Add(Ui.Label("Automatycznie dostępne są OTOMOTO i Autoplac. Pozostałe źródła\nznajdziesz w zakładce Źródła. Dane zapisujemy lokalnie.", 10));
        panel.Controls.Add(startup);
        panel.Controls.Add(Ui.Button("Skonfiguruj wyszukiwanie", () => Ui.Try(welcome, () =>
        {
            // The button is the only path that sets DialogResult.OK. It applies autostart, clears
            // FirstRun and saves the settings.
            WindowsIntegration.SetAutostart(startup.Checked);
            var settings = store.Settings();
            settings.FirstRun = false;
            store.SaveSettings(settings);
            // The settings tab, built before this choice, is rebuilt so its autostart box shows it.
            RebuildSettings();
            welcome.DialogResult = DialogResult.OK;
            welcome.Close();
        }), true));
        welcome.Controls.Add(panel);
        // The profile editor opens only if the dialog closed through the button. Closing the
        // window any other way skips it.
        if (welcome.ShowDialog(this) == DialogResult.OK) EditProfile(null);
    }

    void TogglePause()
    {
        var settings = store.Settings();
        settings.Paused = !settings.Paused;
        store.SaveSettings(settings);
        RefreshViews();
        // Resuming starts a non-forced scan at once. Pausing only saves the flag.
        if (!settings.Paused) StartScan(false);
    }

    void StartScan(bool force, string? sourceOnly = null)
    {
        // No scan starts in a smoke instance, during exit, while the scheduler runs, or while the
        // previous task is unfinished.
        if (smoke || exiting || scheduler.IsRunning || scanTask is { IsCompleted: false }) return;
        // Busy is set before the task is created, so the controls are disabled immediately.
        SetScanBusy(true);
        scanTask = RunScan(force, sourceOnly);
    }

    async Task RunScan(bool force, string? sourceOnly = null)
    {
        // Cancellation from Exit is swallowed silently. Other failures are logged and summarized
        // in the status bar.
        try { await scheduler.ScanAsync(force, stop.Token, sourceOnly); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log.Error(ex); status.Text = "Sprawdzenie nie powiodło się. Zobacz diagnostykę."; }
        finally { if (!IsDisposed) SetScanBusy(scheduler.IsRunning || exiting); }
    }

    void SetScanBusy(bool busy)
    {
        scanButton.Enabled = !busy;
        scanButton.Text = busy ? "Sprawdzanie…" : "Sprawdź teraz";
        scanMenuItem.Enabled = !busy;
    }

    void OnChanged()
    {
        // BeginInvoke needs a window handle, hence the check. The refresh is posted to the UI
        // thread.
        if (!IsDisposed && IsHandleCreated) BeginInvoke(RefreshViews);
    }

    void BrowserSessionClosed(string source)
    {
        // The browser setup for that source is resumed, then a forced scan limited to it runs.
        scheduler.ResumeBrowserSetup(source);
        RefreshViews();
        StartScan(true, source);
    }

    void OnProgress(string message)
    {
        if (!IsDisposed && IsHandleCreated) BeginInvoke(() =>
        {
            status.Text = message;
            RefreshLoading();
            // Each portal row with active scans shows "Skanowanie…" in column 1 and their progress
            // texts joined in column 2. For example, scans at "1/5" and "3/8" give "1/5 | 3/8".
            foreach (DataGridViewRow row in sourceGrid.Rows)
                if (row.Tag is PortalInfo portal && scheduler.ActiveScans.Any(a => a.Source == portal.Name))
                {
                    row.Cells[1].Value = "Skanowanie…";
                    row.Cells[2].Value = string.Join(" | ", scheduler.ActiveScans.Where(a => a.Source == portal.Name).Select(a => a.Progress));
                }
        });
    }

    void PowerChanged(object? sender, PowerModeChangedEventArgs e)
    {
        // Waking from sleep triggers a non-forced scan on the UI thread.
        if (e.Mode == PowerModes.Resume && IsHandleCreated) BeginInvoke(() => StartScan(false));
    }

    void AskPrivacy()
    {
        // Asked at most once per session, and only when telemetry exists and no consent is stored
        // yet.
        if (privacyAsked || telemetry is null || telemetry.Privacy.Consent is not null) return;
        privacyAsked = true;
        using var dialog = new PrivacyDialog();
        dialog.ShowDialog(this);
        // Only an explicit true counts as consent. A dialog closed without a choice counts as a
        // refusal.
        if (!telemetry.SetConsent(dialog.Choice == true))
            MessageBox.Show(this, "Nie udało się zapisać wyboru. Telemetria w tej sesji jest wyłączona. Sprawdź możliwość zapisu w folderze danych.", "Ustawienia prywatności");
        // The settings tab is rebuilt so it reflects the new consent.
        RebuildSettings();
    }

    void RebuildSettings()
    {
        // ToArray is needed because disposing a control removes it from the collection being
        // enumerated.
        var settingsPage = tabs.TabPages[4];
        foreach (var control in settingsPage.Controls.Cast<Control>().ToArray()) control.Dispose();
        settingsPage.Controls.Add(new SettingsPanel(store, notifier, folder, RefreshViews, browser, telemetry) { Dock = DockStyle.Fill });
    }

    void OpenWindow()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
        AskPrivacy();
    }

    /// <summary>
    /// The exiting flag blocks re-entry and new scans. Order matters: timers stop and the token is
    /// cancelled before the scan is awaited, so the await ends promptly. Telemetry is stopped next,
    /// then the tray icon is hidden and the window closed.
    /// </summary>
    async void Exit()
    {
        if (exiting) return;
        exiting = true;
        timer.Stop();
        stop.Cancel();
        if (scanTask is not null) await scanTask;
        if (telemetry is not null) await telemetry.StopAsync();
        tray.Visible = false;
        Close();
    }

    public void ExitForTest()
    {
        // Skips cancellation and awaiting, setting only the flag that Exit also sets.
        exiting = true;
        Close();
    }

    internal (bool Visible, bool Running, int Angle, int LoadingRows, string Status, int Progress, string Label, bool ScanButtonEnabled, bool ScanMenuEnabled) CaptureLoadingFrame(string path)
    {
        // Shows tab 2 and renders it to path. LoadingRows counts profile rows whose first cell
        // reads "Pobieranie…".
        tabs.SelectedIndex = 2;
        RefreshViews();
        PerformLayout(); Refresh(); Application.DoEvents();
        using var bitmap = new Bitmap(Width, Height);
        DrawToBitmap(bitmap, new Rectangle(Point.Empty, Size));
        bitmap.Save(path);
        return (loadingBanner.Visible, loadingTimer.Enabled, loadingSpinner.Angle, profiles.Rows.Cast<DataGridViewRow>().Count(r => r.Cells[0].Value?.ToString() == "Pobieranie…"), loadingText.Text, scanProgress.Value, scanProgressText.Text, scanButton.Enabled, scanMenuItem.Enabled);
    }

    public void CaptureViews(string output)
    {
        var (year, power, mileage, capacity) = (2021, 150, 120_000, 1_390);
        // Writes the filter, grid and dashboard state to ui-state.json, then one screenshot per
        // tab as ui-{index}.png.
        File.WriteAllText(Path.Combine(output, "ui-state.json"), Json.Write(new
        {
            Title = Text, Profile = profileFilter.Text, Source = sourceFilter.Text,
            Filter = stateFilter.Text, Sort = sortFilter.Text, stateFilter.SelectedIndex,
            stateFilter.Items.Count, Rows = cars.Rows.Count, Summary = carSummary.Text, Dashboard = dashboard.Summary
        }));
        for (var index = 0; index < tabs.TabCount; index++)
        {
            tabs.SelectedIndex = index;
            PerformLayout();
            tabs.SelectedTab!.PerformLayout();
            Refresh();
            Application.DoEvents();
            using var bitmap = new Bitmap(Width, Height);
            DrawToBitmap(bitmap, new Rectangle(Point.Empty, Size));
            bitmap.Save(Path.Combine(output, $"ui-{index}.png"));
        }
        // A sample profile with fixed year, power, mileage maximum and exclusive capacity minimum
        // is rendered to ui-profile.png.
        using var profile = new ProfileForm(new SearchProfile
        {
            Year = new(year), Power = new(power), Mileage = new(Max: mileage),
            Capacity = new(capacity, MinExclusive: true), Bodies = ["Kombi"], Damaged = false
        });
        profile.Show(); profile.PerformLayout(); profile.Refresh(); Application.DoEvents();
        using var profileBitmap = new Bitmap(profile.Width, profile.Height);
        profile.DrawToBitmap(profileBitmap, new Rectangle(Point.Empty, profile.Size));
        profileBitmap.Save(Path.Combine(output, "ui-profile.png"));
        profile.Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            photoPreview?.Dispose();
            // Detaching handlers keeps the scheduler and browser from calling into a disposed
            // form.
            scheduler.Changed -= OnChanged;
            scheduler.Progress -= OnProgress;
            browser.Progress -= OnProgress;
            browser.SessionClosed -= BrowserSessionClosed;
            // SystemEvents is static, so a leftover handler would keep the form reachable. It is
            // detached only outside smoke mode.
            if (!smoke) SystemEvents.PowerModeChanged -= PowerChanged;
            timer.Dispose();
            loadingTimer.Dispose();
            tray.Dispose();
            appIcon.Dispose();
            stop.Dispose();
        }
        base.Dispose(disposing);
    }
}
