namespace Verdict.RuleEngine.Abstractions;

/// <summary>Overall outcome of a ruleset execution.</summary>
public enum RuleOutcome
{
    Go,
    NoGo
}
