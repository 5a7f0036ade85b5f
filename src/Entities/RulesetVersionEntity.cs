using Verdict.RuleEngine.Versioning;

namespace Verdict.RuleEngine.EntityFrameworkCore.Entities;

/// <summary>A versioned ruleset document.</summary>
public class RulesetVersionEntity : IVersionedEntity
{
    /// <summary>The ruleset id.</summary>
    public string RulesetId { get; set; } = string.Empty;

    /// <summary>Monotonically increasing version.</summary>
    public int Version { get; set; }

    /// <summary>Canonical document JSON.</summary>
    public string Document { get; set; } = string.Empty;

    /// <summary>Hash of the canonical document.</summary>
    public string DocumentHash { get; set; } = string.Empty;

    /// <summary>Target contract id.</summary>
    public string ContractId { get; set; } = string.Empty;

    /// <summary>Contract schema version.</summary>
    public int ContractVersion { get; set; }

    /// <inheritdoc />
    public RulesetState State { get; set; }

    /// <summary>Change notes.</summary>
    public string? ChangeNotes { get; set; }

    /// <summary>Who authored the version.</summary>
    public string Author { get; set; } = string.Empty;

    /// <summary>Who approved/published the version.</summary>
    public string? ApprovedBy { get; set; }

    /// <summary>Creation timestamp.</summary>
    public DateTimeOffset CreatedAt { get; set; }

    /// <inheritdoc />
    public DateTimeOffset UpdatedAt { get; set; }

    /// <inheritdoc />
    public DateTimeOffset? PublishedAt { get; set; }

    /// <inheritdoc />
    public DateTimeOffset? DeprecatedAt { get; set; }

    /// <summary>Concurrency token.</summary>
    public byte[]? RowVersion { get; set; }

    /// <summary>Navigation.</summary>
    public RulesetEntity Ruleset { get; set; } = null!;
}
