namespace Verdict.RuleEngine.EntityFrameworkCore.Entities;

/// <summary>A ruleset, the parent of its versions.</summary>
public class RulesetEntity
{
    /// <summary>The ruleset id.</summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>Name from the newest draft.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Creation timestamp.</summary>
    public DateTimeOffset CreatedAt { get; set; }
}
