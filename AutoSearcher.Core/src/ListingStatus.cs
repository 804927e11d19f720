/*
 * Shared enums for duplicate evidence, listing availability, match results and offer sort fields,
 * plus the contracts for showing notices and asynchronously inspecting a listing with optional VIN
 * reveal.
 */
using System.Threading;
using System.Threading.Tasks;

namespace AutoSearcher.Core;

public enum DuplicateEvidence { None, Vin, Link, Parameters }
public enum ListingAvailability { Unknown, Active, Missing, Ended }
public enum MatchKind { Rejected, Unverified, Matched }
public interface INotifier { void Show(Notice notice); }
public interface IListingInspector { Task<ListingInspection> Inspect(Listing listing, bool revealVin, CancellationToken ct); }
public enum OfferSortField { Status, Title, Price, Year, Mileage, Power, Sources, Profiles, Detected }
