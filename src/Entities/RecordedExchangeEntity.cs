namespace Verdict.RuleEngine.EntityFrameworkCore.Entities;

/// <summary>A recorded connector response, keyed by connector, version, operation and parameter hash.</summary>
public class RecordedExchangeEntity
{
    /// <summary>The connector id.</summary>
    public string ConnectorId { get; set; } = string.Empty;

    /// <summary>Connector version.</summary>
    public int Version { get; set; }

    /// <summary>Operation called.</summary>
    public string Operation { get; set; } = string.Empty;

    /// <summary>Hash of the call's parameters.</summary>
    public string ParamHash { get; set; } = string.Empty;

    /// <summary>Canonical response JSON.</summary>
    public string Response { get; set; } = string.Empty;

    /// <summary>Optional description.</summary>
    public string? Description { get; set; }

    /// <summary>Creation timestamp.</summary>
    public DateTimeOffset CreatedAt { get; set; }
}
