/*
 * Edits an InspectionTrip object in place. The origin box, the return check box and the address
 * and notes cells write straight into the trip, and each change clears the shown legs and saves
 * the whole trip to path. Fill rebuilds the grid from trip.Stops and raises the loading flag so
 * the grid's change handler ignores rows added by code. Grid row i always stands for
 * trip.Stops[i]; reordering and removal keep this by calling Fill again. Route legs are built only
 * on request and opened through the injected openLink, which lets VerifyUi drive the same window
 * and record the link and the copied text.
 */
using AutoSearcher.Core;

namespace AutoSearcher;

/// <summary>
/// The inspection trip plan: start address, the cars to see in order with the meeting address and
/// notes, a return to the start, and the Google Maps legs. The plan is saved to its file at once
/// when cars were added, after every change, and when the window closes.
/// </summary>
internal sealed class InspectionTripForm : Form
{
    readonly InspectionTrip trip;
    readonly string path;
    readonly Action<string> openLink;
    readonly Action<string> copyText;
    readonly TextBox origin = new() { Width = 430, Margin = new Padding(5, 9, 5, 5), AccessibleName = "Punkt startowy" };
    readonly CheckBox returnToStart = new() { Text = "Powrót do punktu startowego", AutoSize = true, Margin = new Padding(8, 12, 5, 5) };
    readonly DataGridView stops = Ui.Grid();
    readonly ListBox legs = new() { Dock = DockStyle.Bottom, Height = 96, IntegralHeight = false, AccessibleName = "Etapy trasy" };
    readonly Label info = Ui.Label("", 9);
    /// <summary>
    /// True only while Fill repopulates the grid, so rows added by code are neither written back
    /// into the trip nor saved.
    /// </summary>
    bool loading;

    /// <param name="openLink">Opens a route link; null opens it in the default browser.</param>
    /// <param name="copyText">Puts the plan text on the clipboard; null uses the clipboard.</param>
    public InspectionTripForm(InspectionTrip trip, string path, bool changed, Action<string>? openLink = null, Action<string>? copyText = null)
    {
        this.trip = trip; this.path = path;
        // Callers such as VerifyUi pass their own delegates to record the link and the text
        // instead of opening a browser or touching the clipboard.
        this.openLink = openLink ?? WindowsIntegration.OpenLink; this.copyText = copyText ?? Clipboard.SetText;
        Text = "Plan oględzin · FenlaRen"; Font = new Font("Segoe UI", 10); BackColor = Ui.Background;
        StartPosition = FormStartPosition.CenterParent; Size = new Size(1000, 700); MinimumSize = new Size(820, 560); Padding = new Padding(12);
        Ui.Columns(stops, "Samochód", "Adres spotkania", "Notatki");
        // Only the address and notes columns are editable. Column 0 shows text composed by Fill
        // and is never written back.
        stops.ReadOnly = false; stops.Columns[0].ReadOnly = true; stops.MultiSelect = false;
        stops.Columns[0].FillWeight = 130; stops.Columns[1].FillWeight = 150; stops.Columns[2].FillWeight = 120;
        stops.CellValueChanged += (_, e) =>
        {
            // A negative row index belongs to the header row.
            if (loading || e.RowIndex < 0) return;
            // The grid row index is used directly as the index into trip.Stops, which relies on
            // the row order matching the stop order.
            var stop = trip.Stops[e.RowIndex]; var value = stops.Rows[e.RowIndex].Cells[e.ColumnIndex].Value?.ToString() ?? "";
            if (e.ColumnIndex == 1) stop.Address = value; else if (e.ColumnIndex == 2) stop.Notes = value;
            Changed();
        };
        // The values are set before the handlers below are attached, so loading them neither marks
        // a change nor saves.
        origin.Text = trip.Origin; returnToStart.Checked = trip.ReturnToStart;
        origin.TextChanged += (_, _) => { trip.Origin = origin.Text; Changed(); };
        returnToStart.CheckedChanged += (_, _) => { trip.ReturnToStart = returnToStart.Checked; Changed(); };
        legs.DoubleClick += (_, _) => OpenLeg();
        var top = Ui.Flow(Ui.Label("Start"), origin, returnToStart);
        var heading = Ui.Label("Plan oględzin", 17, true).With(l => l.Dock = DockStyle.Top);
        var hint = Ui.Label("Ustal adresy i godziny spotkań ze sprzedającymi. Trasa dzieli się na etapy Google Maps po najwyżej 4 punkty.", 9).With(l => l.Dock = DockStyle.Top);
        var actions = Ui.Flow(Ui.Button("W górę", () => Shift(-1)), Ui.Button("W dół", () => Shift(1)), Ui.Button("Usuń z planu", Remove),
            Ui.Button("Pokaż trasę", ShowLegs, true), Ui.Button("Otwórz etap", OpenLeg), Ui.Button("Kopiuj plan", () => Ui.Try(this, () => copyText(InspectionRoutes.Export(trip)))), Ui.Button("Zamknij", Close));
        actions.Dock = DockStyle.Bottom; info.Dock = DockStyle.Bottom;
        // Docking runs from the last added control: the actions take the bottom edge, then the
        // info line and the legs above them; the heading, hint and start row take the top.
        Controls.Add(stops); Controls.Add(legs); Controls.Add(info); Controls.Add(actions);
        Controls.Add(top); Controls.Add(hint); Controls.Add(heading);
        Fill();
        // When the caller has just added cars, the file is written at once, so the new stops are
        // kept even if the user closes without editing.
        if (changed) Save();
        FormClosed += (_, _) => Save();
    }

    void Fill()
    {
        loading = true;
        stops.Rows.Clear();
        foreach (var stop in trip.Stops) stops.Rows.Add(stop.Title + (stop.ListingLocation.Length > 0 ? " · " + stop.ListingLocation : ""), stop.Address, stop.Notes);
        loading = false;
        info.Text = $"Samochody w planie: {trip.Stops.Count}. Plan: {path}";
    }

    /// <summary>
    /// The listed legs were built from the previous plan, so they are cleared. OpenLeg rebuilds
    /// them when the list is empty.
    /// </summary>
    void Changed() { legs.Items.Clear(); Save(); }

    void Save() => Ui.Try(this, () => InspectionTripFile.Save(path, trip));

    void Shift(int by)
    {
        var index = stops.CurrentRow?.Index ?? -1;
        // For example, with the row at index 1 selected, by = -1 swaps stops 0 and 1. Moving the
        // first row up, moving the last row down, or having no selection changes nothing.
        if (index < 0 || index + by < 0 || index + by >= trip.Stops.Count) return;
        (trip.Stops[index], trip.Stops[index + by]) = (trip.Stops[index + by], trip.Stops[index]);
        // Fill clears the rows, so the selection is set afterwards on the moved car, which lets
        // repeated clicks keep moving the same car.
        Fill(); stops.CurrentCell = stops.Rows[index + by].Cells[0]; Changed();
    }

    void Remove()
    {
        var index = stops.CurrentRow?.Index ?? -1;
        if (index < 0) return;
        trip.Stops.RemoveAt(index);
        Fill(); Changed();
    }

    void ShowLegs() => Ui.Try(this, () =>
    {
        legs.Items.Clear();
        // The list holds the InspectionRouteLeg objects themselves, so OpenLeg can read the URL
        // from the selected item.
        legs.Items.AddRange(InspectionRoutes.Build(trip).Cast<object>().ToArray());
        // Selecting the first leg lets OpenLeg open it without a further click.
        legs.SelectedIndex = 0;
    });

    void OpenLeg() => Ui.Try(this, () =>
    {
        if (legs.Items.Count == 0) ShowLegs();
        // Opens the selected leg, or the first leg when none is selected. If the list still holds
        // nothing, no link is opened.
        if ((legs.SelectedItem ?? legs.Items.Cast<object>().FirstOrDefault()) is InspectionRouteLeg leg) openLink(leg.Url);
    });

    /// <summary>
    /// --trip-ui-smoke: edits a five-car plan in the window and checks the saved file, the legs,
    /// the route link, the copied text and the minimum size. Writes trip-ui.png and
    /// trip-ui-test.json.
    /// </summary>
    public static void VerifyUi(string folder)
    {
        var path = Path.Combine(folder, "trip-ui.json");
        string[] cities = ["Opole", "Legnica", "Gliwice", "Katowice", "Kraków"];
        var trip = new InspectionTrip { Origin = "Wrocław, Polska" };
        // Each listing's City becomes the stop's location, which the check after the edits relies
        // on.
        trip.AddListings(cities.Select((city, i) => new Listing { Source = "OTOMOTO", SourceId = "trip" + i, Title = "Ford Focus " + (i + 1), City = city, Url = "https://www.otomoto.pl/osobowe/oferta/trip" + i }));
        var opened = new List<string>(); string? copied = null;
        using var form = new InspectionTripForm(trip, path, true, opened.Add, text => copied = text);
        form.Show(); Application.DoEvents();
        Button Click(string text) => MainForm.Descendants(form).OfType<Button>().Single(b => b.Text == text).With(b => b.PerformClick());
        if (InspectionTripFile.Load(path).Stops.Count != 5) throw new Exception("Nowe samochody nie zostały zapisane przy otwarciu planu.");
        // Row 1 is the Legnica car, and moving it up makes it the first stop.
        form.stops.CurrentCell = form.stops.Rows[1].Cells[1]; Click("W górę");
        // Row 4 is the Kraków car, so four stops remain.
        form.stops.CurrentCell = form.stops.Rows[4].Cells[1]; Click("Usuń z planu");
        // Setting the cell value raises CellValueChanged, so the address goes through the same
        // path as a typed edit.
        form.stops.Rows[0].Cells[1].Value = "Legnica, Rynek 1";
        form.returnToStart.Checked = true;
        // The file is loaded again to prove that each edit was saved on its own, without closing
        // the window.
        var saved = InspectionTripFile.Load(path);
        if (saved.Stops.Count != 4 || saved.Stops[0].ListingLocation != "Legnica" || saved.Stops[0].Address != "Legnica, Rynek 1" || !saved.ReturnToStart)
            throw new Exception("Zmiany planu nie zostały zapisane.");
        // Four cars and the return are five destinations, so two legs.
        Click("Pokaż trasę");
        if (form.legs.Items.Count != 2) throw new Exception("Trasa nie została podzielona na etapy.");
        Click("Otwórz etap"); Click("Kopiuj plan");
        if (opened.Count != 1 || !opened[0].StartsWith("https://www.google.com/maps/dir/?api=1") || copied?.StartsWith("Plan oględzin · FenlaRen") != true)
            throw new Exception("Nie otwarto etapu trasy lub nie skopiowano planu.");
        form.Size = form.MinimumSize; form.PerformLayout(); Application.DoEvents();
        // At the minimum size, every button must lie wholly inside the client area and the grid
        // must keep at least 120 px of height.
        if (MainForm.Descendants(form).OfType<Button>().Any(b => !form.ClientRectangle.Contains(form.RectangleToClient(b.RectangleToScreen(b.ClientRectangle)))) || form.stops.Height < 120)
            throw new Exception("Plan nie mieści się w minimalnym oknie.");
        using (var image = new Bitmap(form.Width, form.Height))
        {
            form.CaptureScreen(image, new Rectangle(Point.Empty, form.Size));
            image.Save(Path.Combine(folder, "trip-ui.png"));
        }
        form.Close();
        // This is reached only when every check above passed, since each failure throws first, so
        // the flags are written as fixed true values.
        File.WriteAllText(Path.Combine(folder, "trip-ui-test.json"), Json.Write(new { savedOnOpen = true, edited = true, legs = 2, routeOpened = true, copied = true, minimumWindowFits = true }));
    }
}
