namespace Verdict.RuleEngine.Abstractions;

/// <summary>How serious a validation finding is.</summary>
public enum ValidationSeverity
{
    Error
}
