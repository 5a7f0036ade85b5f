using Verdict.RuleEngine.Abstractions;

namespace Verdict.RuleEngine.Execution;

/// <summary>An execution trace with what it is stored under.</summary>
public sealed record PersistedTrace
{
    /// <summary>Trace id.</summary>
    public Guid Id { get; init; }

    /// <summary>Ruleset id.</summary>
    public string RulesetId { get; init; } = string.Empty;

    /// <summary>Ruleset version that ran.</summary>
    public int Version { get; init; }

    /// <summary>Caller correlation id.</summary>
    public string? CorrelationId { get; init; }

    /// <summary>Execution mode.</summary>
    public ExecutionMode Mode { get; init; }

    /// <summary>Overall outcome.</summary>
    public RuleOutcome Outcome { get; init; }

    /// <summary>Whether any hard nogo fired.</summary>
    public bool HardFail { get; init; }

    /// <summary>Weighted-sum score when applicable.</summary>
    public decimal? Score { get; init; }

    /// <summary>The trace.</summary>
    public ExecutionTrace Trace { get; init; } = new([]);

    /// <summary>Elapsed milliseconds.</summary>
    public double ElapsedMs { get; init; }

    /// <summary>Creation timestamp.</summary>
    public DateTimeOffset CreatedAt { get; init; }
}
