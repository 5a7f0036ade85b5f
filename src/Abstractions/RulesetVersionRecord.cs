using Verdict.RuleEngine.Dsl;
using Verdict.RuleEngine.Versioning;

namespace Verdict.RuleEngine.Abstractions;

/// <summary>One stored ruleset version.</summary>
public sealed record RulesetVersionRecord
{
    /// <summary>The ruleset id.</summary>
    public string RulesetId { get; init; } = string.Empty;

    /// <summary>Version number.</summary>
    public int Version { get; init; }

    /// <summary>Lifecycle state.</summary>
    public RulesetState State { get; init; }

    /// <summary>The ruleset document.</summary>
    public RulesetDocument Document { get; init; } = null!;

    /// <summary>Hash of the canonical document.</summary>
    public string DocumentHash { get; init; } = string.Empty;

    /// <summary>Target contract id.</summary>
    public string ContractId { get; init; } = string.Empty;

    /// <summary>Contract schema version.</summary>
    public int ContractVersion { get; init; }

    /// <summary>Change notes.</summary>
    public string? ChangeNotes { get; init; }

    /// <summary>Who authored the version.</summary>
    public string Author { get; init; } = string.Empty;

    /// <summary>Who published the version.</summary>
    public string? ApprovedBy { get; init; }

    /// <summary>Creation timestamp.</summary>
    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>Last change timestamp.</summary>
    public DateTimeOffset UpdatedAt { get; init; }

    /// <summary>Publication timestamp.</summary>
    public DateTimeOffset? PublishedAt { get; init; }

    /// <summary>Deprecation timestamp.</summary>
    public DateTimeOffset? DeprecatedAt { get; init; }
}
