namespace Verdict.RuleEngine.Connectors;

/// <summary>One version of a connector.</summary>
public readonly record struct ConnectorRef(string Id, int Version);
