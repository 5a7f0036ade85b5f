namespace Verdict.RuleEngine.Dsl;

/// <summary>A ruleset: its rules and the contract version they read.</summary>
public sealed record RulesetDocument
{
    /// <summary>Ruleset id.</summary>
    public string RulesetId { get; init; } = string.Empty;

    /// <summary>Display name.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>The contract version, written <c>id@vN</c>.</summary>
    public string ContractVersion { get; init; } = string.Empty;

    /// <summary>The rules.</summary>
    public IReadOnlyList<RuleDefinition> Rules { get; init; } = [];
}
