/*
 * Handles the grouped offer rows in the cars grid: expanding and collapsing groups of merged
 * copies, detaching one listing from its group, keyboard handling, and the sort table that column
 * header clicks choose from. visibleCarRows maps each grid row index to its row, and expandedCars
 * holds the vehicle ids of open groups, so both survive a RefreshCars. Two self-tests also run,
 * only in the smoke instance. One checks that the diagnostics tab fits the minimum window and that
 * the ZIP export holds its logs. The other fills the store with sample listings and drives the
 * embedded map through page scripts, then writes screenshots and a JSON result.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using AutoSearcher.Core;

namespace AutoSearcher;

internal sealed partial class MainForm : Form
{
	/// <summary>
	/// Keyed by vehicle id rather than row index, so a group stays open while rows are rebuilt or
	/// re-sorted.
	/// </summary>
	private readonly HashSet<string> expandedCars = new(StringComparer.Ordinal);
	/// <summary>
	/// Read by grid row index in ToggleCarGroup, DetachOffer and CarsKeyDown, so its order must
	/// match the rows shown in the cars grid.
	/// </summary>
	private List<OfferTableRow> visibleCarRows = new();
	private Button detachOfferButton = null!;
	private readonly AutoSearcher.Core.Store store;
	private readonly ProductTelemetry telemetry;
	private readonly AutoSearcher.Core.Scheduler scheduler;
	private readonly INotifier notifier;
	private readonly PortalBrowser browser;
	private readonly string folder;
	private readonly EventWaitHandle? openEvent;
	private readonly bool background;
	private readonly bool smoke;
	private readonly Action<string> openListingLink;
	private long? lastOfferOpen;
	private OfferPhotoPreview? photoPreview;
	private readonly CancellationTokenSource stop = new();
	private readonly System.Windows.Forms.Timer timer = new() { Interval = 1000 };
	private readonly System.Windows.Forms.Timer loadingTimer = new() { Interval = 80 };
	private readonly LoadingSpinner loadingSpinner = new() { Dock = DockStyle.Left, Width = 48 };
	private readonly Panel loadingBanner = new() { Dock = DockStyle.Top, Height = 56, BackColor = Color.FromArgb(220, 239, 233), Padding = new Padding(14, 4, 14, 4), Visible = false };
	private readonly Label loadingText = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
	private readonly ProgressBar scanProgress = new() { Dock = DockStyle.Fill, Minimum = 0, Maximum = 100 };
	private readonly Label scanProgressText = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, ForeColor = Ui.Muted };
	private readonly NotifyIcon tray;
	private readonly System.Drawing.Icon appIcon = new(typeof(MainForm).Assembly.GetManifestResourceStream("AutoSearcher.Assets.app.ico")!);
	private readonly TabControl tabs = new() { Dock = DockStyle.Fill };
	private readonly Label status = new();
	private DashboardPanel? dashboard;
	private VinPanel? vinPanel;
	private TabPage? vinPage;
	private TabPage? mapPage;
	private VehicleMapForm? vehicleMap;
	private readonly CheckBox onlyNew = new() { Text = "Tylko nowe i zmiany ceny", AutoSize = true, Margin = new Padding(8, 12, 5, 5) };
	private readonly Label carSummary = Ui.Label("", 9).With(l => l.Dock = DockStyle.Top);
	private readonly DataGridView cars = Ui.Grid();
	private readonly DataGridView profiles = Ui.Grid();
	private readonly DataGridView sourceGrid = Ui.Grid().With(g => g.ScrollBars = ScrollBars.Vertical); // Mono flips a horizontal bar on and off forever with wrapped, auto-height rows
	private readonly ComboBox profileFilter = Ui.Combo("Wszystkie profile");
	private readonly ComboBox sourceFilter = Ui.Combo("Wszystkie portale");
	private readonly ComboBox stateFilter = Ui.Combo(["Wszystkie", .. OfferView.Statuses]);
	/// <summary>
	/// Items are the CarSortOptions labels in the same order, so SelectedIndex is also an index
	/// into CarSortOptions.
	/// </summary>
	private readonly ComboBox sortFilter = Ui.Combo(CarSortOptions.Select(o => o.Label).ToArray());
	private readonly TextBox search = new() { Width = 220, Margin = new Padding(5, 9, 5, 5), AccessibleName = "Szukaj w ogłoszeniach" };
	private readonly TextBox diagnostic = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, BackColor = Color.White };
	private readonly Button pause;
	private readonly Button scanButton;
	private Button deleteCarsButton = null!;
	private readonly Label selectionCount = Ui.Label("Zaznaczone: 0", 9);
	private readonly ToolStripMenuItem scanMenuItem = new("Sprawdź teraz");
	private bool exiting;
	private bool refreshing;
	private string? lastViewLog;
	private DateTimeOffset nextTick;
	private Task? scanTask;
	private bool privacyAsked;

	/// <summary>
	/// Out-of-range indexes and groups with fewer than two copies are ignored. A null expand
	/// toggles the group, while true or false forces it open or closed. Any change triggers a full
	/// RefreshCars(false).
	/// </summary>
	private void ToggleCarGroup(int index, bool? expand = null)
	{
		if (index < 0 || index >= visibleCarRows.Count)
		{
			return;
		}
		var row = visibleCarRows[index];
		if (row.Group.Offer.Copies.Length < 2)
		{
			return;
		}
		var id = row.Listing.VehicleId;
		// Example: with expand null and the id not yet stored, the condition is true and the group
		// opens.
		if (expand ?? !expandedCars.Contains(id))
		{
			expandedCars.Add(id);
		}
		else
		{
			expandedCars.Remove(id);
		}
		RefreshCars(false);
	}

	/// <summary>
	/// Acts on the current grid row only, and only when its group has at least two copies.
	/// store.Split takes the listing's key, and RefreshViews follows because the grouping has
	/// changed.
	/// </summary>
	private void DetachOffer()
	{
		var index = cars.CurrentRow?.Index ?? -1;
		if (index < 0 || index >= visibleCarRows.Count || visibleCarRows[index].Group.Offer.Copies.Length < 2)
		{
			return;
		}
		var listing = visibleCarRows[index].Listing;
		store.Split(listing.Key);
		RefreshViews();
		status.Text = "Odłączono ogłoszenie z " + listing.Source + ". Nie zostanie ponownie połączone automatycznie.";
	}

	/// <summary>
	/// Only unmodified keys are handled. Setting Handled and SuppressKeyPress stops the grid's
	/// default handling, such as Enter moving to the next row.
	/// </summary>
	private void CarsKeyDown(object? sender, KeyEventArgs e)
	{
		if (e.Modifiers != Keys.None)
		{
			return;
		}
		if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right)
		{
			e.Handled = true;
			e.SuppressKeyPress = true;
			// Right always expands and Left always collapses, rather than toggling.
			ToggleCarGroup(cars.CurrentRow?.Index ?? -1, e.KeyCode == Keys.Right);
			return;
		}
		if (e.KeyCode != Keys.Return)
		{
			return;
		}
		e.Handled = true;
		e.SuppressKeyPress = true;
		// Enter on the group column toggles the group; on any other column it opens the offer.
		if (cars.CurrentCell?.OwningColumn?.Name == "OfferGroup")
		{
			ToggleCarGroup(cars.CurrentRow?.Index ?? -1);
		}
		else
		{
			OpenOfferAtRow(cars.CurrentRow?.Index ?? -1);
		}
	}

	/// <summary>
	/// The four presets come first, so index 0 is newest first (Detected, descending). Every other
	/// field and direction pair not yet present is then appended, labelled from names indexed by
	/// the field's integer value. Example: Price ascending already exists as "Cena rosnąco", so
	/// only "Cena malejąco" is added for Price.
	/// </summary>
	private static CarSortOption[] CreateCarSortOptions()
	{
		var options = new List<CarSortOption>
		{
			new("Najnowsze", OfferSortField.Detected, true),
			new("Cena rosnąco", OfferSortField.Price, false),
			new("Rocznik malejąco", OfferSortField.Year, true),
			new("Przebieg rosnąco", OfferSortField.Mileage, false)
		};
		var direction = new[] { "rosnąco", "malejąco" };
		// Must stay in OfferSortField order, because it is indexed by (int)field.
		var names = new[] { "Stan", "Samochód", "Cena", "Rocznik", "Przebieg", "Moc", "Portale", "Profil", "Wykryto" };
		foreach (var field in Enum.GetValues<OfferSortField>())
		{
			foreach (var descending in new[] { false, true })
			{
				if (!options.Any(x => x.Field == field && x.Descending == descending))
				{
					options.Add(new(names[(int)field] + " " + direction[descending ? 1 : 0], field, descending));
				}
			}
		}
		return options.ToArray();
	}

	private void CarsColumnHeaderClick(object? sender, DataGridViewCellMouseEventArgs e)
	{
		// Only left clicks on the first nine columns count, and the column index is cast directly
		// to OfferSortField, so those columns must follow the enum order.
		if (e.ColumnIndex < 0 || e.ColumnIndex >= 9 || e.Button != MouseButtons.Left)
		{
			return;
		}
		var field = (OfferSortField)e.ColumnIndex;
		var current = CarSortOptions[sortFilter.SelectedIndex];
		// Clicking the column already sorted flips its direction. A new column starts descending
		// for Year and Detected, and ascending for the rest.
		var descending = current.Field == field
			? !current.Descending
			: field is OfferSortField.Year or OfferSortField.Detected;
		// Example: if the current sort is Price ascending, clicking the Price column picks Price
		// descending. The table built by CreateCarSortOptions holds both directions of every enum
		// field, so the lookup finds an entry.
		sortFilter.SelectedIndex = Array.FindIndex(CarSortOptions, x => x.Field == field && x.Descending == descending);
	}

	/// <summary>
	/// Throws outside the smoke instance. It shrinks the window to MinimumSize on the diagnostics
	/// tab and checks that the export button lies fully inside the page, with at least 80 px of
	/// source grid and 40 px of log. It then exports a ZIP that must contain sync.log and
	/// system.json, and saves a screenshot and a JSON result. The finally block restores the
	/// original size even when a check throws.
	/// </summary>
	internal void VerifyDiagnosticsUi(string output)
	{
		if (!smoke)
		{
			throw new InvalidOperationException("Test diagnostyki wymaga izolowanej instancji.");
		}
		static IEnumerable<Control> Descendants(Control parent)
		{
			foreach (Control child in parent.Controls)
			{
				yield return child;
				foreach (var nested in Descendants(child))
				{
					yield return nested;
				}
			}
		}
		var original = Size;
		try
		{
			tabs.SelectedIndex = 3;
			Size = MinimumSize;
			PerformLayout();
			// Pumps pending messages so the layout sizes are final before they are measured.
			Application.DoEvents();

			var page = tabs.SelectedTab!;
			var button = Descendants(page).OfType<Button>().Single(b => b.Text == "Zapisz diagnostykę ZIP");
			// Going through screen coordinates gives the button's bounds in page coordinates,
			// whatever containers lie between them.
			var area = page.RectangleToClient(button.RectangleToScreen(button.ClientRectangle));
			if (!button.Visible || !page.ClientRectangle.Contains(area) || sourceGrid.Height < 80 || diagnostic.Height < 40)
			{
				throw new Exception("Diagnostyka nie mieści się w minimalnym oknie.");
			}

			Log.Sync.Write("ui.smoke", ("export", true));
			var zip = Path.Combine(output, "diagnostics-ui.zip");
			// Splitting on '+' drops any build metadata suffix from the version.
			Log.SyncFile.Export(zip, store, Application.ProductVersion.Split('+')[0]);
			using (var archive = System.IO.Compression.ZipFile.OpenRead(zip))
			{
				if (archive.GetEntry("sync.log") == null || archive.GetEntry("system.json") == null)
				{
					throw new Exception("Brak logów lub konfiguracji technicznej w paczce.");
				}
			}

			using var image = new Bitmap(Width, Height);
			DrawToBitmap(image, new Rectangle(Point.Empty, Size));
			image.Save(Path.Combine(output, "diagnostics-minimum.png"));
			File.WriteAllText(Path.Combine(output, "diagnostics-ui-test.json"), Json.Write(new
			{
				panelVisible = true,
				exportAvailable = true,
				sourcesVisible = true,
				logVisible = true
			}));
		}
		finally
		{
			Size = original;
		}
	}

	/// <summary>
	/// Throws outside the smoke instance. It saves a profile and three listings at one location and
	/// opens the map tab. It then checks that the map is embedded and keeps its selection, zoom and
	/// centre across tab switches and refreshes. Further checks cover removal of a hidden car, the
	/// map showing only grid-selected cars, and the planner being owned by this window. The map
	/// must also fit the minimum window and still fit while the loading banner shows.
	/// </summary>
	internal async Task VerifyEmbeddedMap(string output)
	{
		if (!smoke)
		{
			throw new InvalidOperationException("Test wymaga izolowanej instancji.");
		}

		var profile = new SearchProfile
		{
			Name = "Ford Focus",
			Make = "Ford",
			Model = "Focus",
			Sources = new[] { "OTOMOTO" }
		};
		store.SaveProfile(profile);
		Listing Sample(string id)
		{
			var item = Photo("OTOMOTO", id);
			item.Latitude = 51.1;
			item.Longitude = 17.0;
			item.Make = "Ford";
			item.Model = "Focus";
			return item;
		}

		void Save(params Listing[] items)
		{
			// Each listing is ingested on its own, with scan state keyed as profile id, a colon,
			// then source.
			foreach (var item in items) store.Ingest([item], profile, item.Source, new ScanResult([item], true, "Test"), store.State(profile.Id + ":" + item.Source), store.Settings());
		}

		Save(Sample("first"), Sample("second"), Sample("third"));
		RefreshViews();
		// The map is expected to be created only when its tab is first selected, so an existing
		// instance here fails the test.
		if (vehicleMap != null)
		{
			throw new Exception("Mapa została utworzona przed otwarciem zakładki.");
		}
		tabs.SelectedTab = mapPage!;
		var map = vehicleMap ?? throw new Exception("Brak mapy w zakładce.");
		await map.MapTestReady;
		if (map.TopLevel || map.Parent != mapPage || map.Dock != DockStyle.Fill || !map.Visible)
		{
			throw new Exception("Mapa nie jest osadzona w głównym oknie.");
		}
		async Task<string> Script(string code)
		{
			// Page scripts must run on the map's thread. Calls from the thread pool, such as
			// WaitForMapState through WaitFor, are marshalled with Invoke.
			if (map.InvokeRequired)
			{
				return await ((Task<string>)map.Invoke(() => map.MapTestScript(code)));
			}
			return await map.MapTestScript(code);
		}
		// WaitFor runs WaitForMapState on the thread pool, which reaches the page through the
		// map's thread (map.Invoke).
		Task WaitFor(string condition, string description) => Task.Run(() => WaitForMapState(map, condition, description));
		Task WaitUntil(string condition) => WaitFor(condition, condition);

		await WaitFor("window.fenlarenMap.state().count===3 && document.body.classList.contains('embedded') && !document.querySelector('#refresh').hidden", "Dane i tryb osadzony");
		// Turns off the viewport option, ticks the first car and sets a fixed view, then stores
		// the chosen id and centre on window for the later comparisons.
		await Script("document.querySelector('#viewport').checked=false;document.querySelector('#viewport').dispatchEvent(new Event('change'));document.querySelector('[data-car-check]').click();window.fenlarenMap.map.setView([51.12,17.03],12,{animate:false});window.testChoice=window.fenlarenMap.state().selected[0];window.testCenter=JSON.stringify(window.fenlarenMap.map.getCenter());");

		// Switches away and back, and the map must be the same instance afterwards.
		tabs.SelectedIndex = 1;
		await Task.Delay(100);
		tabs.SelectedTab = mapPage!;
		await Task.Delay(200);
		if (!ReferenceEquals(map, vehicleMap))
		{
			throw new Exception("Zmiana zakładki odtworzyła mapę.");
		}
		// Centres are compared in projected pixels, so any drift of at most 1 px counts as
		// unchanged.
		await WaitFor("window.fenlarenMap.state().selected.includes(window.testChoice) && window.fenlarenMap.map.getZoom()===12 && window.fenlarenMap.map.project(window.fenlarenMap.map.getCenter()).distanceTo(window.fenlarenMap.map.project(JSON.parse(window.testCenter)))<=1", "Zachowanie wyboru i rejonu");

		// A fourth listing plus a page refresh must raise the count to 4 without losing the
		// selection or the region.
		Save(Sample("fourth"));
		await Script("document.querySelector('#refresh').click();");
		await WaitUntil("window.fenlarenMap.state().count===4");
		await WaitFor("window.fenlarenMap.state().selected.includes(window.testChoice) && window.fenlarenMap.map.project(window.fenlarenMap.map.getCenter()).distanceTo(window.fenlarenMap.map.project(JSON.parse(window.testCenter)))<=1", "Odświeżenie bez utraty rejonu i wyboru");

		// The script result is a JSON string, so it is deserialized to get the raw id before that
		// car is hidden. After a refresh the count drops to 3 and the selection empties.
		var saved = JsonSerializer.Deserialize<string>(await Script("window.testChoice"))!;
		store.SetFlags(saved, hidden: true);
		await Script("document.querySelector('#refresh').click();");
		await WaitUntil("window.fenlarenMap.state().count===3 && window.fenlarenMap.state().selected.length===0");

		tabs.SelectedIndex = 1;
		RefreshViews();
		cars.ClearSelection();
		// Two selected grid rows make ShowVehicleMap open the map in 'selected' mode with exactly
		// those two cars.
		cars.Rows[0].Selected = true;
		cars.Rows[1].Selected = true;
		ShowVehicleMap();
		await WaitUntil("document.querySelector('#mode').value==='selected' && window.fenlarenMap.state().count===2");
		await Script("document.querySelector('#select-region').click();");
		// RunContinuationsAsynchronously keeps the awaiting code from running inside the timer's
		// Tick handler.
		var planOpened = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
		using (var planTimer = new System.Windows.Forms.Timer { Interval = 100 })
		{
			// Polls every 100 ms for the planner dialog, closes it and records whether this form
			// owns it. The timer is stopped first so the result is set only once.
			planTimer.Tick += (_, _) =>
			{
				var dialog = Application.OpenForms.OfType<InspectionTripForm>().FirstOrDefault();
				if (dialog == null)
				{
					return;
				}
				planTimer.Stop();
				dialog.Close();
				planOpened.SetResult(ReferenceEquals(dialog.Owner, this));
			};
			planTimer.Start();
			await Script("document.querySelector('#plan').click();");
			// WaitAsync throws if the dialog does not appear within 10 seconds. The saved trip in
			// the data folder must then list two stops.
			if (!await planOpened.Task.WaitAsync(TimeSpan.FromSeconds(10)) || InspectionTripFile.Load(Path.Combine(folder, "inspection-trip.json")).Stops.Count != 2)
			{
				throw new Exception("Planer nie ma głównego okna jako właściciela lub nie otrzymał dwóch aut.");
			}
		}

		Size = MinimumSize;
		await Task.Delay(250);
		await WaitFor("document.documentElement.scrollWidth<=innerWidth && document.querySelector('#map').clientHeight>=200 && document.querySelector('#plan').getBoundingClientRect().bottom<=innerHeight", "Mapa i przyciski mieszczą się w minimalnym oknie");
		await map.CaptureMapTest(Path.Combine(output, "embedded-map-minimum.png"));
		using (var combined = new Bitmap(Width, Height))
		{
			DrawToBitmap(combined, new Rectangle(Point.Empty, Size));
			using var image = Image.FromFile(Path.Combine(output, "embedded-map-minimum.png"));
			using var g = Graphics.FromImage(combined);
			var point = PointToClient(map.PointToScreen(Point.Empty));
			// DrawToBitmap draws the whole window including its frame, so the client origin is
			// shifted by half the side-border width and by the title bar height. Example: a width
			// difference of 16 and a height difference of 39 shift the point by 8 and 31.
			point.Offset((Width - ClientSize.Width) / 2, Height - ClientSize.Height - (Width - ClientSize.Width) / 2);
			g.DrawImage(image, new Rectangle(point, map.ClientSize));
			combined.Save(Path.Combine(output, "embedded-map-window.png"));
		}

		// Showing the loading banner mimics a running scan, and the map must still keep at least
		// 140 px of height with the plan button in view.
		loadingBanner.Visible = true;
		PerformLayout();
		await Task.Delay(150);
		await WaitFor("document.querySelector('#map').clientHeight>=140 && document.querySelector('#plan').getBoundingClientRect().bottom<=innerHeight", "Mapa podczas skanowania");
		File.WriteAllText(Path.Combine(output, "embedded-map-test.json"), Json.Write(new
		{
			embedded = true,
			mapDoesNotCover = true,
			selectionAndRegionPreserved = true,
			listRefreshPreserved = true,
			visibleOnlySelection = true,
			planUsedMapCars = true,
			tabSwitchPreservedMap = true,
			minimumWindowFits = true,
			scanningMapFits = true,
			hiddenCarRemoved = true,
			planOwnedByMainWindow = true,
			workflowWasCancelled = 0
		}));
	}
}
