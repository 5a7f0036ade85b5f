using Verdict.RuleEngine.Abstractions;

namespace Verdict.RuleEngine.EntityFrameworkCore.Entities;

/// <summary>An append-only record of one rule execution.</summary>
public class ExecutionTraceEntity
{
    /// <summary>Trace id.</summary>
    public Guid Id { get; set; }

    /// <summary>Ruleset id.</summary>
    public string RulesetId { get; set; } = string.Empty;

    /// <summary>Resolved ruleset version.</summary>
    public int Version { get; set; }

    /// <summary>Caller correlation id.</summary>
    public string? CorrelationId { get; set; }

    /// <summary>Execution mode.</summary>
    public ExecutionMode Mode { get; set; }

    /// <summary>Overall outcome.</summary>
    public RuleOutcome Outcome { get; set; }

    /// <summary>Whether any hard nogo fired.</summary>
    public bool HardFail { get; set; }

    /// <summary>Weighted-sum score when applicable.</summary>
    public decimal? Score { get; set; }

    /// <summary>Elapsed milliseconds.</summary>
    public double ElapsedMs { get; set; }

    /// <summary>The serialized ExecutionTrace JSON.</summary>
    public string Trace { get; set; } = string.Empty;

    /// <summary>Creation timestamp.</summary>
    public DateTimeOffset CreatedAt { get; set; }
}
