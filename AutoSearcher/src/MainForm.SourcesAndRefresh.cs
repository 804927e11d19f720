/*
 * Builds the sources-and-diagnostics page and the settings page of the main window, and repaints
 * the shared grids from the store. RefreshViews reads profiles, listings, states and settings once
 * and feeds the dashboard. It then rebuilds the profile grid, the profile filter and the source
 * grid, keeping the earlier selections by profile Id. Last it calls RefreshCars and
 * RefreshLoading. RefreshLoading overlays live scheduler state on the rows RefreshViews just
 * created, so it has to run after the grids are refilled.
 */
using AutoSearcher.Core;

namespace AutoSearcher;

internal sealed partial class MainForm : Form
{
    private void BuildSources()
    {
        var page = Page("Źródła i diagnostyka");
        Ui.Columns(sourceGrid, "Portal", "Integracja", "Ostatni wynik / ograniczenia"); sourceGrid.Columns[2].FillWeight = 450; sourceGrid.DefaultCellStyle.WrapMode = DataGridViewTriState.True; sourceGrid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells; sourceGrid.CellDoubleClick += (_, e) =>
        {
            // State keys have the form profileId:portalName (see the runtime lookup in
            // RefreshViews), so the suffix match collects one status line per profile that uses
            // this portal.
            if (e.RowIndex >= 0 && sourceGrid.Rows[e.RowIndex].Tag is PortalInfo portal)
                MessageBox.Show(this, portal.Explanation + "\n\n" + string.Join("\n", store.States().Where(s => s.Key.EndsWith(":" + portal.Name)).Select(s => s.Status)), portal.Name);
        };
        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 300, Panel1MinSize = 120, Panel2MinSize = 90, Height = 600 };
        // The top pane holds the per-portal grid and the bottom pane holds the diagnostics text
        // that RefreshViews fills from store.Diagnostics().
        split.Panel1.Controls.Add(sourceGrid); split.Panel2.Controls.Add(diagnostic);
        var actions = Ui.Flow(Ui.Button("Otwórz portal ręcznie", () => Ui.Try(this, () => { if (sourceGrid.CurrentRow?.Tag is PortalInfo p) WindowsIntegration.OpenLink(p.Url); }), false),
            Ui.Button("Sesja Marketplace", async () => { try { await browser.ShowAsync("Marketplace", false); } catch (Exception ex) { Ui.Error(this, ex); } }, false),
            Ui.Button("Odśwież stan", RefreshViews, false),
            Ui.Button("Folder danych i logów", () => WindowsIntegration.OpenFolder(folder), false));
        var diagnosticsRow = Ui.Flow(Ui.Button("Zapisz diagnostykę ZIP", ExportSyncDiagnostics, true), Ui.Label("Do zgłoszenia problemu z wyszukiwaniem. Bez bazy ofert i danych logowania.", 9f, false));
        page.Controls.Add(split); page.Controls.Add(diagnosticsRow); page.Controls.Add(actions);
    }
    private void ExportSyncDiagnostics() => Ui.Try(this, () =>
    {
        // The default name carries local time to the minute, so two exports within the same minute
        // propose the same file name.
        using var dialog = new SaveFileDialog { Filter = "Diagnostyka TorneZa (*.zip)|*.zip", DefaultExt = "zip", FileName = "FenlaRen-diagnostyka-" + DateTime.Now.ToString("yyyy-MM-dd-HHmm") + ".zip" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Splitting on '+' drops any build metadata from the version, so "1.4.0+abc" becomes
        // "1.4.0".
        Log.SyncFile.Export(dialog.FileName, store, Application.ProductVersion.Split('+')[0]);
        // The warning is appended only when the log writer recorded an error on its last write.
        MessageBox.Show(this, "Zapisano paczkę diagnostyczną. Dołącz ją do zgłoszenia wraz z godziną problemu i nazwą portalu." + (Log.SyncFile.LastWriteError == null ? "" : "\nUwaga: ostatni zapis logu nie powiódł się; paczka może być niepełna."), "Diagnostyka TorneZa", MessageBoxButtons.OK, MessageBoxIcon.Information);
    });
    private void BuildSettings() => Page("Ustawienia").Controls.Add(new SettingsPanel(store, notifier, folder, RefreshViews, browser, telemetry) { Dock = DockStyle.Fill });
    public void RefreshViews()
    {
        // RefreshViews is public and is handed to SettingsPanel as a callback, so it returns early
        // once the form is disposed.
        if (IsDisposed) return;
        // The refreshing flag is true while the grids are cleared and refilled, and it is reset
        // before RefreshCars and RefreshLoading run.
        refreshing = true;
        // The selected Id is read before Rows.Clear() so the same profile can be reselected after
        // the rebuild.
        var selectedProfile = (profiles.CurrentRow?.Tag as SearchProfile)?.Id;
        var list = store.Profiles(); var allListings = store.Listings();
        // Keys starting with "portal:" are left out, so only the per-profile keys remain for the
        // source grid.
        var states = store.States(); var sourceStates = states.Where(s => !s.Key.StartsWith("portal:")).ToList();
        var settings = store.Settings();
        dashboard.UpdateData(list, allListings, states, settings, scheduler);
        photoPreview.Enabled = settings.ShowPhotoPreview;
        pause.Text = settings.Paused ? "Wznów" : "Wstrzymaj";
        profiles.Rows.Clear();
        foreach (var p in list)
        {
            // Make and Model are joined and trimmed: for example "Audi" with an empty model gives
            // "Audi", and both empty gives "Dowolne".
            var rowIndex = profiles.Rows.Add(p.Enabled ? "Aktywny" : "Wstrzymany", p.Name,
                (string.Join(" ", new[] { p.Make, p.Model }).Trim() is { Length: > 0 } car ? car : "Dowolne"),
                p.Year.Active ? p.Year.ToString() : "Dowolny", p.Price.Active ? p.Price.ToString() : "Dowolna",
                string.Join(", ", p.Sources));
            profiles.Rows[rowIndex].Tag = p; if (p.Id == selectedProfile) profiles.CurrentCell = profiles.Rows[rowIndex].Cells[0];
        }
        var selectedFilter = (profileFilter.SelectedItem as SearchProfile)?.Id;
        profileFilter.Items.Clear(); profileFilter.Items.Add("Wszystkie profile"); foreach (var p in list) profileFilter.Items.Add(p);
        // Index 0 is the all-profiles entry, and it stays selected when the earlier filtered
        // profile no longer exists.
        profileFilter.SelectedIndex = 0; for (var i = 1; i < profileFilter.Items.Count; i++) if (profileFilter.Items[i] is SearchProfile p && p.Id == selectedFilter) profileFilter.SelectedIndex = i;
        sourceGrid.Rows.Clear();
        foreach (var source in PortalCatalog.All)
        {
            var chosen = list.Where(p => p.Enabled && p.Sources.Contains(source.Name)).ToList();
            // Runtimes are only the states of enabled profiles that picked this portal.
            var runtimes = sourceStates.Where(s => chosen.Any(p => s.Key == $"{p.Id}:{source.Name}")).ToList();
            var canScan = PortalCatalog.CanScan(source.Name, settings);
            // The first matching case wins. The order is: no profile chose the portal, the portal
            // cannot scan, a session failure, a configuration need, any failures, initialized, and
            // otherwise ready.
            var sourceStatus = chosen.Count == 0 ? "Nie wybrano w profilach" : !canScan ? source.State : runtimes.Any(s => s.LocalSetupFailure) ? "Sprawdź sesję portalu" : runtimes.Any(s => s.ConfigurationRequired) ? "Wymaga konfiguracji profilu" : runtimes.Any(s => s.Failures > 0) ? "Tymczasowo niedostępny" : runtimes.Any(s => s.Initialized) ? "Działa · zobacz zakres" : "Gotowy do sprawdzenia";
            // The third column shows a hint on how to enable the portal, or the joined runtime
            // statuses, or the catalog explanation when it cannot scan or has no states yet.
            var rowIndex = sourceGrid.Rows.Add(source.Name, sourceStatus, chosen.Count == 0 ? $"Profile → Edytuj → zaznacz {source.Name} i zapisz profil." : canScan && runtimes.Count > 0 ? string.Join(" | ", runtimes.Select(s => s.Status)) : source.Explanation);
            sourceGrid.Rows[rowIndex].Tag = source;
            // An active scan overrides columns 1 and 2 with a scanning label and each scan's
            // progress.
            if (scheduler.ActiveScans.Any(a => a.Source == source.Name)) { sourceGrid.Rows[rowIndex].Cells[1].Value = "Skanowanie…"; sourceGrid.Rows[rowIndex].Cells[2].Value = string.Join(" | ", scheduler.ActiveScans.Where(a => a.Source == source.Name).Select(a => a.Progress)); }
        }
        diagnostic.Text = store.Diagnostics();
        refreshing = false;
        RefreshCars(false);
        RefreshLoading();
    }
    private void RefreshLoading()
    {
        // Scan controls also stay busy while exiting, even when the scheduler is idle.
        SetScanBusy(scheduler.IsRunning || exiting);
        scanProgress.Value = scheduler.ProgressPercent;
        scanProgressText.Text = scheduler.ProgressCaption;
        var busy = scheduler.ActiveProfileId != null;
        loadingBanner.Visible = busy;
        if (busy)
        {
            var active = scheduler.ActiveScans;
            // The portal count is the number of active scans, while the profile count uses
            // distinct profile Ids.
            loadingText.Text = $"Skanowanie równoległe · portale: {active.Length} · profile: {active.Select(a => a.ProfileId).Distinct().Count()}\n{string.Join(" | ", active.Select(a => a.Source + ": " + a.Profile))}";
            loadingTimer.Start();
        }
        else { loadingTimer.Stop(); loadingSpinner.Angle = 0; loadingText.Text = ""; }
        foreach (DataGridViewRow row in profiles.Rows)
        {
            if (row.Tag is not SearchProfile p) continue;
            var running = scheduler.ActiveScans.Any(a => a.ProfileId == p.Id);
            // The left padding scales 34 px at 96 DPI by the device DPI using integer math, so at
            // 144 DPI it is 34*144/96 = 51 px.
            row.Cells[0].Value = running ? "Pobieranie…" : p.Enabled ? "Aktywny" : "Wstrzymany"; row.Cells[0].Style.Padding = running ? new Padding(34 * this.DeviceDpi / 96, 5, 5, 5) : new Padding(5); row.Cells[0].ToolTipText = running ? string.Join(" | ", scheduler.ActiveScans.Where(a => a.ProfileId == p.Id).Select(a => a.Progress)) : "";
        }
    }
}
