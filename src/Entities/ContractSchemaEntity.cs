namespace Verdict.RuleEngine.EntityFrameworkCore.Entities;

/// <summary>An immutable, registered contract schema version.</summary>
public class ContractSchemaEntity
{
    /// <summary>The contract id.</summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>Version number.</summary>
    public int Version { get; set; }

    /// <summary>Canonical field definitions JSON.</summary>
    public string Fields { get; set; } = string.Empty;

    /// <summary>Creation timestamp.</summary>
    public DateTimeOffset CreatedAt { get; set; }
}
