/*
 * Smoke checks for the offer list, run only in an isolated instance (the smoke flag), that seed
 * the store through Ingest, drive the grid, filters and click handlers directly, and save
 * screenshots into the output folder. VerifyDirectOfferOpening checks that opening an offer hits
 * the right portal URL and marks only that car as viewed; the caller's opened list is expected to
 * collect the opened URLs. VerifySavedOfferFilter checks that the only-new checkbox came back
 * after restore. VerifyOfferViews covers new and viewed filtering, price changes, same-named
 * profiles, the dashboard pause, settings, Marketplace parameters and filtered selection and
 * deletion. Each check throws on its first mismatch, so later steps rely on the state the earlier
 * ones left.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AutoSearcher.Core;

namespace AutoSearcher;

internal sealed partial class MainForm : Form
{
    internal void VerifyDirectOfferOpening(string output, List<string> opened)
    {
        // Builds a sample listing whose URL follows the portal. Only id alpha gets a VIN, so the
        // Autoplac and OTOMOTO alpha listings share one VIN.
        static Listing Car(string id, string source) => new(){Source=source,SourceId=id,Title="Ford Focus · "+id,Url=source=="Autoplac"?"https://autoplac.pl/oferta/"+id:"https://www.otomoto.pl/osobowe/oferta/"+id,Year=2021,Price=65000,PriceKind="gross",Mileage=85000,Power=150,Vin=id=="alpha"?"TMBGK6NW9P3010768":null};
        // Renders the whole form at its current size into a bitmap and saves it under the output
        // folder.
        void Shot(string name){using var image=new Bitmap(Width,Height);DrawToBitmap(image,new Rectangle(Point.Empty,Size));image.Save(Path.Combine(output,name));}
        if(!smoke)throw new InvalidOperationException("Test wymaga izolowanej instancji.");
        var p=new SearchProfile{Name="Ford Focus",Sources=["Autoplac","OTOMOTO"]};
        store.SaveProfile(p);
        // Each car is ingested on its own, with its own source and the scan state keyed
        // profileId:source.
        foreach(var car in new[]{Car("alpha","Autoplac"),Car("alpha","OTOMOTO"),Car("beta","Autoplac")})store.Ingest([car],p,car.Source,new ScanResult([car],true,"Test",null),store.State(p.Id+":"+car.Source),store.Settings());
        RefreshViews();
        // The second argument hides viewed cars; the later ShowCars(0,false) check relies on this.
        ShowCars(0,true);
        sourceFilter.SelectedItem="Autoplac";
        var autoplac=cars.Rows.Cast<DataGridViewRow>().Single(r=>((Listing)r.Tag!).SourceId=="alpha");
        var beta=cars.Rows.Cast<DataGridViewRow>().Single(r=>((Listing)r.Tag!).SourceId=="beta");
        var betaListing=(Listing)beta.Tag!;
        // A copy of beta with a URL ending in fails. OpenOffer must throw
        // InvalidOperationException with a message starting with Test:. Any other exception
        // propagates, and a call that does not throw reaches the generic Exception.
        var broken=Json.Copy(betaListing);
        broken.Url="https://autoplac.pl/oferta/fails";
        try{OpenOffer(broken);throw new Exception("Nie zgłoszono błędu otwierania.");}
        catch(InvalidOperationException e) when(e.Message.StartsWith("Test:")){}
        // A failed open must leave every listing unread.
        if(store.Listings().Any(l=>l.Read))throw new InvalidOperationException("Nieudane otwarcie oznaczyło auto jako obejrzane.");
        cars.CurrentCell=autoplac.Cells[1];autoplac.Selected=true;beta.Selected=true;
        // The link cell text has to name the portal of the listing shown in that row.
        if(beta.Cells["OpenOffer"].Value?.ToString()!="Otwórz · Autoplac")throw new InvalidOperationException("Link nie wskazuje portalu widocznej oferty.");
        Shot("offers-direct-links.png");
        Size=MinimumSize;
        Shot("offers-direct-links-minimum.png");
        // Restores the working size after the minimum-size screenshot.
        Size=new(1260,820);
        // Counts open forms so that any extra window opened by the link click is detected.
        var forms=Application.OpenForms.Count;
        CarsCellContentClick(cars,new(cars.Columns["OpenOffer"]!.Index,beta.Index));
        // After beta is marked viewed it leaves the only-new list, so this click hits another row.
        // The check below expects it to open nothing, and lastOfferOpen is cleared before the next
        // open.
        CarsCellContentClick(cars,new(cars.Columns["OpenOffer"]!.Index,0));
        if(opened.Count!=1||opened[0]!=betaListing.Url||Application.OpenForms.Count!=forms||cars.Rows.Count!=1)throw new InvalidOperationException("Bezpośredni link otworzył złą ofertę, dodatkowe okno lub dwie karty.");
        if(store.Listings().Any(l=>l.SourceId=="alpha"&&l.Read)||!store.Listings().Single(l=>l.SourceId=="beta").Read)throw new InvalidOperationException("Oznaczono niewłaściwe auto jako obejrzane.");
        lastOfferOpen=null;sourceFilter.SelectedItem="OTOMOTO";
        CarsCellDoubleClick(cars,new(1,0));
        // With the OTOMOTO filter applied, the double-click must open the OTOMOTO alpha URL.
        // Afterwards all three listings must be read, so the Autoplac alpha duplicate is marked
        // too and the grid is empty.
        if(opened.Count!=2||opened[1]!="https://www.otomoto.pl/osobowe/oferta/alpha"||cars.Rows.Count!=0||store.Listings().Any(l=>!l.Read))throw new InvalidOperationException("Dwuklik zignorował filtr portalu lub stan duplikatów.");
        // The callback stands in for launching a browser by appending to opened.
        using var details=new DetailsForm(store,betaListing,url=>opened.Add(url),null);
        details.Show(this);
        details.Controls.OfType<FlowLayoutPanel>().Single()
            .Controls.OfType<Button>().First(b=>b.Text.StartsWith("Otwórz ogłoszenie"))
            .PerformClick();
        // After opening the portal the details window must close.
        if(details.Visible||opened.Count!=3||opened[2]!=betaListing.Url)throw new InvalidOperationException("Okno parametrów pozostało po otwarciu portalu.");
    }
    internal void VerifySavedOfferFilter()
    { if(!smoke||!onlyNew.Checked)throw new InvalidOperationException("Nie przywrócono zapamiętanego filtra nowych ofert."); }

    internal void VerifyOfferViews(string output)
    {
        void Shot(string name){using var image=new Bitmap(Width,Height);DrawToBitmap(image,new Rectangle(Point.Empty,Size));image.Save(Path.Combine(output,name));}
        if(!smoke)throw new InvalidOperationException("Test wymaga izolowanej instancji.");
        var p=new SearchProfile{Name="Kombi 2021+",Power=new(150,null,false,false)};
        store.SaveProfile(p);
        // A second profile with the same name and power limit but its own Id, used for the profile
        // filter check below.
        var q=new SearchProfile{Name=p.Name,Power=p.Power};
        store.SaveProfile(q);
        // Ingests under profile p only, using SampleOffer.
        void Car(string id,decimal price,string source)
        {
            var car=SampleOffer(id,price,source);
            store.Ingest([car],p,source,new ScanResult([car],true,"Test",null),store.State(p.Id+":"+source),store.Settings());
        }
        Car("1",80000,"Autoplac");
        var displayed=store.Listings()[0].VehicleId;
        // Marks the first car viewed. The OTOMOTO copy of id 1 ingested next must stay hidden as
        // its duplicate, leaving rows 2 and 3.
        store.SetFlags(displayed,null,null,true);
        Car("1",80000,"OTOMOTO");
        Car("2",80000,"Autoplac");
        Car("3",80000,"Autoplac");
        RefreshViews();ShowCars(0,true);
        if(cars.Rows.Count!=2||cars.Rows.Cast<DataGridViewRow>().Any(r=>((Listing)r.Tag!).SourceId=="1"))
            throw new InvalidOperationException("Filtr nie ukrył obejrzanego duplikatu lub zgubił nowe auto.");
        store.SetFlags(store.Listings().Single(l=>l.SourceId=="2").VehicleId,null,null,true);RefreshViews();
        if(cars.Rows.Count!=1)throw new InvalidOperationException("Obejrzana oferta pozostała w nowych.");
        // Droższa kopia nie może przesłonić nowej ceny, której momentu użytkownik jeszcze nie widział.
        Car("1",79999,"Autoplac");Car("1",80000,"OTOMOTO");
        RefreshViews();
        // Autoplac 1 drops from 80000 to 79999. Its group must return with status Nowa Cena and a
        // copy at 79999 flagged PriceChangedSinceRead, even though the OTOMOTO copy is still
        // 80000.
        if(cars.Rows.Count!=2||!visibleCarRows.Any(r=>r.Group.Offer.Status=="Nowa Cena"&&r.Group.Offer.Copies.Any(l=>l.Price==79999&&l.PriceChangedSinceRead)))
            throw new InvalidOperationException("Zmiana ceny nie wróciła na listę lub przesłonił ją starszy duplikat.");
        Shot("offers-new.png");
        ShowCars(0,false);
        // With the filter off, groups 1, 2 and 3 are all shown.
        if(cars.Rows.Count!=3)throw new InvalidOperationException("Wyłączenie filtra nie przywróciło obejrzanych dopasowań.");
        ShowCars(1,false);
        // View 1 must contain only car 3, without the viewed car 2 or the repriced car 1.
        if(cars.Rows.Count!=1||((Listing)cars.Rows[0].Tag!).SourceId!="3")throw new InvalidOperationException("Widok Nowy zawiera obejrzane auto lub auto ze zmianą ceny.");
        // Dwa różne profile z identyczną nazwą nie mogą nadpisać się nawzajem.
        profileFilter.SelectedItem=profileFilter.Items.OfType<SearchProfile>().Single(p=>p.Id==q.Id);
        RefreshViews();
        if((profileFilter.SelectedItem as SearchProfile)?.Id!=q.Id)throw new InvalidOperationException("Zmieniono wybrany profil na inny o tej samej nazwie.");
        ShowCars(0,true);
        tabs.SelectedIndex=0;
        Shot("dashboard-offers.png");
        // Pulpit pokazuje, kiedy wszystkie źródła są chwilowo wstrzymane przez portal.
        var blockedUntil=DateTimeOffset.UtcNow.AddHours(3);
        // Sets every source of p to a portal wait three hours ahead, and the dashboard must then
        // show a label containing zaraz.
        foreach(var source in p.Sources)store.SaveState(new(){Key="portal:"+source,NextTry=blockedUntil,Failures=1});
        RefreshViews();
        if(!Descendants(dashboard).OfType<Label>().Any(l=>l.Text.Contains("zaraz", StringComparison.Ordinal)))
            throw new InvalidOperationException("Pulpit zignorował przerwę narzuconą przez portal.");
        // Resets those states to defaults so the pause does not affect later screenshots.
        foreach(var source in p.Sources)store.SaveState(new(){Key="portal:"+source});
        RefreshViews();
        Size=MinimumSize;
        Shot("dashboard-minimum.png");
        Size=new(1260,820);
        tabs.SelectedIndex=4;
        // Lets the settings tab lay out before its controls are collected.
        Application.DoEvents();
        var visible=Descendants(tabs.SelectedTab).ToArray();
        var interval=visible.OfType<NumericUpDown>().Single(c=>c.AccessibleName=="Odstęp sprawdzania w minutach");
        // The interval must have a minimum of 30 and a value of 30.
        if(interval.Minimum!=30||interval.Value!=30)throw new InvalidOperationException("Nieprawidłowe minimum odstępu w ustawieniach.");
        // The threshold unit combo, found by its PLN item, must show %.
        if(visible.OfType<ComboBox>().Single(c=>c.Items.Contains("PLN")).Text!="%")
            throw new InvalidOperationException("Nie przywrócono procentowego progu zmiany ceny.");
        Shot("settings-interval.png");
        var facebook=visible.OfType<Button>().Single(c=>c.Text=="Zaloguj się do Facebooka");
        visible.OfType<SettingsPanel>().Single().ScrollControlIntoView(facebook);
        Shot("settings-facebook.png");
        var market=new SearchProfile{Name="Marketplace — test parametrów",Sources=["Marketplace"]};
        store.SaveProfile(market);
        var offer=new Listing{Source="Marketplace",SourceId="123",Title="2021 Auto z Marketplace",Url="https://www.facebook.com/marketplace/item/123",ModelYear=2021,Mileage=120000,Power=150,Price=42000};
        // The Marketplace offer sets ModelYear rather than Year, so column 3 must read 2021
        // (model).
        store.Ingest([offer],market,"Marketplace",new ScanResult([offer],false,"Test lokalny",null),store.State(market.Id+":Marketplace"),store.Settings());
        RefreshViews();ShowCars(0,true);
        var marketRow=cars.Rows.Cast<DataGridViewRow>().Single(r=>((Listing)r.Tag!).Url.Contains("/marketplace/"));
        if(marketRow.Cells[3].Value?.ToString()!="2021 (model)"||marketRow.Cells[5].Value?.ToString()!="150")
            throw new InvalidOperationException("Lista nie wyświetla parametrów Marketplace.");
        Shot("marketplace-parameters.png");
        search.Text="Skoda";
        // With the search at Skoda, select-all must pick exactly the one visible car and enable
        // delete.
        SelectVisibleCars();var selected=SelectedCarIds();
        if(selected.Count!=1||cars.SelectedRows.Count!=1||!deleteCarsButton.Enabled)
            throw new InvalidOperationException("Zaznacz wszystkie nie respektuje filtra.");
        RefreshViews();
        if(!SelectedCarIds().SetEquals(selected))
            throw new InvalidOperationException("Odświeżenie zgubiło zaznaczone auta.");
        Shot("cars-delete-filtered.png");
        var before=store.Listings().Count;
        DeleteCars(selected);
        // Deleting that car removes two listings, the car and its duplicate, and then leaves the
        // grid empty with delete disabled.
        if(store.Listings().Count!=before-2||
           cars.Rows.Count!=0||deleteCarsButton.Enabled)
            throw new InvalidOperationException("Usuwanie nie ograniczyło się do zaznaczonego samochodu i jego duplikatu.");
        search.Clear();SelectVisibleCars();
        // With the search cleared, selection must equal the visible rows, while the store still
        // holds more listings, namely the viewed ones hidden by the filter.
        if(SelectedCarIds().Count!=cars.Rows.Count||store.Listings().Count<=cars.Rows.Count)
            throw new InvalidOperationException("Zaznaczanie wybrało oferty spoza filtra nowych.");
        cars.ClearSelection();
        // Clearing the selection must disable delete.
        if(deleteCarsButton.Enabled)throw new InvalidOperationException("Usuwanie aktywne bez zaznaczenia.");
        Size=MinimumSize;
        Shot("cars-delete-minimum.png");
    }
}
