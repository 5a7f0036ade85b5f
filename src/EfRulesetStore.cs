/*
 * Persists ruleset versions through an EF Core context. Drafts are numbered per ruleset and stored
 * as canonical JSON with a hash of that text. Lifecycle moves between states are checked by a
 * state machine. Each mutating method changes tracked entities and stages an audit entry through
 * Audit, then commits with one SaveAsync call. Moves to Published or Approved first rebuild the
 * document and validate it against its stored contract and the connector definitions. Reads use
 * no-tracking queries and map rows to records with ToRecord, while test runs and execution traces
 * are appended as canonical-JSON rows.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Connectors;
using Verdict.RuleEngine.Dsl;
using Verdict.RuleEngine.EntityFrameworkCore.Entities;
using Verdict.RuleEngine.Execution;
using Verdict.RuleEngine.Versioning;
using Verdict.RuleEngine.Validation;

namespace Verdict.RuleEngine.EntityFrameworkCore;

/// <summary>
/// EF-backed <see cref="IRulesetStore"/>. Documents are stored as canonical-JSON strings;
/// draft edits and lifecycle transitions are audited and saved together.
/// </summary>
public sealed class EfRulesetStore : IRulesetStore
{
    /// <summary>
    /// One context serves both reads and writes, so an entity added or modified earlier in a method
    /// stays tracked for later steps, as CreateDraftFromVersionAsync relies on when it reloads the
    /// draft it just saved.
    /// </summary>
    private readonly RuleEngineDbContext _db;
    private readonly RulesetValidator _validator;
    private readonly IContractSchemaStore _contracts;
    private readonly IConnectorDefinitionStore _connectors;
    /// <summary>
    /// Only read by the four-eyes check in TransitionAsync.
    /// </summary>
    private readonly RuleEngineOptions _options;
    /// <summary>
    /// Supplies every CreatedAt, UpdatedAt and transition timestamp and is handed to the audit
    /// helper, so a fixed provider yields fixed timestamps.
    /// </summary>
    private readonly TimeProvider _time;
    private readonly ILogger<EfRulesetStore> _logger;

    public EfRulesetStore(
        RuleEngineDbContext db,
        RulesetValidator validator,
        IContractSchemaStore contracts,
        IConnectorDefinitionStore connectors,
        RuleEngineOptions options,
        TimeProvider? timeProvider = null,
        ILogger<EfRulesetStore>? logger = null)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _validator = validator ?? throw new ArgumentNullException(nameof(validator));
        _contracts = contracts ?? throw new ArgumentNullException(nameof(contracts));
        _connectors = connectors ?? throw new ArgumentNullException(nameof(connectors));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // Optional dependencies fall back to the system clock and a logger that discards output.
        _time = timeProvider ?? TimeProvider.System;
        _logger = logger ?? NullLogger<EfRulesetStore>.Instance;
    }

    public async Task<RulesetVersionRecord?> GetAsync(string rulesetId, VersionSelector v, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(rulesetId);
        ArgumentNullException.ThrowIfNull(v);

        var query = _db.RulesetVersions.AsNoTracking().Where(x => x.RulesetId == rulesetId);
        // Pinned returns that exact version in any state. LatestPublished takes the
        // highest-numbered Published row, so with v1 Published, v2 Draft and v3 Published it
        // returns v3. Any other selector kind yields null rather than throwing.
        var entity = v switch
        {
            VersionSelector.Pinned p =>
                await query.FirstOrDefaultAsync(x => x.Version == p.Version, ct).ConfigureAwait(false),
            VersionSelector.LatestPublished =>
                await query.Where(x => x.State == RulesetState.Published)
                    .OrderByDescending(x => x.Version)
                    .FirstOrDefaultAsync(ct).ConfigureAwait(false),
            _ => null
        };
        return entity is null ? null : ToRecord(entity);
    }

    /// <summary>
    /// Always adds a new version row and never overwrites an existing one, even when an identical
    /// document was saved before.
    /// </summary>
    public async Task<RulesetVersionRecord> SaveDraftAsync(RulesetDocument doc, string author, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentException.ThrowIfNullOrWhiteSpace(author);
        // The document must carry its own ruleset id, since the parent row and the version key
        // come from it.
        if (string.IsNullOrWhiteSpace(doc.RulesetId))
        {
            throw new ArgumentException("rulesetId must not be empty.", nameof(doc));
        }
        // The contract reference is split into id and version columns, so an unparsable value is
        // rejected before anything is staged.
        if (!ContractRef.TryParse(doc.ContractVersion, out var contractRef))
        {
            throw new ArgumentException($"contractVersion '{doc.ContractVersion}' is not of the form id@vN.", nameof(doc));
        }

        var now = _time.GetUtcNow();
        // The parent ruleset row is created on the first draft. On later drafts its Name is
        // overwritten with the document's name.
        var ruleset = await _db.Rulesets.FirstOrDefaultAsync(r => r.Id == doc.RulesetId, ct).ConfigureAwait(false);
        if (ruleset is null)
        {
            ruleset = new RulesetEntity { Id = doc.RulesetId, Name = doc.Name, CreatedAt = now };
            _db.Rulesets.Add(ruleset);
        }
        else
        {
            ruleset.Name = doc.Name;
        }

        // The next number is the current maximum plus one over versions in every state. The
        // nullable cast makes MaxAsync return null for a ruleset with no rows, so the first draft
        // becomes v1. If the highest draft is later deleted, its number is handed out again: with
        // v1 to v4 stored, deleting draft v4 makes the next draft v4.
        var lastVersion = await _db.RulesetVersions
            .Where(x => x.RulesetId == doc.RulesetId)
            .MaxAsync(x => (int?)x.Version, ct).ConfigureAwait(false) ?? 0;

        // Hashing the canonical text rather than the caller's formatting gives equal documents
        // equal hashes.
        var json = DslJson.SerializeCanonical(doc);
        var entity = new RulesetVersionEntity
        {
            RulesetId = doc.RulesetId,
            Version = lastVersion + 1,
            State = RulesetState.Draft,
            Document = json,
            DocumentHash = DocumentHasher.ComputeHashOfCanonical(json),
            ContractId = contractRef.Id,
            ContractVersion = contractRef.Version,
            Author = author,
            CreatedAt = now,
            UpdatedAt = now
        };
        _db.RulesetVersions.Add(entity);

        // A new draft is audited as a move from no state to Draft, with the hash recorded as
        // detail.
        Audit(author, "SaveDraft", "ruleset", $"{entity.RulesetId}@v{entity.Version}",
            null, RulesetState.Draft, new JsonObject { ["documentHash"] = entity.DocumentHash });
        await SaveAsync(ct).ConfigureAwait(false);

        _logger.LogInformation("Saved draft {RulesetId}@v{Version} by {Author}",
            entity.RulesetId, entity.Version, author);
        return ToRecord(entity);
    }

    public async Task<RulesetVersionRecord> CreateDraftFromVersionAsync(
        string rulesetId, int sourceVersion, string author, string? changeNotes, CancellationToken ct)
    {
        // The source is read untracked and may be in any state, so a published version can be
        // copied into a new draft.
        var source = await _db.RulesetVersions.AsNoTracking()
            .FirstOrDefaultAsync(x => x.RulesetId == rulesetId && x.Version == sourceVersion, ct).ConfigureAwait(false)
            ?? throw new RulesetNotFoundException($"Ruleset {rulesetId}@v{sourceVersion} was not found.");

        var doc = DslJson.Deserialize(source.Document);
        // Routing the copy through SaveDraftAsync gives it the next version number, the new author
        // and its own SaveDraft audit entry. The source's change notes are not carried over.
        var draft = await SaveDraftAsync(doc, author, ct).ConfigureAwait(false);
        if (changeNotes is not null)
        {
            // The draft was added on this same context, so this query returns the tracked
            // instance. Setting notes then takes a second SaveAsync, which writes no separate
            // audit entry.
            var entity = await _db.RulesetVersions
                .FirstAsync(x => x.RulesetId == draft.RulesetId && x.Version == draft.Version, ct).ConfigureAwait(false);
            entity.ChangeNotes = changeNotes;
            await SaveAsync(ct).ConfigureAwait(false);
            return ToRecord(entity);
        }
        return draft;
    }

    public async Task<RulesetVersionRecord> UpdateDraftAsync(
        string rulesetId, int version, RulesetDocument doc, string actor, string? changeNotes, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(rulesetId);
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentException.ThrowIfNullOrWhiteSpace(actor);
        // Ordinal comparison means an edit can never move a draft under a different ruleset id,
        // including one differing only in case.
        if (!string.Equals(doc.RulesetId, rulesetId, StringComparison.Ordinal))
        {
            throw new ArgumentException($"Document rulesetId '{doc.RulesetId}' does not match '{rulesetId}'.", nameof(doc));
        }
        if (!ContractRef.TryParse(doc.ContractVersion, out var contractRef))
        {
            throw new ArgumentException($"contractVersion '{doc.ContractVersion}' is not of the form id@vN.", nameof(doc));
        }

        var entity = await _db.RulesetVersions
            .FirstOrDefaultAsync(x => x.RulesetId == rulesetId && x.Version == version, ct).ConfigureAwait(false)
            ?? throw new RulesetNotFoundException($"Ruleset {rulesetId}@v{version} was not found.");
        // Only Draft versions may be edited. The version number stays the same while the document,
        // hash and contract columns are replaced in place.
        VersioningStore.EnsureDraft(entity.State, $"{rulesetId}@v{version}", "edited",
            "Create a new draft instead.");

        var json = DslJson.SerializeCanonical(doc);
        entity.Document = json;
        entity.DocumentHash = DocumentHasher.ComputeHashOfCanonical(json);
        entity.ContractId = contractRef.Id;
        entity.ContractVersion = contractRef.Version;
        entity.UpdatedAt = _time.GetUtcNow();
        // Null leaves existing notes untouched, while an empty string clears them.
        if (changeNotes is not null)
        {
            entity.ChangeNotes = changeNotes;
        }

        // FirstAsync throws if the parent row is missing. The ruleset name follows the latest
        // edited draft.
        var ruleset = await _db.Rulesets.FirstAsync(r => r.Id == rulesetId, ct).ConfigureAwait(false);
        ruleset.Name = doc.Name;

        Audit(actor, "UpdateDraft", "ruleset", $"{rulesetId}@v{version}", RulesetState.Draft, RulesetState.Draft,
            new JsonObject { ["documentHash"] = entity.DocumentHash });
        await SaveAsync(ct).ConfigureAwait(false);

        _logger.LogInformation("Updated draft {RulesetId}@v{Version} by {Actor}", rulesetId, version, actor);
        return ToRecord(entity);
    }

    public async Task DeleteDraftAsync(string rulesetId, int version, string actor, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(rulesetId);
        ArgumentException.ThrowIfNullOrWhiteSpace(actor);
        var entity = await _db.RulesetVersions
            .FirstOrDefaultAsync(x => x.RulesetId == rulesetId && x.Version == version, ct).ConfigureAwait(false)
            ?? throw new RulesetNotFoundException($"Ruleset {rulesetId}@v{version} was not found.");
        VersioningStore.EnsureDraft(entity.State, $"{rulesetId}@v{version}", "deleted",
            "Use Deprecated/Archived transitions to retire it.");

        // Remove only stages the deletion, so the database row still exists when the next query
        // runs. That is why the query below must exclude this version explicitly.
        _db.RulesetVersions.Remove(entity);
        var remaining = await _db.RulesetVersions.AnyAsync(x => x.RulesetId == rulesetId && x.Version != version, ct).ConfigureAwait(false);
        if (!remaining)
        {
            // When the deleted draft was the ruleset's last version, the parent row is removed as
            // well, in the same save.
            var ruleset = await _db.Rulesets.FirstOrDefaultAsync(r => r.Id == rulesetId, ct).ConfigureAwait(false);
            if (ruleset is not null)
            {
                _db.Rulesets.Remove(ruleset);
            }
        }

        // Deletion is audited as Draft to no state, with no details.
        Audit(actor, "DeleteDraft", "ruleset", $"{rulesetId}@v{version}", RulesetState.Draft, null, null);
        await SaveAsync(ct).ConfigureAwait(false);

        _logger.LogInformation("Deleted draft {RulesetId}@v{Version} by {Actor}", rulesetId, version, actor);
    }

    public async Task<RulesetVersionRecord> TransitionAsync(
        string rulesetId, int version, RulesetState toState, TransitionContext ctx, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentException.ThrowIfNullOrWhiteSpace(ctx.Actor);
        var entity = await _db.RulesetVersions
            .FirstOrDefaultAsync(x => x.RulesetId == rulesetId && x.Version == version, ct).ConfigureAwait(false)
            ?? throw new RulesetNotFoundException($"Ruleset {rulesetId}@v{version} was not found.");

        var from = entity.State;
        // The state machine is checked before validation, so a disallowed move fails without
        // loading contracts.
        RulesetStateMachine.EnsureTransition(from, toState);

        // Only Published and Approved targets require a valid document. A failing report is thrown
        // inside the exception and nothing is saved.
        if (toState is RulesetState.Published or RulesetState.Approved)
        {
            var report = await ValidateAsync(DslJson.Deserialize(entity.Document), ct).ConfigureAwait(false);
            if (!report.IsValid)
            {
                throw new RulesetValidationFailedException(report);
            }
        }

        // The acting user is compared with the version's author for the target state, using the
        // configured options.
        VersioningStore.EnsureFourEyes(toState, _options, ctx.Actor, entity.Author, $"Ruleset {rulesetId}@v{version}");

        // The timestamp is taken once here and applied to the tracked entity just before the audit
        // entry and the save.
        VersioningStore.ApplyTransition(entity, toState, ctx.Actor, _time.GetUtcNow());
        // Transition notes appear only in the audit details and are not stored on the version.
        Audit(ctx.Actor, "Transition", "ruleset", $"{rulesetId}@v{version}", from, toState,
            ctx.Notes is null ? null : new JsonObject { ["notes"] = ctx.Notes });
        await SaveAsync(ct).ConfigureAwait(false);

        _logger.LogInformation("Ruleset {RulesetId}@v{Version}: {From} → {To} by {Actor}",
            rulesetId, version, from, toState, ctx.Actor);
        return ToRecord(entity);
    }

    /// <summary>Validates a ruleset document against its referenced contract + connectors.</summary>
    private async Task<ValidationReport> ValidateAsync(RulesetDocument doc, CancellationToken ct)
    {
        // Both early failures come back as a single RS001 error finding instead of an exception,
        // so TransitionAsync reports them through its validation exception like any other finding.
        if (!ContractRef.TryParse(doc.ContractVersion, out var contractRef))
        {
            return new ValidationReport([
                new ValidationFinding("RS001", ValidationSeverity.Error, null,
                    $"contractVersion '{doc.ContractVersion}' is not of the form id@vN.")
            ]);
        }

        var contract = await _contracts.GetAsync(contractRef, ct).ConfigureAwait(false);
        if (contract is null)
        {
            return new ValidationReport([
                new ValidationFinding("RS001", ValidationSeverity.Error, null,
                    $"Contract {contractRef} is not stored; save it with IContractSchemaStore before publishing.")
            ]);
        }

        // The validator also receives this store, the contract store and the connector store along
        // with the resolved contract.
        return await _validator.ValidateAsync(doc, contract, _connectors, this, _contracts, ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<RulesetVersionRecord>> ListVersionsAsync(string rulesetId, CancellationToken ct)
    {
        // Results are newest first. An unknown id gives an empty list rather than null.
        var list = await _db.RulesetVersions.AsNoTracking()
            .Where(x => x.RulesetId == rulesetId)
            .OrderByDescending(x => x.Version)
            .ToListAsync(ct).ConfigureAwait(false);
        return list.Select(ToRecord).ToList();
    }

    public async Task SaveTestRunAsync(RulesetTestRun run, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(run);
        // Input and result are stored as canonical JSON, and CreatedAt is converted to UTC before
        // storing.
        _db.RulesetTestRuns.Add(new RulesetTestRunEntity
        {
            Id = run.Id,
            RulesetId = run.RulesetId,
            Version = run.Version,
            Input = CanonicalJson.Serialize(run.Input),
            Result = CanonicalJson.Serialize(run.Result),
            CreatedBy = run.CreatedBy,
            CreatedAt = run.CreatedAt.ToUniversalTime()
        });
        await SaveAsync(ct).ConfigureAwait(false);
    }

    public async Task SaveExecutionTraceAsync(PersistedTrace trace, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(trace);
        // The trace body goes through SerializeTrace so it can be read back with DeserializeTrace.
        _db.ExecutionTraces.Add(new ExecutionTraceEntity
        {
            Id = trace.Id,
            RulesetId = trace.RulesetId,
            Version = trace.Version,
            CorrelationId = trace.CorrelationId,
            Mode = trace.Mode,
            Outcome = trace.Outcome,
            HardFail = trace.HardFail,
            Score = trace.Score,
            Trace = SerializeTrace(trace.Trace),
            ElapsedMs = trace.ElapsedMs,
            CreatedAt = trace.CreatedAt.ToUniversalTime()
        });
        await SaveAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Canonical-JSON text of an <see cref="ExecutionTrace"/>.</summary>
    public static string SerializeTrace(ExecutionTrace trace) =>
        CanonicalJson.Serialize(JsonSerializer.SerializeToNode(trace, DslJson.Options)!);

    /// <summary>Deserializes a persisted trace back into an <see cref="ExecutionTrace"/>.</summary>
    public static ExecutionTrace DeserializeTrace(string json) =>
        JsonSerializer.Deserialize<ExecutionTrace>(json, DslJson.Options)
        ?? throw new JsonException("Trace deserialized to null.");

    /// <summary>
    /// Binds this store's context and clock to the shared audit helper, so every entry carries the
    /// same time source as the change it describes.
    /// </summary>
    private void Audit(string actor, string action, string entityType, string entityId,
        RulesetState? from, RulesetState? to, JsonObject? details) =>
        VersioningStore.Audit(_db, _time, actor, action, entityType, entityId, from, to, details);

    /// <summary>
    /// Every commit uses the shared save helper with the same concurrency message for the caller.
    /// </summary>
    private Task SaveAsync(CancellationToken ct) =>
        VersioningStore.SaveAsync(_db, "The version was modified concurrently; reload and retry.", ct);

    /// <summary>
    /// Document is re-parsed from its stored JSON on every call, so ListVersionsAsync parses each
    /// version it returns.
    /// </summary>
    private static RulesetVersionRecord ToRecord(RulesetVersionEntity e) => new()
    {
        RulesetId = e.RulesetId,
        Version = e.Version,
        State = e.State,
        Document = DslJson.Deserialize(e.Document),
        DocumentHash = e.DocumentHash,
        ContractId = e.ContractId,
        ContractVersion = e.ContractVersion,
        ChangeNotes = e.ChangeNotes,
        Author = e.Author,
        ApprovedBy = e.ApprovedBy,
        CreatedAt = e.CreatedAt,
        UpdatedAt = e.UpdatedAt,
        PublishedAt = e.PublishedAt,
        DeprecatedAt = e.DeprecatedAt
    };
}
