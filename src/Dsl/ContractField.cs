namespace Verdict.RuleEngine.Dsl;

/// <summary>One field of a contract.</summary>
public sealed record ContractField(string Name);
