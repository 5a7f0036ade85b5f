namespace Verdict.RuleEngine.EntityFrameworkCore.Entities;

/// <summary>A connector, the parent of its versions.</summary>
public class ConnectorEntity
{
    /// <summary>The connector id.</summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>Name from the newest draft.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Kind from the newest draft.</summary>
    public string Kind { get; set; } = string.Empty;

    /// <summary>Creation timestamp.</summary>
    public DateTimeOffset CreatedAt { get; set; }
}
