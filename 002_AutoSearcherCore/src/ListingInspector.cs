namespace AutoSearcher.Core;

public sealed partial class ListingInspector(PortalHttp http,
    IPortalBrowser browser) : IListingInspector
{
}
