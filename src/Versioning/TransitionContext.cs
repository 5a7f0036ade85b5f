namespace Verdict.RuleEngine.Versioning;

/// <summary>Who makes a lifecycle transition, with optional notes for the audit log.</summary>
public sealed record TransitionContext(string Actor, string? Notes = null);
