namespace AutoSearcher.Core;

/// <summary>Jedno zdarzenie telemetrii.</summary>
public sealed record TelemetryEvent(string Id, string Name, string At, string Version);

/// <summary>Identyfikator instalacji oraz token.</summary>
public sealed record TelemetryIdentity(string InstallationId, string Token);
