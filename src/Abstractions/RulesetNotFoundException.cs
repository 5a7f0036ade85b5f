namespace Verdict.RuleEngine.Abstractions;

/// <summary>Thrown when a ruleset version is not stored.</summary>
public sealed class RulesetNotFoundException : Exception
{
    public RulesetNotFoundException(string message)
        : base(message)
    {
    }
}
