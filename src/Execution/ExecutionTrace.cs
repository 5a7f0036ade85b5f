namespace Verdict.RuleEngine.Execution;

/// <summary>What one execution did: the ids of the rules that fired, in order.</summary>
public sealed record ExecutionTrace(IReadOnlyList<string> FiredRules);
