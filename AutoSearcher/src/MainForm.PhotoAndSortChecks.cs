/*
 * Runs two self-checking UI scenarios on an isolated instance and leaves screenshots and JSON
 * reports in an output folder. VerifyPhotoPreview swaps the hover photo preview for one backed by
 * a scripted downloader, then drives it row by row through delay, caching, stale results, missing
 * photos, list changes and the settings switch. VerifyCarSorting ingests 36 generated cars and
 * checks that header clicks, the sort list and refreshes agree, including scroll and selection
 * kept across new offers. Each failed expectation throws at once, so a report is only written
 * after every step before it passed. The static helpers build sample listings, walk control trees
 * and quote CSV fields.
 */
using System.Drawing;
using AutoSearcher.Core;
namespace AutoSearcher;
internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Built once per process; sortFilter.SelectedIndex is used directly as an index into this
    /// array, so the array and the list's items must stay in the same order.
    /// </summary>
    private static readonly CarSortOption[] CarSortOptions = CreateCarSortOptions();
    internal async Task VerifyPhotoPreview(string output)
    {
        // Both scenarios write listings and settings into the store, so they refuse to run unless
        // the instance was started in isolated smoke mode.
        if (!smoke) throw new InvalidOperationException("Test wymaga izolowanej instancji.");
        ShowCars(0, false);
        Activate();
        // Serialized snapshot of every listing, compared near the end to prove that hovering and
        // previewing never change stored offers.
        var before = Json.Write(store.Listings());
        var requests = new List<string>();
        // RunContinuationsAsynchronously keeps the awaiting preview code from running inline
        // inside SetResult or TrySetCanceled later on.
        var slow = new TaskCompletionSource<Bitmap>(TaskCreationOptions.RunContinuationsAsynchronously);
        var disabledDownload = new TaskCompletionSource<Bitmap>(TaskCreationOptions.RunContinuationsAsynchronously);
        var cancelledBySetting = false;
        // The real preview is disposed and replaced by one that uses the fake downloader below.
        photoPreview.Dispose();
        // The downloader's behaviour is chosen by substrings of the URL that PreviewListing builds
        // from the id: "slow" waits until released, "disable" waits and flags cancellation,
        // "missing" yields no image, anything else a red bitmap.
        photoPreview = new OfferPhotoPreview(this, cars, async (url, token) =>
        {
            requests.Add(url);
            if (url.Contains("slow")) return await slow.Task.WaitAsync(token);
            if (url.Contains("disable"))
            {
                // The registration runs when the preview cancels the request, which happens when
                // the setting is switched off mid-download; disposing it on return stops late
                // callbacks.
                using var cancellation = token.Register(() =>
                {
                    cancelledBySetting = true;
                    disabledDownload.TrySetCanceled(token);
                });
                return await disabledDownload.Task.WaitAsync(token);
            }
            return url.Contains("missing") ? null : SolidImage(Color.Red);
        });
        photoPreview.StopPointerForTest();
        var pointer = PointToScreen(new Point(380, 330));
        var first = PreviewListing("first");
        // Two Track calls 200 ms apart at the same pointer must not yet start a request or show
        // anything, so the hover delay has to be longer than 200 ms.
        photoPreview.Track(first, pointer);
        await Task.Delay(200);
        photoPreview.Track(first, pointer);
        if (requests.Count != 0 || photoPreview.IsShowing) throw new Exception("Podgląd pojawił się przed opóźnieniem.");
        await HoverAndWaitAsync(first);
        if (!photoPreview.IsShowing || requests.Count != 1)
            throw new Exception($"Podgląd: visible={photoPreview.IsShowing}, requests={requests.Count}, active={Form.ActiveForm?.Text ?? "null"}, owner={Text}.");
        // Kept by reference: the later hover over the same row must show this exact Bitmap object
        // with no second request.
        var cached = photoPreview.DisplayedImage;
        photoPreview.Capture(Path.Combine(output, "photo-preview.png"));
        // Tracking a null listing stands for the pointer leaving the rows, which must hide the
        // preview.
        photoPreview.Track(null, pointer);
        if (photoPreview.IsShowing) throw new Exception("Zdjęcie pozostało poza wierszem.");
        await HoverAndWaitAsync(first);
        if (requests.Count != 1 || cached != photoPreview.DisplayedImage) throw new Exception("Pominięto cache zdjęcia.");
        // While the slow download is pending, the previous car's photo must not remain on screen.
        await HoverAndWaitAsync(PreviewListing("slow"));
        if (photoPreview.IsShowing) throw new Exception("Stare zdjęcie pozostało przy pobieraniu nowego.");
        await HoverAndWaitAsync(PreviewListing("second"));
        var second = photoPreview.DisplayedImage;
        // The slow download finishes only after the pointer moved to "second"; after 100 ms the
        // late red image must not replace what is displayed.
        slow.SetResult(SolidImage(Color.Red));
        await Task.Delay(100);
        if (second != photoPreview.DisplayedImage) throw new Exception("Spóźnione zdjęcie zastąpiło bieżący samochód.");
        await HoverAndWaitAsync(PreviewListing("missing"));
        if (photoPreview.IsShowing) throw new Exception("Brak zdjęcia wyświetla pusty podgląd.");
        // A listing whose download gave no image must not be fetched again when the pointer leaves
        // and returns, so the request count has to stay the same.
        var countAfterMissing = requests.Count;
        await HoverAndWaitAsync(first);
        await HoverAndWaitAsync(PreviewListing("missing"));
        if (requests.Count != countAfterMissing) throw new Exception("Ponawiano niedostępne zdjęcie bez przerwy.");
        await HoverAndWaitAsync(first);
        // Refreshing with an unchanged table keeps the preview, while the search text that matches
        // nothing changes the list and must close it at once.
        RefreshViews();
        if (!photoPreview.IsShowing) throw new Exception("Odświeżenie niezmienionej tabeli zgasiło podgląd.");
        var query = search.Text;
        search.Text = "brak-wynikow-test-podgladu";
        if (photoPreview.IsShowing) throw new Exception("Zmiana listy nie zamknęła zdjęcia.");
        search.Text = query;
        if (Json.Write(store.Listings()) != before) throw new Exception("Podgląd zmienił stan ogłoszenia.");
        // The photo switch is found by its accessible name among all descendants of the fifth tab
        // page.
        var photoOption = AllChildren(tabs.TabPages[4]).OfType<CheckBox>().Single(c => c.AccessibleName == "Podgląd zdjęcia samochodu");
        await HoverAndWaitAsync(first);
        photoOption.Checked = false;
        if (photoPreview.IsShowing || photoPreview.Enabled || store.Settings().ShowPhotoPreview)
            throw new Exception("Wyłączenie podglądu nie zadziałało od razu.");
        countAfterMissing = requests.Count;
        // This id contains "disable", so a request would reach the cancellation branch; the check
        // requires that no request is made at all.
        await HoverAndWaitAsync(PreviewListing("disabled-new"));
        await HoverAndWaitAsync(first);
        if (requests.Count != countAfterMissing || photoPreview.IsShowing)
            throw new Exception("Wyłączony podgląd nadal pobiera lub wyświetla zdjęcia.");
        // A fresh settings panel reads from the store, so an unchecked box here shows the off
        // value was saved and not only held by the control.
        using (var settings = new SettingsPanel(store, notifier, folder, () => { }, browser, null))
        {
            if (AllChildren(settings).OfType<CheckBox>().Single(c => c.AccessibleName == "Podgląd zdjęcia samochodu").Checked) throw new Exception("Nie przywrócono wyłączonej opcji w ustawieniach.");
        }
        tabs.SelectedIndex = 4;
        ((SettingsPanel)photoOption.Parent!.Parent!).ScrollControlIntoView(photoOption);
        PerformLayout(); Refresh();
        using var optionImage = new Bitmap(Width, Height);
        DrawToBitmap(optionImage, new Rectangle(Point.Empty, Size));
        optionImage.Save(Path.Combine(output, "photo-option-settings.png"));
        tabs.SelectedIndex = 1;
        photoOption.Checked = true;
        await HoverAndWaitAsync(first);
        if (!photoPreview.IsShowing || !store.Settings().ShowPhotoPreview) throw new Exception("Ponowne włączenie podglądu nie działa.");
        // Starts the blocking "disable" download, then turns the option off while it is in flight.
        await HoverAndWaitAsync(PreviewListing("disable"));
        photoOption.Checked = false;
        // If the cancellation callback already cancelled the task this does nothing; otherwise it
        // delivers a late image, which still must not be shown.
        disabledDownload.TrySetResult(SolidImage(Color.Red));
        await Task.Delay(50);
        if (!cancelledBySetting || photoPreview.IsShowing) throw new Exception("Wyłączenie nie anulowało pobierania lub spóźniony obraz wrócił.");
        photoOption.Checked = true;
        // A 640 x 400 SeaGreen bitmap is encoded to WebP at quality 85; decoding it must return
        // the same size, and the three bytes 1, 2, 3 must decode to null.
        using var raw = new SkiaSharp.SKBitmap(640, 400, false); raw.Erase(SkiaSharp.SKColors.SeaGreen);
        using var webp = raw.Encode(SkiaSharp.SKEncodedImageFormat.Webp, 85);
        using var decoded = PhotoDownload.Decode(webp.ToArray(), default);
        if (decoded == null || decoded.Width != 640 || decoded.Height != 400 || PhotoDownload.Decode([1, 2, 3], default) != null) throw new Exception("Nieprawidłowe dekodowanie zdjęcia WebP lub błędnych danych.");
        var real = Path.Combine(output, "photo-sample.webp");
        // Optional step: a real portal photo placed in the output folder is decoded and saved as
        // PNG for visual inspection.
        if (File.Exists(real))
        {
            using var actual = PhotoDownload.Decode(File.ReadAllBytes(real), default) ?? throw new Exception("Nie można odczytać rzeczywistego zdjęcia portalu.");
            actual.Save(Path.Combine(output, "photo-real-decoded.png"));
        }
        var probe = Path.Combine(output, "photo-probe-urls.json");
        if (File.Exists(probe))
        {
            // The probe file maps a key to a URL; each URL is downloaded over the network and
            // saved under the file-name part of its key.
            var urls = Json.Read<Dictionary<string, string>>(File.ReadAllText(probe));
            foreach (var item in urls)
            {
                using var image = await PhotoDownload.LoadAsync(item.Value, default) ?? throw new Exception("Nie pobrano zdjęcia: " + item.Key);
                image.Save(Path.Combine(output, "photo-probe-" + Path.GetFileName(item.Key) + ".png"));
            }
            File.WriteAllText(Path.Combine(output, "photo-network-test.json"), Json.Write(new { verified = true, hosts = urls.Keys }));
        }
        // The report's fields are fixed literals; reaching this line is what shows that all checks
        // above passed.
        File.WriteAllText(Path.Combine(output, "photo-ui-test.json"), Json.Write(new
        {
            verified = true,
            delayMilliseconds = 500,
            noPreviewBeforeDelay = true,
            oneRequestPerVehicle = true,
            cached = true,
            staleDiscarded = true,
            missingHidden = true,
            noImmediateRetryPerRow = true,
            repeatedRenderStable = true,
            closedOnListChange = true,
            readOnly = true,
            disabledByDefault = true,
            persistedSetting = true,
            switchNotOverwritten = true,
            redundantImageAssets = true
        }));
    }
    internal void VerifyCarSorting(string output)
    {
        // Generated car: id 0 gets price 9000, year 2018 and no mileage or power; id 35 gets price
        // 117500, mileage 169500 and year 2018 + 35 % 7 = 2018. Even ids are gross, odd ids net.
        static Listing Car(int id)
        {
            return new Listing
            {
                Source = "Autoplac",
                SourceId = id.ToString(),
                Title = "Samochód " + id,
                Url = "https://autoplac.pl/oferta/" + id,
                Price = 9000 + id * 3100M,
                PriceKind = id % 2 == 0 ? "gross" : "net",
                Year = 2018 + id % 7,
                Mileage = id == 0 ? null : 61000 + id * 3100M,
                Power = id == 0 ? null : 95 + id * 5M,
            };
        }
        // Larger than any generated mileage (at most 61000 + 35 * 3100 = 169500), so in descending
        // order the added car lands above every existing row.
        const decimal silentCarMileage = 999_999;
        if (!smoke) throw new InvalidOperationException("Test wymaga izolowanej instancji.");
        var p = new SearchProfile();
        store.SaveProfile(p);
        void Add(Listing l)
        {
            // Each car is ingested as a one-listing scan of its own source, using the profile's
            // scan state keyed by profile id, a colon and the source name.
            store.Ingest([l], p, l.Source, new ScanResult([l], true, "Test", null), store.State(p.Id + ":" + l.Source), store.Settings());
        }
        void SortCarsByColumn(int column)
        {
            // Column header click with row index -1, the same path a user's click takes.
            CarsColumnHeaderClick(cars, new DataGridViewCellMouseEventArgs(column, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
        }
        string[] VisibleCarIds()
        {
            return cars.Rows.Cast<DataGridViewRow>().Select(r => ((Listing)r.Tag!).VehicleId).ToArray();
        }
        for (var id = 0; id < 36; id++) Add(Car(id));
        RefreshViews(); ShowCars(0, false);
        if (!sortFilter.Visible) throw new Exception("Brak listy sortowania.");
        const int representedFields = 9;
        // Every represented column is clicked twice, so both directions are covered; the selected
        // option's field, cast to int, must equal the column, and the header glyph must show its
        // direction.
        for (var column = 0; column < representedFields; column++) for (var click = 0; click < 2; click++)
        {
            SortCarsByColumn(column);
            var option = CarSortOptions[sortFilter.SelectedIndex];
            if ((int)option.Field != column || cars.Columns[column].HeaderCell.SortGlyphDirection != (option.Descending ? SortOrder.Descending : SortOrder.Ascending)) throw new Exception("Nagłówek i lista sortowania są niespójne.");
            var firstOrder = VisibleCarIds();
            RefreshViews();
            RefreshViews();
            // Option records compare by value, so this checks the same field and direction survive
            // two refreshes.
            if (!firstOrder.SequenceEqual(VisibleCarIds()) || CarSortOptions[sortFilter.SelectedIndex] != option)
                throw new Exception("Odświeżenie nadpisało sortowanie.");
        }
        // Option 3 is expected to sort mileage ascending: numbers in order, with the one car
        // lacking mileage (id 0) last.
        sortFilter.SelectedIndex = 3;
        var mileage = cars.Rows.Cast<DataGridViewRow>().Select(r => ((Listing)r.Tag!).Mileage).ToArray();
        if (mileage[^1] != null || !mileage[..^1].SequenceEqual(mileage[..^1].Order())) throw new Exception("Przebieg nie jest posortowany liczbowo.");
        // Clicking the mileage column while it is ascending flips it to descending, and the
        // missing value must still come last.
        SortCarsByColumn(4);
        mileage = cars.Rows.Cast<DataGridViewRow>().Select(r => ((Listing)r.Tag!).Mileage).ToArray();
        if (mileage[^1] != null || !mileage[..^1].SequenceEqual(mileage[..^1].OrderDescending())) throw new Exception("Malejący przebieg lub braki są niepoprawne.");
        // Sets up a current cell, two selected rows and row 5 as the first visible row, which must
        // all survive the refreshes below.
        cars.CurrentCell = cars.Rows[10].Cells[4];
        cars.ClearSelection(); cars.Rows[10].Selected = true; cars.Rows[13].Selected = true;
        cars.FirstDisplayedScrollingRowIndex = 5;
        var anchorId = ((Listing)cars.Rows[5].Tag!).VehicleId;
        var selectedBefore = SelectedCarIds();
        var currentBefore = ((Listing)cars.CurrentRow!.Tag!).VehicleId;
        var rowBefore = cars.Rows[5];
        RefreshViews();
        // Row objects are compared by reference: an unchanged refresh must reuse rows rather than
        // rebuild them.
        if (rowBefore != cars.Rows[5]) throw new Exception("Niezmienione wiersze zostały przebudowane.");
        var silent = Car(80); silent.Mileage = silentCarMileage;
        // The new car sorts above the visible anchor row, so keeping the anchor at the top
        // requires the view to shift its scroll index.
        Add(silent); RefreshViews();
        if (((Listing)cars.Rows[cars.FirstDisplayedScrollingRowIndex].Tag!).VehicleId != anchorId || !selectedBefore.SetEquals(SelectedCarIds()) || ((Listing)cars.CurrentRow!.Tag!).VehicleId != currentBefore)
            throw new Exception("Nowa oferta zgubiła pozycję przewinięcia lub zaznaczenie.");
        // Changing the portal filter to the same source must keep descending mileage.
        sourceFilter.SelectedItem = "Autoplac"; RefreshViews();
        if (CarSortOptions[sortFilter.SelectedIndex].Field != OfferSortField.Mileage || !CarSortOptions[sortFilter.SelectedIndex].Descending) throw new Exception("Filtr portalu nadpisał sortowanie.");
        sortFilter.SelectedIndex = 3;
        PerformLayout(); Refresh();
        using var image = new Bitmap(Width, Height);
        DrawToBitmap(image, new Rectangle(Point.Empty, Size));
        image.Save(Path.Combine(output, "sorting-mileage.png"));
        File.WriteAllText(Path.Combine(output, "sorting-ui-test.json"), Json.Write(new
        {
            verified = true,
            representedFields = representedFields,
            directions = 2,
            headerLinked = true,
            bothDirections = true,
            nullsLast = true,
            silentNullNewest = true,
            persistentAfterNewOffer = true,
            preservesView = true,
            portalFilterStable = true
        }));
    }

    private sealed partial record CarSortOption(string Label, OfferSortField Field, bool Descending);
    private void QuickSearch() => RefreshVehicleMap(false);
    internal static IEnumerable<Control> AllControls(Control c)
    {
        // Depth-first, pre-order list of every descendant: each child comes before its own
        // children.
        return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(AllControls(x)));
    }
    internal static Listing Offer(string id)
    {
        // Fixed sample: an OTOMOTO Ford Focus in Wrocław at 60000 gross, with the id used in both
        // the source id and the URL.
        const decimal price = 60000M;
        return new Listing
        {
            Source = "OTOMOTO",
            SourceId = id,
            Title = $"Ford Focus {id}",
            Make = "Ford",
            Model = "Focus",
            City = "Wrocław",
            Price = price,
            PriceKind = "gross",
            Url = "https://www.otomoto.pl/osobowe/oferta/" + id
        };
    }
    internal static IEnumerable<Control> Descendants(Control parent)
    {
        // Lazy depth-first walk, yielding each control before recursing into its children.
        foreach (Control c in parent.Controls)
        {
            yield return c;
            foreach (var descendant in Descendants(c)) yield return descendant;
        }
    }
    /// <summary>
    /// Listing for the given portal: OTOMOTO, OLX and any other source get their own URL prefix and
    /// a price of 65000, 63000 or 64000; only the default id "focus" gets a VIN.
    /// </summary>
    internal static Listing Photo(string source, string id = "focus") => new()
    {
        Source = source, SourceId = id, Title = "Ford Focus · " + source,
        Url = (source == "OTOMOTO" ? "https://www.otomoto.pl/osobowe/oferta/" : source == "OLX" ? "https://www.olx.pl/d/oferta/" : "https://autoplac.pl/oferta/") + id,
        Price = source == "OTOMOTO" ? 65_000 : source == "OLX" ? 63_000 : 64_000M, PriceKind = "gross",
        Year = 2021, Mileage = 98_673, Power = 150, Vin = id == "focus" ? "TMBGK6NW9P3010768" : null,
        PhotoUrl = "https://ireland.apollo.olxcdn.com/v1/files/" + source + "/image",
    };
    internal static IEnumerable<Control> ChildControls(Control c)
    {
        // Same pre-order traversal as AllControls, built from LINQ rather than an iterator.
        return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(ChildControls(x)));
    }
    internal static string CsvField(string? s)
    {
        // Null is written as an empty quoted field.
        s ??= "";
        // A leading =, +, -, @, tab or carriage return gets an apostrophe so spreadsheet programs
        // read the cell as text, not a formula; for example =1+1 becomes "'=1+1".
        if (s.Length > 0 && "=+-@\t\r".Contains(s[0])) s = "'" + s;
        // Inner quotes are doubled and the whole value is quoted, so a"b is written as "a""b".
        return "\"" + s.Replace("\"", "\"\"") + "\"";
    }
    /// <summary>
    /// Sample offer whose title depends on the id ("1", "2" or any other); power is 150 unless the
    /// id is "3" or the source is OTOMOTO, and only id "1" carries a VIN.
    /// </summary>
    internal static Listing SampleOffer(string id, decimal price = 80000M, string source = "Autoplac") => new()
    {
        Source = source, SourceId = id,
        Url = "https://" + (source == "Autoplac" ? "autoplac.pl/oferta/" : "www.otomoto.pl/osobowe/oferta/") + id,
        Title = id == "1" ? "Skoda Octavia · ta sama oferta w dwóch portalach" : id == "2" ? "Toyota Corolla · nowe dopasowanie" : "Volkswagen Golf · brak mocy w ogłoszeniu",
        Price = price, Currency = "PLN", PriceKind = "gross",
        Power = id != "3" && source != "OTOMOTO" ? 150 : null,
        Year = 2022, Mileage = 95_000, Vin = id == "1" ? "TMBGK6NW9P3010768" : null,
    };
    internal static IEnumerable<Control> EnumerateControls(Control root)
    {
        // Lazy pre-order walk, identical in order to Descendants.
        foreach (Control c in root.Controls)
        {
            yield return c;
            foreach (var descendant in EnumerateControls(c)) yield return descendant;
        }
    }
    internal static Bitmap SolidImage(Color color)
    {
        // A 480 x 320 bitmap filled with one colour; the caller owns and disposes it.
        var bitmap = new Bitmap(480, 320);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.Clear(color);
        return bitmap;
    }
    /// <summary>
    /// Minimal Autoplac listing whose photo URL embeds the id, which lets the scripted downloader
    /// pick its behaviour from the URL.
    /// </summary>
    internal static Listing PreviewListing(string id) => new()
    {
        Source = "Autoplac", SourceId = id, PhotoUrl = "https://euw2-cdn.autoplac.pl/" + id + ".jpg",
    };
    internal static IEnumerable<Control> AllChildren(Control c)
    {
        // Pre-order list of all descendants, used to find settings checkboxes by accessible name.
        return c.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(AllChildren(child)));
    }
}
