using Verdict.RuleEngine.Versioning;

namespace Verdict.RuleEngine.EntityFrameworkCore.Entities;

/// <summary>A versioned connector definition.</summary>
public class ConnectorVersionEntity : IVersionedEntity
{
    /// <summary>The connector id.</summary>
    public string ConnectorId { get; set; } = string.Empty;

    /// <summary>Version number.</summary>
    public int Version { get; set; }

    /// <summary>Connector definition JSON.</summary>
    public string Definition { get; set; } = string.Empty;

    /// <inheritdoc />
    public RulesetState State { get; set; }

    /// <summary>Reference to the prod target.</summary>
    public string? ProdTarget { get; set; }

    /// <summary>Reference to the test target.</summary>
    public string? TestTarget { get; set; }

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
    public ConnectorEntity Connector { get; set; } = null!;
}
