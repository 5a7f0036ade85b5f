namespace Verdict.RuleEngine.Abstractions;

/// <summary>Says which version of a ruleset to read.</summary>
public abstract record VersionSelector
{
    /// <summary>One given version.</summary>
    public sealed record Pinned(int Version) : VersionSelector;

    /// <summary>The highest published version.</summary>
    public sealed record LatestPublished : VersionSelector;
}
