/*
 * A panel for decoding a VIN and keeping a local archive of the reports. The user picks a brand, a
 * decoder and a VIN, then gets a report in one of three ways: a direct fetch for the "nhtsa"
 * provider, a modal VinBrowserForm for the other providers, or text pasted into a dialog. Each new
 * report goes through Save, which stores it in Store, reloads the saved-reports list and shows it
 * in a filterable grid and a raw text tab. When the user changes the VIN, brand or provider,
 * ClearResult runs; the loading flag mutes those change handlers while code sets the controls
 * itself. selectionRevision and the decoding token source discard fetch results that a later
 * change has overtaken.
 */
namespace AutoSearcher;

using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AutoSearcher.Core;

/// <summary>VIN decoder launcher and local archive of decoded reports.</summary>
internal sealed class VinPanel : UserControl
{
    private readonly Store store;
    private readonly string folder;
    private readonly ComboBox brand;
    private readonly Button openDecoder;
    private readonly TextBox vin;
    private readonly ComboBox provider;
    private readonly ComboBox saved;
    private readonly Label hint;
    private readonly Label status;
    private readonly DataGridView fields;
    private readonly TextBox text;
    private readonly TextBox filter;
    private readonly Button copyReport;
    private readonly Button export;
    private readonly Button delete;
    /// <summary>
    /// Non-null only while a provider fetch is awaited; it blocks a second OpenDecoder run and lets
    /// ClearResult, Display and disposal cancel the request.
    /// </summary>
    private CancellationTokenSource? decoding;
    private VinReport? current;
    /// <summary>
    /// True while code sets the VIN, brand and provider controls itself, so their change handlers
    /// neither clear the result nor suggest a new decoder.
    /// </summary>
    private bool loading;
    /// <summary>
    /// Incremented by ClearResult and Display; OpenDecoder compares the value it read before
    /// awaiting with the current one and drops any result or error whose selection has changed
    /// since.
    /// </summary>
    private int selectionRevision;

    /// <summary>
    /// Relies on a selected item; the constructor selects the first provider before anything reads
    /// this.
    /// </summary>
    private VinProvider SelectedProvider => (VinProvider)provider.SelectedItem!;

    public VinPanel(Store store, string folder)
    {
        this.store = store;
        this.folder = folder;
        Dock = DockStyle.Fill;
        BackColor = Ui.Background;
        brand = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 165, Margin = new(5, 9, 5, 5), AccessibleName = "Marka — dobór dekodera" };
        vin = new() { Width = 235, CharacterCasing = CharacterCasing.Upper, PlaceholderText = "Wpisz 17-znakowy VIN", AccessibleName = "Numer VIN", Margin = new(5, 9, 5, 5) };
        provider = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 380, Margin = new(5, 9, 5, 5), AccessibleName = "Dekoder VIN" };
        provider.Width = 300;
        provider.DropDownWidth = 600;
        vin.Width = 205;
        // The provider list must be filled and selected before hint.Text reads SelectedProvider
        // further down.
        provider.Items.AddRange(VinDecoding.Providers);
        provider.SelectedIndex = 0;
        brand.Items.AddRange(VinDecoding.Brands);
        // The change handlers are attached only at the end of the constructor, so these initial
        // selections trigger neither ClearResult nor a provider suggestion.
        brand.SelectedItem = "Ford";
        saved = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 340, DropDownWidth = 850, DisplayMember = "Display", Margin = new(5, 9, 5, 5), AccessibleName = "Zapisane raporty VIN" };
        hint = new() { AutoSize = true, MaximumSize = new(900, 0), Margin = new(10, 4, 10, 8) };
        status = new() { Dock = DockStyle.Bottom, Height = 44, Padding = new(6), AutoEllipsis = true, ForeColor = Ui.Muted };
        openDecoder = Ui.Button("Otwórz dekoder", async () => await OpenDecoder(), true);
        Label title;
        TableLayoutPanel top = new() { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1 };
        top.ColumnStyles.Add(new(SizeType.Percent, 100f));
        title = Ui.Label("VIN · dane i wyposażenie", 16f, true);
        title.Margin = new(6, 0, 6, 3);
        top.Controls.Add(title);
        top.Controls.Add(CompactFlow(brand, vin, provider, openDecoder));
        top.Controls.Add(hint);
        top.Controls.Add(CompactFlow(
            Ui.Button("Kopiuj VIN", () => Run(() => Clipboard.SetText(ValidVin())), false),
            Ui.Button("W przeglądarce", () => Run(() =>
            {
                var value = ValidVin();
                Clipboard.SetText(value);
                // The VIN goes to the clipboard before the lookup page opens; the status then
                // points the user to pasting the decoded result.
                WindowsIntegration.OpenLink(SelectedProvider.LookupUrl(value)!);
                status.Text = "VIN skopiowany. Po dekodowaniu skopiuj wynik i wybierz „Wklej wynik”.";
            }), false),
            Ui.Button("Wklej wynik", PasteResult),
            Ui.Label("Zapisane:", 10f, false),
            saved,
            Ui.Button("Wczytaj zapisany", LoadSaved)));

        hint.Text = SelectedProvider.Hint;
        TabControl tabs = new() { Dock = DockStyle.Fill };
        TabPage report = new("Dane i wyposażenie") { Padding = new(6), BackColor = Ui.Background };
        TabPage raw = new("Pełny raport / tekst") { Padding = new(6) };
        fields = Ui.Grid();
        text = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, BackColor = Color.White, AccessibleName = "Pełny raport VIN" };
        Ui.Columns(fields, ["Sekcja", "Parametr", "Wartość źródłowa"]);
        fields.Columns[0].FillWeight = 65f;
        fields.Columns[1].FillWeight = 120f;
        fields.Columns[2].FillWeight = 200f;
        fields.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        fields.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
        filter = new() { Width = 260, PlaceholderText = "Szukaj w danych i wyposażeniu…", Margin = new(5, 9, 5, 5) };
        report.Controls.Add(fields);
        report.Controls.Add(CompactFlow(filter));
        raw.Controls.Add(text);
        tabs.TabPages.Add(report);
        tabs.TabPages.Add(raw);

        copyReport = Ui.Button("Kopiuj raport", () => Run(() => { if (current is not null) Clipboard.SetText(current.ExportText()); }), false);
        export = Ui.Button("Zapisz raport TXT", Export, false);
        delete = Ui.Button("Usuń zapisany wynik", Delete, false);
        FlowLayoutPanel results = CompactFlow(copyReport, export, delete);
        results.Dock = DockStyle.Bottom;
        Controls.Add(tabs);
        Controls.Add(top);
        Controls.Add(results);
        Controls.Add(status);

        // The "nhtsa" provider fetches data in place and the others open a browser form, so the
        // caption follows the choice; a switch made by the user also drops the shown report.
        provider.SelectedIndexChanged += (_, _) => {
            hint.Text = SelectedProvider.Hint;
            openDecoder.Text = SelectedProvider.Id == "nhtsa" ? "Pobierz dane VIN" : "Otwórz dekoder";
            if (!loading) ClearResult();
        };
        // The hint wraps at the panel width minus 30 but never below 400 pixels, e.g. a 700-pixel
        // panel gives 670. Below 440 pixels of height the title and hint are hidden.
        Resize += (_, _) => {
            hint.MaximumSize = new(Math.Max(400, Width - 30), 0);
            title.Visible = hint.Visible = Height >= 440;
        };
        // A brand chosen by the user selects the decoder VinDecoding.Suggest proposes for it, then
        // clears the result.
        brand.SelectedIndexChanged += (_, _) => { if (!loading) { provider.SelectedItem = VinDecoding.Suggest(brand.SelectedItem?.ToString()); ClearResult(); } };
        vin.TextChanged += (_, _) => { if (!loading) ClearResult(); };
        // Typing in the filter only re-filters the current report and never clears it.
        filter.TextChanged += (_, _) => ShowFields();
        ClearResult();
        RefreshArchive();
        // Cancels a pending fetch on disposal; the IsDisposed checks in OpenDecoder then keep it
        // from touching the controls.
        Disposed += (_, _) => decoding?.Cancel();
    }

    private static FlowLayoutPanel CompactFlow(params Control[] controls)
    { FlowLayoutPanel row = Ui.Flow(controls); row.Padding = Padding.Empty; row.Margin = Padding.Empty; return row; }

    /// <summary>
    /// Fills the panel from a listing. The provider comes from the listing's make, and the brand is
    /// the first entry whose normalized text equals the make, else the first brand. Afterwards it
    /// shows a stored report for the same normalized VIN and the selected provider id, or a status
    /// explaining the next step.
    /// </summary>
    public void UseListing(Listing listing)
    {
        loading = true;
        try
        {
            vin.Text = listing.Vin ?? "";
            provider.SelectedItem = VinDecoding.Suggest(listing.Make);
            brand.SelectedItem = VinDecoding.Brands.FirstOrDefault(b => Normalize.Text(b) == Normalize.Text(listing.Make))
                ?? VinDecoding.Brands[0];
        }
        finally { loading = false; }
        // ClearResult is called here because the muted handlers did not clear the previous report.
        ClearResult();
        var value = Normalize.Vin(vin.Text);
        // Only an exact VIN and provider id match counts; a report from another decoder for the
        // same VIN is not shown.
        var report = value is null ? null : store.VinReports().FirstOrDefault(r => r.Vin == value && r.ProviderId == SelectedProvider.Id);
        if (report is not null) Display(report);
        else status.Text = value is null
            ? "Ogłoszenie nie zawiera pełnego VIN-u. Wpisz go ręcznie, gdy otrzymasz numer od sprzedającego."
            : $"VIN z ogłoszenia: {value}. Wybierz „Otwórz dekoder”.";
        vin.Focus();
    }

    private string ValidVin() => VinDecoding.Validate(vin.Text);

    /// <summary>
    /// Any exception from a button action becomes the status text instead of escaping the event
    /// handler.
    /// </summary>
    private void Run(Action action)
    {
        try { action(); }
        catch (Exception e) { status.Text = e.Message; }
    }

    /// <summary>
    /// Bumping the revision and cancelling here keep a fetch still running for the old input from
    /// later saving or displaying its result.
    /// </summary>
    private void ClearResult()
    {
        selectionRevision++;
        decoding?.Cancel();
        current = null;
        fields.Rows.Clear();
        text.Clear();
        export.Enabled = copyReport.Enabled = delete.Enabled = false;
        status.Text = "Wyniki zapisujesz lokalnie. „Otwórz dekoder” przekazuje VIN do wybranego serwisu. Dane źródłowe nie zmieniają parametrów ogłoszeń.";
    }

    /// <summary>
    /// For "nhtsa" the button is disabled, the request is awaited, and the report is saved only if
    /// the panel still exists and the revision is unchanged. For other providers the VIN is copied
    /// and a modal browser form opens; its report is saved when the form returns OK with one.
    /// </summary>
    private async Task OpenDecoder()
    {
        // Ignores a second start while a fetch is still pending.
        if (decoding is not null) return;
        var revision = selectionRevision;
        try
        {
            var value = ValidVin();
            var selected = SelectedProvider;
            if (selected.Id == "nhtsa")
            {
                using CancellationTokenSource request = new();
                decoding = request;
                openDecoder.Enabled = false;
                status.Text = "Pobieranie podstawowych danych VIN z NHTSA (rynek USA)…";
                var report = await VinNhtsaClient.Decode(value, request.Token);
                if (!IsDisposed && revision == selectionRevision) Save(report);
                return;
            }
            Clipboard.SetText(value);
            using VinBrowserForm browser = new(folder, selected, value);
            if (browser.ShowDialog(this) == DialogResult.OK && browser.Report is not null) Save(browser.Report);
        }
        catch (OperationCanceledException)
        {
            // A cancellation with the revision unchanged did not come from ClearResult or Display,
            // so it gets the timeout message; cancellations they caused stay silent.
            if (!IsDisposed && revision == selectionRevision)
                status.Text = "Dekoder nie odpowiedział w wymaganym czasie. Spróbuj ponownie lub wybierz inne źródło.";
        }
        catch (Exception e) { if (!IsDisposed && revision == selectionRevision) status.Text = "Nie udało się odczytać VIN: " + e.Message; }
        finally { decoding = null; if (!IsDisposed) openDecoder.Enabled = true; }
    }

    /// <summary>
    /// Shared by the fetch, the browser form, pasting and the scripted check: persist, reload the
    /// archive list, then display.
    /// </summary>
    private void Save(VinReport report)
    {
        store.SaveVinReport(report);
        RefreshArchive();
        Display(report);
    }

    /// <summary>
    /// Rebuilds the saved-reports list from the store and preselects the first; with none, nothing
    /// is selected and LoadSaved reports that in the status.
    /// </summary>
    private void RefreshArchive()
    {
        saved.Items.Clear();
        saved.Items.AddRange(store.VinReports().ToArray());
        if (saved.Items.Count > 0) saved.SelectedIndex = 0;
    }

    private void LoadSaved() => Run(() =>
    {
        if (saved.SelectedItem is VinReport report) Display(report);
        else status.Text = "Nie masz jeszcze zapisanych wyników VIN.";
    });

    /// <summary>
    /// Shows a stored or new report. The revision bump and cancel stop a running fetch from
    /// replacing it, and loading keeps the control updates from wiping it. The brand comes from a
    /// "Marka" or "Make" field; otherwise "lastvin" reports use a fixed brand and the rest an empty
    /// make, which falls back to the first brand.
    /// </summary>
    private void Display(VinReport report)
    {
        selectionRevision++;
        decoding?.Cancel();
        loading = true;
        try
        {
            vin.Text = report.Vin;
            provider.SelectedItem = VinDecoding.Provider(report.ProviderId);
            var make = report.Fields.FirstOrDefault(f => f.Name is "Marka" or "Make")?.Value
                ?? (report.ProviderId == "lastvin" ? "Mercedes-Benz" : "");
            brand.SelectedItem = VinDecoding.Brands.FirstOrDefault(b => Normalize.Text(b) == Normalize.Text(make))
                ?? VinDecoding.Brands[0];
        }
        finally { loading = false; }
        current = report;
        // Clearing the filter shows the whole report; the explicit ShowFields rebuilds the grid
        // even if clearing raised no TextChanged.
        filter.Clear();
        ShowFields();
        text.Text = report.ExportText().ReplaceLineEndings();
        export.Enabled = copyReport.Enabled = delete.Enabled = true;
        status.Text = $"Zapisano lokalnie: {report.RetrievedAt.ToLocalTime():g} · {report.ProviderName} · {report.Fields.Count} parametrów. {report.Method}";
    }

    /// <summary>
    /// Keeps each field whose normalized text "section name value" contains the normalized filter;
    /// in the scripted check the filter "kamery" leaves just the one field whose value holds that
    /// word, out of six.
    /// </summary>
    private void ShowFields()
    {
        fields.Rows.Clear();
        if (current is null) return;
        foreach (var field in current.Fields.Where(f => Normalize.Text($"{f.Section} {f.Name} {f.Value}").Contains(Normalize.Text(filter.Text))))
            fields.Rows.Add(field.Section, field.Name, field.Value);
    }

    /// <summary>
    /// The VIN is validated and the provider captured before the dialog opens, so an invalid VIN
    /// stops here and the import uses the choice made at that moment. The dialog starts with any
    /// clipboard text, and OK passes the edited text to VinDecoding.Import and then Save.
    /// </summary>
    private void PasteResult() => Run(() =>
    {
        var value = ValidVin();
        var decoder = SelectedProvider;
        using Form dialog = new()
        {
            Text = "Wklej wynik · " + value,
            Size = new(830, 650),
            StartPosition = FormStartPosition.CenterParent,
            Font = Font
        };
        TextBox textBox = new() { Multiline = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, MaxLength = 150_000, Text = Clipboard.ContainsText() ? Clipboard.GetText() : "" };
        Label label = Ui.Label("Wklej dane tego auta. Wiersze „Parametr: wartość” lub kolumny oddzielone tabulatorem trafią też do tabeli. Zachowamy cały tekst.", 10f, false);
        label.Dock = DockStyle.Top;
        // Only "Zapisz wynik" sets OK; "Anuluj" just closes, so ShowDialog returns Cancel and
        // nothing is saved.
        var actions = Ui.Flow(Ui.Button("Zapisz wynik", () => { dialog.DialogResult = DialogResult.OK; dialog.Close(); }, true), Ui.Button("Anuluj", dialog.Close));
        actions.Dock = DockStyle.Bottom;
        dialog.Controls.Add(textBox);
        dialog.Controls.Add(label);
        dialog.Controls.Add(actions);
        if (dialog.ShowDialog(this) == DialogResult.OK) Save(VinDecoding.Import(value, decoder, textBox.Text));
    });

    /// <summary>
    /// Does nothing without a shown report; the suggested file name joins the VIN and the provider
    /// id, and the text is written as UTF-8.
    /// </summary>
    private void Export() => Run(() =>
    {
        if (current is null) return;
        using SaveFileDialog dialog = new() { Filter = "Raport tekstowy|*.txt", FileName = $"VIN-{current.Vin}-{current.ProviderId}.txt" };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            File.WriteAllText(dialog.FileName, current.ExportText(), System.Text.Encoding.UTF8);
    });

    /// <summary>
    /// After a Yes answer, deletes the stored report by its Id, clears the panel and reloads the
    /// saved list.
    /// </summary>
    private void Delete() => Run(() =>
    {
        if (current is null || MessageBox.Show(this, "Usunąć zapisany wynik dla " + current.Vin + "?", "Wynik VIN", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        store.DeleteVinReport(current.Id);
        ClearResult();
        RefreshArchive();
    });

    /// <summary>
    /// Saves a picture of the window holding this panel under the given file name in the data
    /// folder.
    /// </summary>
    internal void CaptureWindow(string name)
    {
        // When the panel is not hosted in a form, the panel alone is captured.
        Control window = FindForm() ?? (Control)this;
        using var image = new Bitmap(window.Width, window.Height);
        window.CaptureScreen(image, new Rectangle(Point.Empty, window.Size));
        image.Save(Path.Combine(folder, name));
    }

    /// <summary>
    /// A scripted check of the panel that throws InvalidOperationException at the first failed
    /// expectation. It hands screenshot file names to the capture callback and writes a JSON
    /// summary to the output folder only when every step passed. Its sample reports are saved into
    /// the store like real ones.
    /// </summary>
    internal void VerifyStateAndCapture(string output, Action<string> capture)
    {
        VinReport report = new(
            "WF0PXXGCHPKM65866", "ford", "Ford · ford-esklep.pl",
            "https://ford-esklep.pl/vin-img/wf0pxxgchpkm65866/0", DateTimeOffset.UtcNow,
            [
                new("Dane pojazdu", "Marka", "FORD"),
                new("Dane pojazdu", "Model", "Focus CGE 2018-"),
                new("Dane pojazdu", "Data produkcji", "07/11/2019"),
                new("Dane pojazdu", "Kod silnika", "1.5L Dragon (150PS/200PS)"),
                new("Wyposażenie", "Media Gateway Module", "Sync III"),
                new("Wyposażenie", "Camera", "Bez kamery")
            ], "", "Przykładowe dane testu interfejsu");
        // The sample's six fields must give six grid rows and enable the copy button.
        Save(report);
        if (fields.Rows.Count != 6 || !copyReport.Enabled) throw new InvalidOperationException("Brak wierszy wyniku VIN.");
        capture("vin-result.png");
        filter.Text = "kamery";
        if (fields.Rows.Count != 1) throw new InvalidOperationException("Filtr wyposażenia VIN nie działa.");
        filter.Clear();
        // A listing with the same VIN must bring the stored report back, which requires its make
        // to suggest the same provider id.
        UseListing(new() { Vin = report.Vin, Make = "Ford", Title = "Test VIN" });
        if (current?.Vin != report.Vin) throw new InvalidOperationException("Nie wczytano raportu dla VIN z ogłoszenia.");
        // With loading false this acts like user typing and must clear the report.
        vin.Text = "WF05XXGCD56J41734";
        if (current is not null || copyReport.Enabled || fields.Rows.Count != 0)
            throw new InvalidOperationException("Zmiana VIN pozostawiła poprzedni wynik.");
        // A listing with no VIN must empty the VIN box and still pick the decoder for its make.
        UseListing(new() { Make = "BMW" });
        if (vin.Text != "" || SelectedProvider.Id != "mdecoder")
            throw new InvalidOperationException("Nie wyczyszczono brakującego VIN / nie dobrano dekodera.");
        // User brand changes must switch providers through Suggest, and the "nhtsa" choice must
        // also change the button caption.
        brand.SelectedItem = "Peugeot";
        if (SelectedProvider.Id != "sevenzap") throw new InvalidOperationException("Nie dobrano dekodera Peugeota.");
        brand.SelectedItem = "Tesla";
        if (SelectedProvider.Id != "nhtsa" || openDecoder.Text != "Pobierz dane VIN")
            throw new InvalidOperationException("Nie dobrano odczytu NHTSA.");
        // A parsed provider response, once saved, must show at least four rows and set the brand
        // from its make field.
        var nhtsa = VinDecoding.ParseNhtsa("1HGCM82633A004352", "{\"Results\":[{\"VIN\":\"1HGCM82633A004352\",\"Make\":\"HONDA\",\"Model\":\"Accord\",\"ModelYear\":\"2003\",\"ErrorCode\":\"0\"}]}");
        Save(nhtsa);
        if (brand.SelectedItem?.ToString() != "Honda" || SelectedProvider.Id != "nhtsa" || fields.Rows.Count < 4)
            throw new InvalidOperationException("Nie pokazano danych NHTSA i marki raportu.");
        capture("vin-multi-result.png");
        // A later brand change by the user must clear that report.
        brand.SelectedItem = "Renault";
        if (current is not null || copyReport.Enabled) throw new InvalidOperationException("Zmiana marki nie wyczyściła raportu.");
        // The first sample is shown again so the layout check measures a filled grid: its client
        // area must fit the header plus 30 pixels.
        Display(report);
        if (fields.ClientSize.Height < fields.ColumnHeadersHeight + 30)
            throw new InvalidOperationException("Tabela VIN nie mieści wiersza danych.");
        File.WriteAllText(Path.Combine(output, "vin-ui-test.json"), Json.Write(new
        {
            BrandSelection = true,
            ProviderSwitch = true,
            SavedResult = true,
            ArchiveItem = true,
            Filter = true,
            Cleanup = true,
            OpenButton = true
        }));
    }
}
