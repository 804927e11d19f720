/*
 * Shows a dialog for editing one search profile. The constructor fills its controls from the given
 * profile, and the summary line is rebuilt whenever make, model, a range or the location switch
 * changes. Save reads the controls back into Profile, parses the numeric ranges and validates
 * before it returns OK. VerifyLocationForms runs the form through fixed location scenarios and
 * writes their results as JSON.
 */
using AutoSearcher.Core;
using System.Globalization;
using System.Linq;
namespace AutoSearcher;

internal sealed class ProfileForm:Form
{
    public SearchProfile Profile{get;private set;}
    readonly TextBox name=new(){Width=430},make=new(){Width=190},model=new(){Width=190};
    readonly ComboBox city=new(){Width=270,AutoCompleteMode=AutoCompleteMode.SuggestAppend,AutoCompleteSource=AutoCompleteSource.ListItems};
    readonly CheckBox limitLocation=new(){Text="Ogranicz lokalizację",AutoSize=true};
    readonly NumericUpDown radius=new(){Minimum=0,Maximum=1000,Width=80};
    readonly CheckBox enabled=new(){Text="Monitorowanie włączone",AutoSize=true};
    readonly CheckBox unverified=new(){Text="Powiadamiaj również o ofertach z brakującymi danymi",AutoSize=true};
    /// <summary>
    /// Index 0 leaves damage open (null), index 1 means not damaged (false) and index 2 means
    /// damaged (true); the constructor and Save both rely on this order.
    /// </summary>
    readonly ComboBox damaged=Ui.Combo("Bez znaczenia","Nie","Tak");
    /// <summary>
    /// Keyed by the row label passed to AddRange. Range, Example and Summary look rows up by these
    /// exact strings. l and u are the lower and upper value boxes, and lo and uo are the operator
    /// combos.
    /// </summary>
    readonly Dictionary<string,(TextBox l,TextBox u,ComboBox lo,ComboBox uo)> ranges=new();
    /// <summary>
    /// Item text is both what is shown and what is stored. Check ticks an item only when its text
    /// is found in the saved array.
    /// </summary>
    readonly CheckedListBox bodies=Choices("Kombi","Hatchback","SUV","Sedan","Minivan","Coupe","Kabriolet");
    readonly CheckedListBox gears=Choices("Manualna","Automatyczna");
    readonly CheckedListBox fuels=Choices("Benzyna","Diesel","Hybryda","Hybryda Plug-in","Benzyna + LPG","Elektryczny");
    readonly CheckedListBox sources=Choices(PortalCatalog.All.Select(p=>p.Name).ToArray());
    readonly Label summary=Ui.Label("");
    readonly TextBox olxUrl=new(){Width=770};
    readonly TextBox marketplaceUrl=new(){Width=770};

    public ProfileForm(SearchProfile original)
    {
        // Controls below are filled from original. Save writes only to Profile, so the caller should
        // read Profile after DialogResult OK.
        Profile=Json.Copy(original);
        Text="Profil wyszukiwania · FenlaRen"; Font=new("Segoe UI",10); BackColor=Ui.Background; StartPosition=FormStartPosition.CenterParent; Size=new(970,870); MinimumSize=new(820,650);
        var scroll=new Panel{Dock=DockStyle.Fill,AutoScroll=true,Padding=new(18)};
        var root=new FlowLayoutPanel{FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoSize=true,Dock=DockStyle.Top};
        Controls.Add(scroll); scroll.Controls.Add(root);
        root.Controls.Add(Ui.Label("Czego szukasz?",23,true));
        root.Controls.Add(Ui.Label("Wypełnij tylko istotne pola. Puste oznacza dowolną wartość. Marka i model nie są wymagane.",10));
        root.Controls.Add(Ui.Flow(Ui.Label("Nazwa"),name,enabled));
        root.Controls.Add(Ui.Flow(Ui.Label("Marka"),make,Ui.Label("Model"),model));
        var table=new TableLayoutPanel{AutoSize=true,ColumnCount=5,Padding=new(6),Margin=new(0,10,0,10)};
        // The table has five columns and AddRange adds exactly five controls per row, so each
        // criterion stays on its own row under these headers.
        foreach(var h in new[]{"Kryterium","Warunek od","Wartość od","Warunek do","Wartość do"})table.Controls.Add(Ui.Label(h,9,true));
        AddRange(table,"Rok produkcji",original.Year); AddRange(table,"Cena [PLN brutto]",original.Price); AddRange(table,"Moc [KM]",original.Power);
        AddRange(table,"Pojemność [cm³]",original.Capacity); AddRange(table,"Przebieg [km]",original.Mileage);
        root.Controls.Add(table);
        var options=new FlowLayoutPanel{AutoSize=true,WrapContents=true,MaximumSize=new(850,0)};
        options.Controls.Add(Group("Nadwozie",bodies)); options.Controls.Add(Group("Skrzynia biegów",gears)); options.Controls.Add(Group("Paliwo",fuels)); options.Controls.Add(Group("Portale",sources));
        root.Controls.Add(options);
        root.Controls.Add(Ui.Flow(Ui.Label("Uszkodzony"),damaged,limitLocation));
        root.Controls.Add(Ui.Flow(Ui.Label("Miejscowość"),city,Ui.Label("Bez ograniczenia lokalizacji, dopóki nie zaznaczysz opcji powyżej",9)));
        city.Items.AddRange(Geo.Cities.Cast<object>().ToArray()); city.SelectedIndex=-1;
        // Location settings are editable only while the switch is on. Save then passes the switch
        // to ProfileLocation.Apply.
        limitLocation.CheckedChanged+=(_,_)=>{city.Enabled=radius.Enabled=limitLocation.Checked;Summary();};
        root.Controls.Add(Ui.Flow(Ui.Label("Promień [km]"),radius,Ui.Label("0 = sama miejscowość; promień wymaga wyboru miasta z listy",9)));
        root.Controls.Add(unverified);
        root.Controls.Add(Ui.Label("OLX — adres wyszukiwania z filtrami (opcjonalny)",10,true));
        root.Controls.Add(olxUrl);
        root.Controls.Add(Ui.Label("Marketplace — wyszukiwanie automatyczne z profilu",10,true));
        root.Controls.Add(Ui.Label("Miasto, promień, nadwozie i cena ustawiają się automatycznie. Nie musisz kopiować linku.\nPozostałe parametry są sprawdzane lokalnie, jeśli oferta je udostępnia.",9));
        // Starts checked only when the profile already has a custom address. Unchecking it also
        // clears the box, so Save stores an empty address.
        var customMarketplace=new CheckBox{Text="Własny adres Marketplace (opcje zaawansowane)",AutoSize=true,Checked=!string.IsNullOrWhiteSpace(original.MarketplaceSearchUrl)};
        marketplaceUrl.Visible=customMarketplace.Checked;
        customMarketplace.CheckedChanged+=(_,_)=>{marketplaceUrl.Visible=customMarketplace.Checked;if(!customMarketplace.Checked)marketplaceUrl.Clear();};
        root.Controls.Add(customMarketplace);
        root.Controls.Add(marketplaceUrl);
        olxUrl.Text=original.OlxSearchUrl;
        marketplaceUrl.Text=original.MarketplaceSearchUrl;
        root.Controls.Add(Ui.Label("Sesję portalu otworzysz w Ustawieniach, jeśli będzie potrzebne logowanie.\nMarketplace może zwracać niepełne dane. Aby dostawać ich alerty, zaznacz opcję powiadomień powyżej.\nBrakujące parametry pozostają niepotwierdzone. Własny adres zastępuje automatyczne filtry portalu.",9));
        summary.MaximumSize=new(820,0); root.Controls.Add(summary);
        var save=Ui.Button("Zapisz profil",Save,true); var cancel=Ui.Button("Anuluj",()=>Close(),false);
        var buttons=Ui.Flow(save,cancel,Ui.Button("Przykład: kombi 2021+",Example)); buttons.Dock=DockStyle.Bottom; Controls.Add(buttons);
        AcceptButton=save; CancelButton=cancel;
        // The radius box only accepts 0–1000, so a stored radius outside that range makes this
        // setter throw.
        name.Text=original.Name; make.Text=original.Make; model.Text=original.Model; city.Text=original.City; enabled.Checked=original.Enabled; unverified.Checked=original.NotifyUnverified; radius.Value=original.RadiusKm??0;
        // Selects a list entry only on an exact match of name and both coordinates. With no match,
        // FirstOrDefault yields null and nothing is selected.
        if(!string.IsNullOrWhiteSpace(original.City))city.SelectedItem=Geo.Cities.FirstOrDefault(c=>c.Latitude==original.CenterLatitude&&c.Longitude==original.CenterLongitude&&c.Name==original.City);
        // Puts back a city name that has no matching list entry, so it still shows as free text.
        if(city.SelectedIndex<0)city.Text=original.City;
        // Enabled is set directly because the CheckedChanged handler does not run when Checked
        // keeps its default false.
        limitLocation.Checked=!string.IsNullOrWhiteSpace(original.City); city.Enabled=radius.Enabled=limitLocation.Checked;
        damaged.SelectedIndex=original.Damaged is null?0:(original.Damaged.Value?2:1);
        // Saved values with no matching item are not shown. Save rebuilds the arrays from ticked
        // items only, so such values are dropped.
        Check(bodies,original.Bodies);Check(gears,original.Gearboxes);Check(fuels,original.Fuels);Check(sources,original.Sources);
        // These handlers are attached after the boxes are filled. The single Summary call below
        // then builds the first text.
        foreach(var r in ranges.Values){r.l.TextChanged+=(_,_)=>Summary();r.u.TextChanged+=(_,_)=>Summary();r.lo.SelectedIndexChanged+=(_,_)=>Summary();r.uo.SelectedIndexChanged+=(_,_)=>Summary();}
        make.TextChanged+=(_,_)=>Summary();model.TextChanged+=(_,_)=>Summary();Summary();
    }
    // Pictures of the form go through this (see Compat.CaptureScreen).
    public new void DrawToBitmap(Bitmap bitmap,Rectangle targetBounds)=>this.CaptureScreen(bitmap,targetBounds);
    static CheckedListBox Choices(params string[] items){var l=new CheckedListBox{BorderStyle=BorderStyle.None,Width=185,Height=142,CheckOnClick=true};l.Items.AddRange(items);return l;}
    static GroupBox Group(string text,Control c){var g=new GroupBox{Text=text,Size=new(204,176),Margin=new(4)};c.Location=new(9,25);g.Controls.Add(c);return g;}
    /// <summary>
    /// Replaces every tick in the list. values must not be null, because Enumerable.Contains throws
    /// on a null source.
    /// </summary>
    static void Check(CheckedListBox c,string[] values){for(int i=0;i<c.Items.Count;i++)c.SetItemChecked(i,values.Contains(c.Items[i].ToString()));}
    void AddRange(TableLayoutPanel t,string name,RangeFilter r)
    {
        var min=new TextBox{Text=r.Min?.ToString(),Width=135,Margin=new(5,9,5,5)};var max=new TextBox{Text=r.Max?.ToString(),Width=135,Margin=new(5,9,5,5)};
        // Index 0 is inclusive and index 1 is exclusive. Range reads the same indexes back.
        var lo=Ui.Combo("≥",">");lo.Width=65;lo.SelectedIndex=r.MinExclusive?1:0;var uo=Ui.Combo("≤","<");uo.Width=65;uo.SelectedIndex=r.MaxExclusive?1:0;
        ranges[name]=(min,max,lo,uo);
        t.Controls.Add(Ui.Label(name));t.Controls.Add(lo);t.Controls.Add(min);t.Controls.Add(uo);t.Controls.Add(max);
    }
    /// <summary>
    /// Spaces are removed and a comma becomes a point before invariant parsing, so "1 390,5" gives
    /// 1390.5. Only a decimal point is allowed, so "-5" throws an ArgumentException naming the
    /// field, and "1.390" parses as 1.39. An empty box gives null, which leaves that bound open.
    /// </summary>
    RangeFilter Range(string key){var(l,u,lo,uo)=ranges[key];decimal? Parse(string text){if(string.IsNullOrWhiteSpace(text))return null;if(!decimal.TryParse(text.Replace(" ","").Replace(',','.'),NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var value))throw new ArgumentException("Podaj liczbę w polu: "+key);return value;}return new RangeFilter(Parse(l.Text),Parse(u.Text),lo.SelectedIndex==1,uo.SelectedIndex==1);}
    void Save()=>Ui.Try(this,()=>
    {
        // Fields are written in order, so a range that fails to parse further down leaves the
        // earlier fields already changed.
        Profile.Name=name.Text.Trim();Profile.Make=make.Text.Trim();Profile.Model=model.Text.Trim();Profile.Enabled=enabled.Checked;Profile.NotifyUnverified=unverified.Checked;
        Profile.OlxSearchUrl=olxUrl.Text.Trim();
        Profile.MarketplaceSearchUrl=marketplaceUrl.Text.Trim();
        // A city typed by hand reaches Apply with a null CityOption and only its text.
        ProfileLocation.Apply(Profile,limitLocation.Checked,city.Text,city.SelectedItem as CityOption,radius.Value);
        Profile.Year=Range("Rok produkcji");Profile.Price=Range("Cena [PLN brutto]");Profile.Power=Range("Moc [KM]");Profile.Capacity=Range("Pojemność [cm³]");Profile.Mileage=Range("Przebieg [km]");
        Profile.Bodies=bodies.CheckedItems.Cast<string>().ToArray();Profile.Gearboxes=gears.CheckedItems.Cast<string>().ToArray();Profile.Fuels=fuels.CheckedItems.Cast<string>().ToArray();Profile.Sources=sources.CheckedItems.Cast<string>().ToArray();
        // DialogResult becomes OK and the form closes only after every parse and Validate succeed.
        Profile.Damaged=damaged.SelectedIndex switch{1=>false,2=>true,_=>null};Profile.Validate();DialogResult=DialogResult.OK;Close();
    });
    /// <summary>
    /// Lists only ranges with text in either box, and both operators always appear. For example, a
    /// year lower bound of 2021 with the default operators and no upper bound gives "Rok produkcji:
    /// ≥2021 ≤".
    /// </summary>
    void Summary()=>summary.Text="Zakres: "+(string.IsNullOrWhiteSpace(make.Text+model.Text)?"dowolna marka i model":make.Text+" "+model.Text)+". "+string.Join(" · ",ranges.Where(r=>r.Value.l.Text.Length+r.Value.u.Text.Length>0).Select(r=>$"{r.Key}: {r.Value.lo.Text}{r.Value.l.Text} {r.Value.uo.Text}{r.Value.u.Text}"))+(limitLocation.Checked?" · lokalizacja ograniczona":" · bez ograniczenia lokalizacji");
    void Example()
    {
        name.Text="Kombi 2021+ · do 120 tys. km";make.Clear();model.Clear();
        // Clears every range and resets both operators to inclusive before the example values are
        // set.
        foreach(var r in ranges.Values){r.l.Clear();r.u.Clear();r.lo.SelectedIndex=r.uo.SelectedIndex=0;}
        // The capacity operator is switched to exclusive, so this bound means more than 1390.
        ranges["Rok produkcji"].l.Text="2021";ranges["Przebieg [km]"].u.Text="120000";ranges["Moc [KM]"].l.Text="150";ranges["Pojemność [cm³]"].l.Text="1390";ranges["Pojemność [cm³]"].lo.SelectedIndex=1;
        // Only bodies and sources are re-ticked. Gears, fuels and location keep their current
        // state, and a source is ticked only if a portal of exactly that name exists.
        damaged.SelectedIndex=1;Check(bodies,["Kombi"]);Check(sources,["OTOMOTO","Autoplac"]);
    }
    /// <summary>
    /// The first failing scenario throws, so the JSON file is written only when all four pass.
    /// </summary>
    internal static void VerifyLocationForms(string output)
    {
        var results=new List<object>();
        Save("Nowy profil bez dotykania lokalizacji",new SearchProfile(),null,"");
        // The list entry is selected while the location switch stays off, and the saved city must
        // still be empty.
        Save("Nieaktywna lokalizacja ignoruje wybór z listy",new SearchProfile(),f=>f.city.SelectedIndex=0,"");
        // Single throws unless exactly one city is named Gliwice.
        const int radius=250;var city=Geo.Cities.Single(c=>c.Name=="Gliwice");
        var selected=new SearchProfile{City=city.Name,CenterLatitude=city.Latitude,CenterLongitude=city.Longitude,RadiusKm=radius};
        // The coordinates match a list entry, so the constructor selects it and the city must
        // survive a save with no edits.
        Save("Istniejący świadomy wybór pozostaje",selected,null,"Gliwice");
        Save("Odznaczenie usuwa miasto, promień i współrzędne",selected,f=>f.limitLocation.Checked=false,"");
        File.WriteAllText(Path.Combine(output,"ui-location-tests.json"),Json.Write(results));
        void Save(string scenario,SearchProfile input,Action<ProfileForm>? edit,string expectedCity)
        {
            // The form is shown and pending messages are processed before the edit, as when a user
            // opens it.
            using var form=new ProfileForm(input);form.Show();Application.DoEvents();
            edit?.Invoke(form);form.Save();
            // && binds tighter than ||. The null checks on radius and coordinates therefore apply
            // only when an empty city is expected.
            if(form.DialogResult!=DialogResult.OK||form.Profile.City!=expectedCity||expectedCity.Length==0&&(form.Profile.RadiusKm!=null||form.Profile.CenterLatitude!=null||form.Profile.CenterLongitude!=null))throw new InvalidOperationException("Test lokalizacji formularza: "+scenario);
            results.Add(new{scenario,city=form.Profile.City,radius=form.Profile.RadiusKm,confirmed=true});
        }
    }
}
