namespace Verdict.RuleEngine.Abstractions;

/// <summary>One problem found by validation; Path names the rule or element concerned.</summary>
public sealed record ValidationFinding(string Code, ValidationSeverity Severity, string? Path, string Message);
