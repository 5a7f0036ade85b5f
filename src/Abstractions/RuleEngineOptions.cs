namespace Verdict.RuleEngine.Abstractions;

/// <summary>Settings of the rule engine's stores.</summary>
public sealed class RuleEngineOptions
{
    /// <summary>When true, a version cannot be published by its own author.</summary>
    public bool RequireFourEyesPublish { get; set; } = true;
}
