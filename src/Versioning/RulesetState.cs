namespace Verdict.RuleEngine.Versioning;

/// <summary>Lifecycle state of a ruleset or connector version, stored as its number.</summary>
public enum RulesetState
{
    Draft,
    InStaging,
    Approved,
    Published,
    Deprecated,
    Archived
}
