/*
 * Immutable pairing of a match kind with its reason text.
 */
namespace AutoSearcher.Core;

public sealed record MatchResult(MatchKind Kind, string Reason);
