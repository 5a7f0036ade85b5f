namespace Verdict.RuleEngine.Abstractions;

/// <summary>Whether a ruleset ran for real or as a test.</summary>
public enum ExecutionMode
{
    Production,
    Test
}
