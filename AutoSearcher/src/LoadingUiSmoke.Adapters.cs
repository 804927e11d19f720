/*
 * Test adapters for a smoke run. One scan hangs until cancelled. The other returns at once, waits
 * for one chosen profile, or fails as if the network were offline.
 */
using System.Net.Http;
using AutoSearcher.Core;
namespace AutoSearcher;
internal static partial class LoadingUiSmoke {
 /// <summary>
 /// Task.Delay(-1, ct) waits without limit, so this scan ends only when ct is cancelled.
 /// </summary>
 sealed class Waiting:IPortalAdapter{public string Name=>"OLX";public async Task<ScanResult> ScanAsync(SearchProfile p,int pages,CancellationToken ct){await Task.Delay(-1,ct);return new ScanResult(new List<Listing>(),true,"");}}
 sealed partial class Immediate{public string? WaitProfileId{get;set;}public bool Fail{get;set;}}
 sealed partial class Immediate:IPortalAdapter{public string Name=>"OTOMOTO";public async Task<ScanResult> ScanAsync(SearchProfile p,int pages,CancellationToken ct){if(p.Id==WaitProfileId)await Task.Delay(-1,ct);if(Fail)throw new HttpRequestException("Test offline");return new ScanResult(new List<Listing>(),true,"Test");}}
}
