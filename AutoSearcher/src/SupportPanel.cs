/*
 * Builds a top-down scrolling support page with a donation button and bug-report contacts. The
 * donation button's image is loaded from an embedded resource and copied into a Bitmap owned by
 * the panel until Dispose. Both the e-mail link and the report button call OpenBugReport. It
 * builds a mailto URI with a prefilled subject and body and hands it to the shell. Known launch
 * failures come back with a hint to use the copy-address button instead.
 */
using System.Diagnostics;
namespace AutoSearcher;
sealed class SupportPanel:FlowLayoutPanel{const string CoffeeUrl="https://coffee.example/support";const string SupportEmail="support@helpdesk.example";
readonly Image coffeeImage;
public SupportPanel(){Dock=DockStyle.Fill;AutoScroll=true;FlowDirection=FlowDirection.TopDown;WrapContents=false;
Controls.Add(Ui.Label("Wsparcie i kontakt",25,true));Controls.Add(Ui.Label("IzerKa pomaga Ci znaleźć auto? Możesz wesprzeć rozwój aplikacji, stawiając mi kawę.",11f));
// A missing resource makes the constructor throw. The image is copied into a new Bitmap because a
// GDI+ image read from a stream needs that stream to stay open. The copy lets both the stream and
// the source image be disposed when the constructor ends.
using var stream=typeof(SupportPanel).Assembly.GetManifestResourceStream("AutoSearcher.Assets.buycoffee-pl.png")??throw new InvalidOperationException("Brak grafiki przycisku Postaw kawę.");using var source=Image.FromStream(stream);coffeeImage=new Bitmap(source);
var coffee=new Button{Size=new Size(351,92),Margin=new(6,14,6,16),FlatStyle=FlatStyle.Flat,BackgroundImage=coffeeImage,BackgroundImageLayout=ImageLayout.Zoom,Cursor=Cursors.Hand,AccessibleName="Postaw kawę dla IzerKa na buycoffee.to",AccessibleDescription="Otwiera stronę https://coffee.example/support w przeglądarce."};coffee.FlatAppearance.BorderSize=0;
coffee.Click+=(_,_)=>Ui.Try(this,()=>WindowsIntegration.OpenLink(CoffeeUrl));Controls.Add(coffee);
Controls.Add(Ui.Label("Zgłoś błąd",17,true));Controls.Add(Ui.Label("Napisz, co się stało i jak odtworzyć problem. Jeśli możesz, dołącz zrzut ekranu.",11f));
var email=new LinkLabel{Text=SupportEmail,AutoSize=true,Margin=new(6,8,6,8),LinkColor=Ui.Accent,ActiveLinkColor=Ui.Ink,VisitedLinkColor=Ui.Accent,AccessibleName="Zgłoś błąd: "+SupportEmail};
email.LinkClicked+=(_,_)=>Ui.Try(this,OpenBugReport);Controls.Add(email);
Controls.Add(Ui.Flow(Ui.Button("Napisz zgłoszenie",()=>Ui.Try(this,OpenBugReport),true),Ui.Button("Kopiuj adres e-mail",()=>Ui.Try(this,()=>Clipboard.SetText(SupportEmail)))));
Controls.Add(Ui.Label("Zgłoszenie otworzy się w Twoim programie pocztowym — uzupełnij je i wyślij.\nJeśli korzystasz z poczty w przeglądarce, skopiuj adres e-mail.",10f));}
/// <summary>
/// Keeps only the text before the first '+', so "1.2.3+abc" becomes "1.2.3". Subject and body are
/// percent-encoded so spaces, CRLF line breaks and non-ASCII letters survive inside the mailto URI.
/// </summary>
static void OpenBugReport(){var version=Application.ProductVersion.Split('+')[0];var subject=Uri.EscapeDataString("IzerKa "+version+" — zgłoszenie błędu");
var body=Uri.EscapeDataString("Wersja IzerKa: "+version+"\r\n\r\nCo się stało?\r\n\r\nKroki do odtworzenia problemu:\r\n1. \r\n\r\nOczekiwany rezultat:\r\n\r\n");
var mail=$"mailto:{SupportEmail}?subject={subject}&body={body}";
// Only Win32Exception and InvalidOperationException are wrapped with the user-facing hint; any
// other exception propagates unchanged.
try{WindowsIntegration.Start(new ProcessStartInfo(mail){UseShellExecute=true},mail);}
catch(Exception x)when(x is System.ComponentModel.Win32Exception or InvalidOperationException){throw new InvalidOperationException("Nie udało się otworzyć programu pocztowego. Użyj przycisku „Kopiuj adres e-mail” i napisz zgłoszenie w swojej poczcie.",x);}}
/// <summary>
/// The bitmap is disposed only on an explicit dispose, after the base class has disposed the child
/// controls, including the button that uses it.
/// </summary>
protected override void Dispose(bool disposing){base.Dispose(disposing);if(disposing)coffeeImage.Dispose();}}
