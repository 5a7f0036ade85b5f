using Verdict.RuleEngine.Versioning;

namespace Verdict.RuleEngine.EntityFrameworkCore.Entities;

/// <summary>
/// Common columns shared by the versioned entity types. Lets VersioningStore apply transitions to
/// any versioned entity without knowing its concrete type.
/// </summary>
internal interface IVersionedEntity
{
    /// <summary>Lifecycle state.</summary>
    RulesetState State { get; set; }

    DateTimeOffset UpdatedAt { get; set; }

    string? ApprovedBy { get; set; }

    DateTimeOffset? PublishedAt { get; set; }

    DateTimeOffset? DeprecatedAt { get; set; }
}
