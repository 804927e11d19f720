/*
 * Defines a browser abstraction that returns a page's URL, title, HTML and text, plus helpers that
 * check portal URLs, extract listing ids and parse prices. Validate throws ArgumentException
 * unless the address is HTTPS on the default port, has no user info, and is on the host and path
 * allowed for the chosen source. Price reads the first currency-tagged amount in the text.
 */
namespace AutoSearcher.Core;

public sealed record BrowserDocument(string Url,string Title,string Html,string Text);
public interface IPortalBrowser
{
    Task<BrowserDocument> ReadAsync(Uri url,int scrolls,CancellationToken ct);
    /// <summary>
    /// By default this calls ReadAsync with zero scrolls.
    /// </summary>
    Task<BrowserDocument>ReadListingAsync(Uri url,bool revealVin,CancellationToken ct)=>ReadAsync(url,0,ct);
    /// <summary>
    /// Implementations must override this to support Marketplace searches; the default always
    /// throws.
    /// </summary>
    Task<BrowserDocument>ReadMarketplaceAsync(MarketplaceSearch search,int scrolls,CancellationToken ct)=>throw new PortalException("Ta przeglądarka nie obsługuje automatycznej konfiguracji Marketplace.");
}
public static class BrowserUrls
{
    public static Uri Validate(string url,string source,bool searchOnly=false)
    {
        if(!Uri.TryCreate(url,UriKind.Absolute,out var u)||u.Scheme!="https"||!u.IsDefaultPort||u.UserInfo.Length>0)throw new ArgumentException("Wklej pełny adres HTTPS wyszukiwania na właściwym portalu.");
        // OLX accepts car search paths, and offer pages only when searchOnly is false. Marketplace
        // rejects account sections such as inbox or selling, and rejects item pages when
        // searchOnly is true.
        var ok=source=="OLX"?u.Host=="www.olx.pl"&&(u.AbsolutePath.StartsWith("/motoryzacja/samochody/")||!searchOnly&&u.AbsolutePath.StartsWith("/d/oferta/")):source=="Marketplace"&&u.Host=="www.facebook.com"&&u.AbsolutePath.StartsWith("/marketplace/")&&!System.Text.RegularExpressions.Regex.IsMatch(u.AbsolutePath,"/(you|create|inbox|profile|selling|buying)(/|$)")&&(!searchOnly||!u.AbsolutePath.StartsWith("/marketplace/item/"));
        if(!ok)throw new ArgumentException("Adres nie prowadzi do wyszukiwania lub oferty wybranego portalu.");
        return u;
    }
    /// <summary>
    /// Any source other than "OLX" uses the Marketplace item-number pattern.
    /// </summary>
    public static string Id(string url,string source)=>PortalParsing.Id(url,source=="OLX"?@"-ID([a-zA-Z0-9]+)\.html$":@"/marketplace/item/(\d+)/?$");
    public static(decimal?Amount,string Currency)Price(string text)
    {
        text=text.Replace('\u00A0',' ').Replace('\u202F',' ');
        // The currency may come before or after the amount. The lookbehind keeps a match from
        // starting in the middle of a number.
        var match=System.Text.RegularExpressions.Regex.Match(text,@"(?<![\d.,])(?:(?<currency>PLN|EUR|USD|zł|€|\$)[ \t]*(?<amount>\d+(?:[ .,]\d+)*)|(?<amount>\d+(?:[ .,]\d+)*)[ \t]*(?<currency>PLN|EUR|USD|zł|€|\$))",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if(!match.Success)return(null,"?");
        var currency=match.Groups["currency"].Value.ToUpperInvariant() switch{"ZŁ"=>"PLN","€"=>"EUR","$"=>"USD",var value=>value};
        var amountText=match.Groups["amount"].Value.Replace(" ","");
        // For "1 234,50 zł": spaces are removed to give "1234,50", the last separator is at index
        // 4, and two digits follow, so the result is 1234.50. For "12.500" three digits follow, so
        // the dot counts as a thousands separator and the result is 12500.
        var decimalSeparator=Math.Max(amountText.LastIndexOf(','),amountText.LastIndexOf('.'));
        var fractionLength=amountText.Length-decimalSeparator-1;
        amountText=decimalSeparator>=0&&fractionLength is>=1and<=2
            ?amountText[..decimalSeparator].Replace(",","").Replace(".","")+"."+amountText[(decimalSeparator+1)..]
            :amountText.Replace(",","").Replace(".","");
        return(decimal.TryParse(amountText,System.Globalization.NumberStyles.AllowDecimalPoint,System.Globalization.CultureInfo.InvariantCulture,out var amount)?amount:null,currency);
    }
}
