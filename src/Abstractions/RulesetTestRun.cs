using System.Text.Json.Nodes;

namespace Verdict.RuleEngine.Abstractions;

/// <summary>One test run of a ruleset version: its input and result.</summary>
public sealed record RulesetTestRun
{
    /// <summary>Run id.</summary>
    public Guid Id { get; init; }

    /// <summary>Ruleset id.</summary>
    public string RulesetId { get; init; } = string.Empty;

    /// <summary>Ruleset version.</summary>
    public int Version { get; init; }

    /// <summary>The input the run evaluated.</summary>
    public JsonObject Input { get; init; } = new();

    /// <summary>The result of the run.</summary>
    public JsonObject Result { get; init; } = new();

    /// <summary>Who ran it.</summary>
    public string CreatedBy { get; init; } = string.Empty;

    /// <summary>When it ran.</summary>
    public DateTimeOffset CreatedAt { get; init; }
}
