namespace Verdict.RuleEngine.Abstractions;

/// <summary>The findings of one validation.</summary>
public sealed record ValidationReport(IReadOnlyList<ValidationFinding> Findings)
{
    /// <summary>True when no finding is an error.</summary>
    public bool IsValid => Findings.All(f => f.Severity != ValidationSeverity.Error);
}
