namespace Verdict.RuleEngine.Abstractions;

/// <summary>Thrown when a version fails the validation its transition requires.</summary>
public sealed class RulesetValidationFailedException : Exception
{
    public RulesetValidationFailedException(ValidationReport report)
        : base("Validation failed: " + string.Join("; ", report.Findings.Select(f => $"{f.Code} {f.Path}: {f.Message}")))
    {
        Report = report;
    }

    /// <summary>The report with the findings.</summary>
    public ValidationReport Report { get; }
}
