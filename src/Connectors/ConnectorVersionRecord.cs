using Verdict.RuleEngine.Versioning;

namespace Verdict.RuleEngine.Connectors;

/// <summary>One stored connector version.</summary>
public sealed record ConnectorVersionRecord
{
    /// <summary>The connector id.</summary>
    public string ConnectorId { get; init; } = string.Empty;

    /// <summary>Version number.</summary>
    public int Version { get; init; }

    /// <summary>Lifecycle state.</summary>
    public RulesetState State { get; init; }

    /// <summary>The definition, with the stored targets.</summary>
    public ConnectorDefinition Definition { get; init; } = null!;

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
