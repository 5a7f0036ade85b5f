namespace Verdict.RuleEngine.EntityFrameworkCore.Entities;

/// <summary>One audited write.</summary>
public class AuditLogEntity
{
    /// <summary>Generated id.</summary>
    public long Id { get; set; }

    /// <summary>Who made the change.</summary>
    public string Actor { get; set; } = string.Empty;

    /// <summary>What was done.</summary>
    public string Action { get; set; } = string.Empty;

    /// <summary>Kind of entity changed.</summary>
    public string EntityType { get; set; } = string.Empty;

    /// <summary>Id of the entity changed.</summary>
    public string EntityId { get; set; } = string.Empty;

    /// <summary>State before, as its number.</summary>
    public int? FromState { get; set; }

    /// <summary>State after, as its number.</summary>
    public int? ToState { get; set; }

    /// <summary>When it was done.</summary>
    public DateTimeOffset Timestamp { get; set; }

    /// <summary>Canonical details JSON.</summary>
    public string? Details { get; set; }
}
