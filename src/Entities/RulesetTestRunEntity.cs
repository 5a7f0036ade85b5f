namespace Verdict.RuleEngine.EntityFrameworkCore.Entities;

/// <summary>A stored ruleset test run.</summary>
public class RulesetTestRunEntity
{
    /// <summary>Run id.</summary>
    public Guid Id { get; set; }

    /// <summary>Ruleset id.</summary>
    public string RulesetId { get; set; } = string.Empty;

    /// <summary>Ruleset version.</summary>
    public int Version { get; set; }

    /// <summary>Canonical input JSON.</summary>
    public string Input { get; set; } = string.Empty;

    /// <summary>Canonical result JSON.</summary>
    public string Result { get; set; } = string.Empty;

    /// <summary>Who ran it.</summary>
    public string CreatedBy { get; set; } = string.Empty;

    /// <summary>Creation timestamp.</summary>
    public DateTimeOffset CreatedAt { get; set; }
}
