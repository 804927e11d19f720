/*
 * Builds the window that asks once whether usage statistics may be kept, and the settings section
 * that changes the same answer later; both show the same explanation text. The window only records
 * the answer in Choice and its DialogResult, while the settings box hands each change straight to
 * ProductTelemetry.SetConsent, which writes privacy.json. VerifyLayout drives both for the smoke
 * run: it shows the window, checks that its buttons and labels fit, refuses, and then ticks and
 * unticks the box while rereading the data folder through fresh ProductTelemetry instances.
 */
using AutoSearcher.Core;

namespace AutoSearcher;

/// <summary>
/// The privacy question asked at the first start, and the privacy section of the settings. Choice
/// stays null when the window is closed without an answer.
/// </summary>
internal sealed class PrivacyDialog : Form
{
    const string Explanation = "IzerKa może zapisywać anonimowe statystyki użycia: nazwę zdarzenia (np. utworzenie profilu, otwarcie ogłoszenia), czas i wersję programu.\nStatystyki zostają w folderze danych na tym komputerze i nie są nigdzie wysyłane. Nie zapisujemy treści ogłoszeń ani wyszukiwań.";

    public bool? Choice { get; private set; }

    public PrivacyDialog()
    {
        Text = "Prywatność · FenlaRen"; Font = new Font("Segoe UI", 10); BackColor = Ui.Background;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(600, 290);
        var text = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(18) };
        text.Controls.Add(Ui.Label("Statystyki użycia", 17, true));
        // A maximum width of 550 with height 0 (no height limit) keeps the text inside the
        // 600-pixel client area less the 18-pixel padding on each side: 18 + 550 = 568, within
        // 582.
        text.Controls.Add(Ui.Label(Explanation, 10).With(l => l.MaximumSize = new Size(550, 0)));
        text.Controls.Add(Ui.Label("Zdanie zmienisz w każdej chwili w Ustawieniach.", 9).With(l => l.ForeColor = Ui.Muted));
        var agree = Ui.Button("Zgadzam się", () => Answer(true), true);
        var refuse = Ui.Button("Nie zgadzam się", () => Answer(false));
        var buttons = Ui.Flow(agree, refuse); buttons.Dock = DockStyle.Bottom;
        // The fill panel is added before the bottom-docked buttons, so the buttons are docked
        // first and the text fills only what remains above them.
        Controls.Add(text); Controls.Add(buttons);
        AcceptButton = agree;
    }

    /// <summary>
    /// Close is needed besides DialogResult because VerifyLayout opens the window with Show, where
    /// setting DialogResult does not close it.
    /// </summary>
    void Answer(bool consent) { Choice = consent; DialogResult = consent ? DialogResult.Yes : DialogResult.No; Close(); }

    /// <summary>The privacy section of the settings; the box saves the answer as soon as it changes.</summary>
    public static Control Settings(ProductTelemetry telemetry)
    {
        var panel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = Padding.Empty };
        // The initial tick is set before the handler is attached, so building the section never
        // calls SetConsent; both an unanswered (null) and a refused answer show unticked.
        var consent = new CheckBox { Text = "Zapisuj anonimowe statystyki użycia (tylko na tym komputerze)", AccessibleName = "Statystyki użycia", AutoSize = true, Checked = telemetry.Privacy.Consent == true };
        consent.CheckedChanged += (_, _) =>
        {
            // A false result means the answer could not be saved; SetConsent has then turned
            // telemetry off and dropped the waiting events for this session.
            if (!telemetry.SetConsent(consent.Checked))
                MessageBox.Show(panel, "Nie udało się zapisać wyboru. Telemetria w tej sesji jest wyłączona. Sprawdź możliwość zapisu w folderze danych.", "Ustawienia prywatności");
        };
        panel.Controls.Add(Ui.Label("Prywatność", 16, true));
        panel.Controls.Add(consent);
        panel.Controls.Add(Ui.Label(Explanation + "\nWyłączenie usuwa zapisane statystyki.", 9));
        return panel;
    }

    /// <summary>
    /// --privacy-ui-smoke: the question fits its window and answers, and the settings section
    /// stores and restores the answer in the data folder. Writes privacy-dialog.png,
    /// privacy-settings.png and privacy-ui-test.json, or privacy-ui-error.txt with exit code 1.
    /// </summary>
    public static void VerifyLayout(string folder)
    {
        try
        {
            using (var dialog = new PrivacyDialog())
            {
                dialog.Show(); Application.DoEvents();
                var buttons = MainForm.Descendants(dialog).OfType<Button>().ToArray();
                if (buttons.Length != 2 || buttons.Any(b => !b.Visible || !dialog.ClientRectangle.Contains(dialog.RectangleToClient(b.RectangleToScreen(b.ClientRectangle)))))
                    throw new Exception("Przyciski pytania o prywatność nie mieszczą się w oknie.");
                if (MainForm.Descendants(dialog).OfType<Label>().Any(l => l.Right > dialog.ClientSize.Width))
                    throw new Exception("Tekst pytania o prywatność wychodzi poza okno.");
                Capture(dialog, Path.Combine(folder, "privacy-dialog.png"));
                buttons.Single(b => b.Text == "Nie zgadzam się").PerformClick();
                if (dialog.Choice != false) throw new Exception("Odmowa nie została zapamiętana w oknie.");
            }
            // The last argument only chooses Start's event name, and Start is not called here.
            using (var telemetry = new ProductTelemetry(folder, "test", null, null, false))
            using (var window = new Form { Size = new Size(700, 300), Font = new Font("Segoe UI", 10) })
            {
                // A stored answer from an earlier run would make the unticked-box check
                // meaningless, so the test needs a folder without privacy.json.
                if (telemetry.Privacy.Consent is not null) throw new Exception("Test prywatności wymaga pustego folderu danych.");
                var section = Settings(telemetry); window.Controls.Add(section); window.Show(); Application.DoEvents();
                var box = MainForm.Descendants(section).OfType<CheckBox>().Single();
                if (box.Checked) throw new Exception("Statystyki są włączone bez zgody.");
                // Setting Checked raises CheckedChanged, which saves consent; the new instance
                // below reads privacy.json from disk, so it proves the write rather than the first
                // instance's memory.
                box.Checked = true;
                Capture(window, Path.Combine(folder, "privacy-settings.png"));
                using (var again = new ProductTelemetry(folder, "test", null, null, true))
                    if (again.Privacy.Consent != true) throw new Exception("Nie zapisano zgody w folderze danych.");
                // Unticking stores the refusal and deletes the events file and the installation
                // id.
                box.Checked = false;
                using (var again = new ProductTelemetry(folder, "test", null, null, true))
                    if (again.Privacy.Consent != false) throw new Exception("Nie zapisano odmowy w folderze danych.");
            }
            // Reached only when every check above passed, so the flags are written as constants.
            File.WriteAllText(Path.Combine(folder, "privacy-ui-test.json"), Json.Write(new { dialogFits = true, refusalAnswered = true, consentStored = true, refusalStored = true }));
        }
        catch (Exception error)
        {
            File.WriteAllText(Path.Combine(folder, "privacy-ui-error.txt"), error.ToString());
            // Only the exit code is set, so the caller goes on and the process reports failure
            // when it ends.
            Environment.ExitCode = 1;
        }
        static void Capture(Form form, string path)
        {
            using var image = new Bitmap(form.Width, form.Height);
            form.CaptureScreen(image, new Rectangle(Point.Empty, form.Size));
            image.Save(path);
        }
    }
}
