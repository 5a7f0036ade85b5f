using Verdict.RuleEngine.Connectors;

namespace Verdict.RuleEngine.Dsl;

/// <summary>One rule, with what it depends on: a contract field, a connector operation, another ruleset.</summary>
public sealed record RuleDefinition
{
    /// <summary>Rule id.</summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>The contract field the rule reads.</summary>
    public string? Field { get; init; }

    /// <summary>The connector version the rule calls.</summary>
    public ConnectorRef? Connector { get; init; }

    /// <summary>The connector operation the rule calls.</summary>
    public string? Operation { get; init; }

    /// <summary>The id of another ruleset the rule uses.</summary>
    public string? Ruleset { get; init; }
}
