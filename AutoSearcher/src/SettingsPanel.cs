/*
 * Builds a scrolling settings page whose controls are all seeded from one settings snapshot read
 * at construction. The photo preview, VIN and inactive-offer checkboxes save on their own as soon
 * as they change. Every other control is written only when the save button is pressed. Each save
 * reads the settings fresh from the store, changes its fields and writes them back.
 * Browser-session buttons go through the local Open helper, and the privacy section appears only
 * when telemetry is supplied.
 */
using AutoSearcher.Core;
namespace AutoSearcher;
/// <summary>
/// NumericUpDown throws if Value is set outside Minimum..Maximum, so the stored interval must
/// already lie in 30–1440 or the panel fails to build; the same holds for every range below.
/// </summary>
sealed class SettingsPanel:UserControl{public SettingsPanel(Store store,INotifier notifier,string folder,Action refresh,PortalBrowser browser,ProductTelemetry? telemetry=null){AutoScroll=true;var s=store.Settings();var interval=new NumericUpDown{Minimum=30,Maximum=1440,Value=s.IntervalMinutes,Width=110,AccessibleName="Odstęp sprawdzania w minutach"};
// The unit combo maps index 0 to an absolute amount and index 1 to a percentage, mirroring the
// ThresholdPercent flag; the threshold allows two decimals up to 10,000,000.
var pages=new NumericUpDown{Minimum=1,Maximum=10,Value=s.MaxPages,Width=110};var threshold=new NumericUpDown{Minimum=0,Maximum=10000000,DecimalPlaces=2,Value=s.PriceThreshold,Width=130};var unit=Ui.Combo("PLN","%");unit.SelectedIndex=s.ThresholdPercent?1:0;
var increases=new CheckBox{Text="Powiadamiaj także o wzrostach ceny",AutoSize=true,Checked=s.PriceIncreases};var empty=new CheckBox{Text="Powiadamiaj, jeśli kontrola nie znalazła nowych ofert",AutoSize=true,Checked=s.NotifyEmpty};
var autostart=new CheckBox{Text="Uruchamiaj po zalogowaniu do Windows",AutoSize=true,Checked=WindowsIntegration.AutostartEnabled};
// Each source checkbox is ticked only when its exact name, matched case-sensitively by
// Array.IndexOf, is in AuthorizedSources; the save handler writes back the same four names.
var gratka=new CheckBox{Text="Mam wymaganą zgodę na pobieranie danych z Gratki — włącz adapter",AutoSize=true,Checked=Array.IndexOf(s.AuthorizedSources,"Gratka")>=0};
var sprzedajemy=new CheckBox{Text="Mam pisemną zgodę Sprzedajemy — włącz adapter",AutoSize=true,Checked=Array.IndexOf(s.AuthorizedSources,"Sprzedajemy")>=0};
var olx=new CheckBox{Text="Mam uprawniony dostęp do danych OLX — włącz monitor przez przeglądarkę",AutoSize=true,Checked=Array.IndexOf(s.AuthorizedSources,"OLX")>=0};var marketplace=new CheckBox{Text="Mam pisemną zgodę Meta na automatyczny odczyt — włącz Marketplace",AutoSize=true,Checked=Array.IndexOf(s.AuthorizedSources,"Marketplace")>=0};
// Quiet-hour bounds are whole hours 0–23 and are stored as int on save.
var quiet=new CheckBox{Text="Godziny ciszy",AutoSize=true,Checked=s.QuietEnabled};var from=new NumericUpDown{Minimum=0,Maximum=23,Value=s.QuietFrom,Width=60};var to=new NumericUpDown{Minimum=0,Maximum=23,Value=s.QuietTo,Width=60};
var panel=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(10)};
panel.Controls.Add(Ui.Label("Dopasuj działanie programu",23,true));panel.Controls.Add(Ui.Flow(Ui.Label("Sprawdzaj co [min]",10),interval,Ui.Label("Limit stron na profil",10),pages));panel.Controls.Add(Ui.Label("Minimum 30 minut. Zapytania są wykonywane kolejno, z odstępem co najmniej 3 sekund.\nPrzycisk „Sprawdź teraz” respektuje przerwy narzucone przez portal.",9));
panel.Controls.Add(Ui.Flow(Ui.Label("Minimalna zmiana ceny",10),threshold,unit));panel.Controls.Add(increases);panel.Controls.Add(empty);panel.Controls.Add(Ui.Flow(quiet,Ui.Label("od godziny",10),from,Ui.Label("do godziny",10),to));
panel.Controls.Add(Ui.Label("Godziny według zegara Windows. Zdarzenia z ciszy czekają na późniejsze podsumowanie.\nTa sama godzina od i do oznacza ciszę przez całą dobę.",9));panel.Controls.Add(autostart);
// The handler re-reads settings instead of reusing the snapshot s, so values saved elsewhere since
// the panel was built are not overwritten. It then calls refresh so the list picks up the preview
// change.
var photos=new CheckBox{Text="Pokazuj zdjęcie po najechaniu na samochód",AccessibleName="Podgląd zdjęcia samochodu",AutoSize=true,Checked=s.ShowPhotoPreview};photos.CheckedChanged+=(_,__)=>Ui.Try(this,()=>{var settings=store.Settings();settings.ShowPhotoPreview=photos.Checked;store.SaveSettings(settings);refresh();});
panel.Controls.Add(Ui.Label("Lista samochodów",16,true));panel.Controls.Add(photos);panel.Controls.Add(Ui.Label("Zmiana zapisuje się od razu. Zdjęcie jest pobierane dopiero po najechaniu na wiersz.\nPodgląd nie dodaje zapytań do skanowania portali. Wyłączenie zatrzymuje pobieranie zdjęć podglądu.",9));
var revealVin=new CheckBox{Text="Pobieraj VIN z ogłoszeń, także przez przycisk „Wyświetl VIN”",AccessibleName="Pobieranie VIN z ogłoszeń",AutoSize=true,Checked=s.RevealListingVin};
var inactive=new CheckBox{Text="Sprawdzaj dostępność i przenoś zakończone oferty do Nieaktywnych",AccessibleName="Archiwizowanie nieaktywnych ofert",AutoSize=true,Checked=s.CheckInactiveOffers};
// Saves immediately like the photo option but calls no refresh.
revealVin.CheckedChanged+=(_,__)=>Ui.Try(this,()=>{var cfg=store.Settings();cfg.RevealListingVin=revealVin.Checked;store.SaveSettings(cfg);});
// Unlike the VIN option, this calls refresh after saving.
inactive.CheckedChanged+=(_,__)=>Ui.Try(this,()=>{var cfg=store.Settings();cfg.CheckInactiveOffers=inactive.Checked;store.SaveSettings(cfg);refresh();});
panel.Controls.Add(Ui.Label("VIN i dostępność ogłoszeń",16,true));panel.Controls.Add(revealVin);
panel.Controls.Add(inactive);panel.Controls.Add(Ui.Label("Obie opcje zapisują się od razu. Podczas skanu sprawdzamy do 6 ofert na profil i portal; tę samą ofertę najwyżej raz na dobę.\nVIN: publiczne szczegóły i przycisk OTOMOTO/OLX. Brak numeru lub żądanie logowania/weryfikacji pozostawia VIN pusty.\nNieaktywne: komunikat zakończenia albo dwukrotny brak strony (404/410), w osobnych kontrolach.\nBrak na liście wyników, błąd sieci i blokada portalu nie oznaczają sprzedaży. Historia pozostaje w widoku „Nieaktywne”.",9));
panel.Controls.Add(Ui.Flow(Ui.Button("Otwórz sesję OTOMOTO",()=>Open("OTOMOTO"),false)));
panel.Controls.Add(Ui.Label("Facebook / Marketplace — logowanie opcjonalne",16,true));panel.Controls.Add(Ui.Label("Możesz wyszukiwać bez logowania, jeśli Facebook udostępnia publiczne oferty.\nLogowanie może pomóc, gdy portal ogranicza wyniki lub nie przyjmuje lokalizacji.",10));
// Only the first button passes the login flag as true; the other opens the same source without it.
panel.Controls.Add(Ui.Flow(Ui.Button("Zaloguj się do Facebooka",()=>Open("Marketplace",true),true),Ui.Button("Otwórz Marketplace",()=>Open("Marketplace"))));panel.Controls.Add(Ui.Label("Logujesz się bezpośrednio na stronie Facebooka. Sesja pozostaje na tym komputerze.\nPo zalogowaniu kliknij Gotowe. Aby wrócić do trybu bez logowania, wyloguj się w oknie Facebooka.",9));
panel.Controls.Add(Ui.Label("Dostęp do dodatkowych źródeł",16,true));panel.Controls.Add(Ui.Label("Włącz źródło po skonfigurowaniu uprawnionego dostępu, następnie zaznacz je w profilu.\nOLX pobiera listy i szczegóły. Marketplace odczytuje karty wyników, z niepełnymi parametrami.\nWyłączenie zachowuje wcześniej zapisane oferty.",9));
panel.Controls.Add(gratka);panel.Controls.Add(sprzedajemy);panel.Controls.Add(olx);panel.Controls.Add(marketplace);panel.Controls.Add(Ui.Flow(Ui.Button("Otwórz sesję OLX",()=>Open("OLX")),Ui.Button("Otwórz sesję Marketplace",()=>Open("Marketplace")),Ui.Button("WebView2 Runtime",()=>WindowsIntegration.OpenLink("https://developer.microsoft.com/microsoft-edge/webview2/"))));
panel.Controls.Add(Ui.Label("Zaloguj się tylko na stronie portalu, jeśli jest to konieczne. Program nie odczytuje haseł.\nSesja pozostaje lokalnie w profilu WebView2; wylogowanie wykonaj na stronie portalu.\nMarketplace: wybierz miejscowość w profilu. Po konfiguracji sesji naciśnij Gotowe — skan wznowi się automatycznie.\nKopiowanie linku jest opcjonalne. Zaznaczenie opcji nie uzyskuje zgody portalu i nie usuwa jego blokad.",9));
panel.Controls.Add(Ui.Flow(Ui.Button("Warunki Gratki",()=>WindowsIntegration.OpenLink("https://motogratka.pl/regulamin/klient-indywidualny/")),Ui.Button("Warunki Sprzedajemy",()=>WindowsIntegration.OpenLink("https://sprzedajemy.pl/regulamin"))));
// Save copies every control into freshly read settings, casting the decimal spinners to int.
// AuthorizedSources is built from four slots with unticked ones left empty and then filtered out;
// ticking only the 2nd and 4th boxes gives a two-element array in that order. Validate runs before
// autostart is changed and before SaveSettings, so if it throws, neither is touched. Each test
// notice gets a new id from a fresh GUID.
panel.Controls.Add(Ui.Flow(Ui.Button("Zapisz ustawienia",()=>Ui.Try(this,()=>{var cfg=store.Settings();cfg.IntervalMinutes=(int)interval.Value;cfg.MaxPages=(int)pages.Value;cfg.PriceThreshold=threshold.Value;cfg.ThresholdPercent=unit.SelectedIndex==1;cfg.PriceIncreases=increases.Checked;cfg.NotifyEmpty=empty.Checked;cfg.QuietEnabled=quiet.Checked;cfg.QuietFrom=(int)from.Value;cfg.QuietTo=(int)to.Value;cfg.AuthorizedSources=new[]{gratka.Checked?"Gratka":"",sprzedajemy.Checked?"Sprzedajemy":"",olx.Checked?"OLX":"",marketplace.Checked?"Marketplace":""}.Where(x=>x.Length>0).ToArray();cfg.Validate();WindowsIntegration.SetAutostart(autostart.Checked);store.SaveSettings(cfg);refresh();MessageBox.Show(this,"Ustawienia zapisane.","IzerKa");}),true),Ui.Button("Test powiadomienia",()=>Ui.Try(this,()=>notifier.Show(new Notice("test:"+Guid.NewGuid(),"IzerKa działa","Kliknij, aby otworzyć Autoplac. Jeśli nic nie widać, sprawdź ustawienia powiadomień i tryb Nie przeszkadzać w Windows.","https://autoplac.pl/oferty/samochody-osobowe",DateTimeOffset.UtcNow))))));
// The default backup name carries the local date. The backup is refused when the chosen file, as a
// full path compared case-insensitively, is the live database file inside folder. A cancelled
// dialog does nothing.
panel.Controls.Add(Ui.Label("Twoje dane",16,true));panel.Controls.Add(Ui.Label(folder,9));panel.Controls.Add(Ui.Flow(Ui.Button("Kopia bazy",()=>Ui.Try(this,()=>{using var d=new SaveFileDialog{Filter="Baza SQLite|*.db",FileName="izerka-kopia-"+DateTime.Now.ToString("yyyy-MM-dd")+".db"};if(d.ShowDialog(this)==DialogResult.OK){if(Path.GetFullPath(d.FileName).Equals(Path.Combine(folder,"autosearcher.db"),StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Wybierz inne miejsce dla kopii.");store.Backup(d.FileName);}})),Ui.Button("Otwórz folder danych",()=>WindowsIntegration.OpenFolder(folder))));
panel.Controls.Add(Ui.Label("Baza i sesje przeglądarki pozostają na tym komputerze. Portal może wymagać logowania.\nEksport i import profili znajdziesz w zakładce Profile.",10));
// The privacy settings section is shown only when a telemetry instance was passed in.
if(telemetry!=null)panel.Controls.Add(PrivacyDialog.Settings(telemetry));
Controls.Add(panel);
// On Load the unit selection is set again from the original snapshot s, not from the current
// settings.
Load+=(_,__)=>unit.SelectedIndex=s.ThresholdPercent?1:0;
// An async void method returns no task a caller could observe, so failures from ShowAsync are
// caught here and shown with Ui.Error.
async void Open(string source,bool login=false){try{await browser.ShowAsync(source,login);}catch(Exception x){Ui.Error(this,x);}}}}
