using Verdict.RuleEngine.Execution;
using Verdict.RuleEngine.Versioning;
using Verdict.RuleEngine.Dsl;

namespace Verdict.RuleEngine.Abstractions;

/// <summary>Persistence of ruleset versions, their lifecycle, test runs and execution traces.</summary>
public interface IRulesetStore
{
    /// <summary>Reads the version the selector names, or null when there is none.</summary>
    Task<RulesetVersionRecord?> GetAsync(string rulesetId, VersionSelector v, CancellationToken ct);

    /// <summary>Saves the document as a new draft version.</summary>
    Task<RulesetVersionRecord> SaveDraftAsync(RulesetDocument doc, string author, CancellationToken ct);

    /// <summary>Saves a copy of an existing version as a new draft.</summary>
    Task<RulesetVersionRecord> CreateDraftFromVersionAsync(
        string rulesetId, int sourceVersion, string author, string? changeNotes, CancellationToken ct);

    /// <summary>Replaces the document of a draft.</summary>
    Task<RulesetVersionRecord> UpdateDraftAsync(
        string rulesetId, int version, RulesetDocument doc, string actor, string? changeNotes, CancellationToken ct);

    /// <summary>Deletes a draft.</summary>
    Task DeleteDraftAsync(string rulesetId, int version, string actor, CancellationToken ct);

    /// <summary>Moves a version to another lifecycle state.</summary>
    Task<RulesetVersionRecord> TransitionAsync(
        string rulesetId, int version, RulesetState toState, TransitionContext ctx, CancellationToken ct);

    /// <summary>Lists the versions of a ruleset, newest first.</summary>
    Task<IReadOnlyList<RulesetVersionRecord>> ListVersionsAsync(string rulesetId, CancellationToken ct);

    /// <summary>Stores a test run.</summary>
    Task SaveTestRunAsync(RulesetTestRun run, CancellationToken ct);

    /// <summary>Stores an execution trace.</summary>
    Task SaveExecutionTraceAsync(PersistedTrace trace, CancellationToken ct);
}
