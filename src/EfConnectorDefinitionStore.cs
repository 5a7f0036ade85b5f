/*
 * Keeps connector definitions as numbered versions in an EF Core context, each with its own
 * lifecycle state, and stores recorded sample responses for each version. Reads use no-tracking
 * queries and turn rows into records through ToRecord, which re-parses the stored definition JSON
 * and puts the separately stored target JSON back onto it. Saving, updating, deleting and
 * transitioning versions stage their changes on the shared context, add an audit entry through
 * VersioningStore, and then commit everything with one SaveAsync call. Edits and deletes first
 * pass VersioningStore.EnsureDraft, while state changes go through TransitionAsync, which
 * validates the definition and applies the four-eyes check.
 */
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Connectors;
using Verdict.RuleEngine.Dsl;
using Verdict.RuleEngine.EntityFrameworkCore.Entities;
using Verdict.RuleEngine.Versioning;

namespace Verdict.RuleEngine.EntityFrameworkCore;

/// <summary>Durable, multi-tenant EF Core implementation of <see cref="IConnectorDefinitionStore"/>.</summary>
public sealed class EfConnectorDefinitionStore : IConnectorDefinitionStore
{
    /// <summary>
    /// Shared by every operation, and changes are only staged on it until SaveAsync commits them,
    /// so the entity change and its audit row are written together.
    /// </summary>
    private readonly RuleEngineDbContext _db;
    /// <summary>
    /// Only used here to pass to the four-eyes check in TransitionAsync.
    /// </summary>
    private readonly RuleEngineOptions _options;
    /// <summary>
    /// Source of every timestamp written here, including the audit entries, because it is also
    /// passed to VersioningStore.Audit.
    /// </summary>
    private readonly TimeProvider _time;
    private readonly ILogger<EfConnectorDefinitionStore> _logger;

    /// <summary>Initializes a new instance bound to one tenant's store.</summary>
    public EfConnectorDefinitionStore(RuleEngineDbContext db, RuleEngineOptions options, TimeProvider? timeProvider = null, ILogger<EfConnectorDefinitionStore>? logger = null)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _time = timeProvider ?? TimeProvider.System;
        _logger = logger ?? NullLogger<EfConnectorDefinitionStore>.Instance;
    }

    /// <inheritdoc />
    public async Task<ConnectorVersionRecord?> GetAsync(ConnectorRef @ref, CancellationToken ct)
    {
        // No tracking is needed because the result is copied into a detached record; a missing
        // id/version pair yields null.
        var entity = await _db.ConnectorVersions.AsNoTracking()
            .FirstOrDefaultAsync(x => x.ConnectorId == @ref.Id && x.Version == @ref.Version, ct).ConfigureAwait(false);
        return entity is null ? null : ToRecord(entity);
    }

    /// <inheritdoc />
    public async Task<ConnectorVersionRecord?> GetLatestPublishedAsync(string connectorId, CancellationToken ct)
    {
        // The highest published version number wins, whatever the other states are; for example,
        // with v1 and v3 published and v4 a draft, v3 is returned.
        var entity = await _db.ConnectorVersions.AsNoTracking()
            .Where(x => x.ConnectorId == connectorId && x.State == RulesetState.Published)
            .OrderByDescending(x => x.Version)
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);
        return entity is null ? null : ToRecord(entity);
    }

    /// <inheritdoc />
    public async Task<ConnectorVersionRecord> SaveDraftAsync(ConnectorDefinition definition, string author, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentException.ThrowIfNullOrWhiteSpace(author);
        // The id keys both the parent connector row and every version row, so a blank id is
        // rejected before any query runs.
        if (string.IsNullOrWhiteSpace(definition.Id))
        {
            throw new ArgumentException("Connector id must not be empty.", nameof(definition));
        }

        var now = _time.GetUtcNow();
        // This is a tracked query, so the Name and Kind assignments below are saved, and the
        // parent row always carries the values of the last saved or updated draft.
        var connector = await _db.Connectors.FirstOrDefaultAsync(c => c.Id == definition.Id, ct).ConfigureAwait(false);
        if (connector is null)
        {
            connector = new ConnectorEntity { Id = definition.Id, Name = definition.Name, Kind = definition.Kind, CreatedAt = now };
            _db.Connectors.Add(connector);
        }
        else
        {
            connector.Name = definition.Name;
            connector.Kind = definition.Kind;
        }

        // The cast to int? makes MaxAsync return null instead of throwing when there are no rows;
        // with no versions the new draft is v1, and with v1 to v3 it is v4. Deleting the highest
        // draft frees its number for reuse.
        var max = await _db.ConnectorVersions.Where(x => x.ConnectorId == definition.Id)
            .MaxAsync(x => (int?)x.Version, ct).ConfigureAwait(false);
        var entity = new ConnectorVersionEntity
        {
            ConnectorId = definition.Id,
            Version = (max ?? 0) + 1,
            State = RulesetState.Draft,
            Definition = definition.ToJson(),
            ProdTarget = definition.ProdTarget is null ? null : CanonicalJson.Serialize(definition.ProdTarget),
            TestTarget = definition.TestTarget is null ? null : CanonicalJson.Serialize(definition.TestTarget),
            Author = author,
            CreatedAt = now,
            UpdatedAt = now,
        };
        _db.ConnectorVersions.Add(entity);
        // The audit entry is staged before SaveAsync so that it commits in the same save as the
        // new version; the version number is already assigned at this point.
        Audit(author, "SaveDraft", $"{entity.ConnectorId}@v{entity.Version}", null, RulesetState.Draft, null);
        await SaveAsync(ct).ConfigureAwait(false);
        _logger.LogInformation("Saved connector draft {ConnectorId}@v{Version} by {Author}", entity.ConnectorId, entity.Version, author);
        // The record is rebuilt from the stored JSON, so the caller sees the definition as it was
        // persisted.
        return ToRecord(entity);
    }

    /// <inheritdoc />
    public async Task<ConnectorVersionRecord> UpdateDraftAsync(string connectorId, int version, ConnectorDefinition definition, string actor, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(connectorId);
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentException.ThrowIfNullOrWhiteSpace(actor);
        // The ordinal comparison prevents an update from moving a definition to a different
        // connector id.
        if (!string.Equals(definition.Id, connectorId, StringComparison.Ordinal))
        {
            throw new ArgumentException($"Definition id '{definition.Id}' does not match '{connectorId}'.", nameof(definition));
        }
        // This is tracked so the field assignments below persist; a missing version throws
        // ConnectorException rather than returning null.
        var entity = await _db.ConnectorVersions.FirstOrDefaultAsync(x => x.ConnectorId == connectorId && x.Version == version, ct).ConfigureAwait(false)
            ?? throw new ConnectorException($"Connector {connectorId}@v{version} does not exist.");
        // The state is checked before any field is touched, so a rejected edit leaves the entity
        // unchanged.
        VersioningStore.EnsureDraft(entity.State, $"{connectorId}@v{version}", "edited", "Create a new draft instead.");
        entity.Definition = definition.ToJson();
        entity.ProdTarget = definition.ProdTarget is null ? null : CanonicalJson.Serialize(definition.ProdTarget);
        entity.TestTarget = definition.TestTarget is null ? null : CanonicalJson.Serialize(definition.TestTarget);
        entity.UpdatedAt = _time.GetUtcNow();
        // FirstAsync throws if the parent row is missing, and the parent is expected to exist
        // whenever one of its versions does.
        var connector = await _db.Connectors.FirstAsync(c => c.Id == connectorId, ct).ConfigureAwait(false);
        connector.Name = definition.Name;
        connector.Kind = definition.Kind;
        // From and to are both Draft because an edit does not change the state.
        Audit(actor, "UpdateDraft", $"{connectorId}@v{version}", RulesetState.Draft, RulesetState.Draft, null);
        await SaveAsync(ct).ConfigureAwait(false);
        _logger.LogInformation("Updated connector draft {ConnectorId}@v{Version} by {Actor}", connectorId, version, actor);
        return ToRecord(entity);
    }

    /// <inheritdoc />
    public async Task DeleteDraftAsync(string connectorId, int version, string actor, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(connectorId);
        ArgumentException.ThrowIfNullOrWhiteSpace(actor);
        var entity = await _db.ConnectorVersions.FirstOrDefaultAsync(x => x.ConnectorId == connectorId && x.Version == version, ct).ConfigureAwait(false)
            ?? throw new ConnectorException($"Connector {connectorId}@v{version} does not exist.");
        // This check runs before anything is removed, so a non-draft version leaves its exchanges
        // and parent row in place.
        VersioningStore.EnsureDraft(entity.State, $"{connectorId}@v{version}", "deleted", "Use Deprecated/Archived transitions to retire it.");
        _db.ConnectorVersions.Remove(entity);
        // Recorded exchanges are keyed by connector and version, so those belonging to this draft
        // are removed with it.
        var exchanges = await _db.RecordedExchanges.Where(x => x.ConnectorId == connectorId && x.Version == version).ToListAsync(ct).ConfigureAwait(false);
        _db.RecordedExchanges.RemoveRange(exchanges);
        // The removal above is only staged and the database still holds this row, so the query
        // excludes this version explicitly. If no other version exists, the parent is removed too,
        // and the next SaveDraftAsync creates a new parent and starts again at v1.
        var hasOther = await _db.ConnectorVersions.AnyAsync(x => x.ConnectorId == connectorId && x.Version != version, ct).ConfigureAwait(false);
        if (!hasOther)
        {
            var connector = await _db.Connectors.FirstOrDefaultAsync(c => c.Id == connectorId, ct).ConfigureAwait(false);
            if (connector is not null)
            {
                _db.Connectors.Remove(connector);
            }
        }

        Audit(actor, "DeleteDraft", $"{connectorId}@v{version}", RulesetState.Draft, null, null);
        await SaveAsync(ct).ConfigureAwait(false);
        _logger.LogInformation("Deleted connector draft {ConnectorId}@v{Version} by {Actor}", connectorId, version, actor);
    }

    /// <inheritdoc />
    public async Task<ConnectorVersionRecord> TransitionAsync(string connectorId, int version, RulesetState toState, TransitionContext ctx, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentException.ThrowIfNullOrWhiteSpace(ctx.Actor);
        var entity = await _db.ConnectorVersions.FirstOrDefaultAsync(x => x.ConnectorId == connectorId && x.Version == version, ct).ConfigureAwait(false)
            ?? throw new ConnectorException($"Connector {connectorId}@v{version} was not found.");
        // The old state is captured before ApplyTransition changes the entity, because the audit
        // entry needs it.
        var from = entity.State;
        RulesetStateMachine.EnsureTransition(from, toState);
        // The definition is validated only when moving into InStaging or Published. Any target
        // state requires at least one operation (CN001), and Published also requires a production
        // target (CN002). A missing test target is never checked.
        if (toState is RulesetState.InStaging or RulesetState.Published)
        {
            var definition = ConnectorDefinition.FromJson(entity.Definition);
            if (definition.Operations.Count == 0)
            {
                throw new RulesetValidationFailedException(new ValidationReport([
                    new ValidationFinding("CN001", ValidationSeverity.Error, null, "Connector definition declares no operations.")]));
            }
            if (toState == RulesetState.Published && entity.ProdTarget is null)
            {
                throw new RulesetValidationFailedException(new ValidationReport([
                    new ValidationFinding("CN002", ValidationSeverity.Error, null, "Connector definition has no production target.")]));
            }
        }
        // The acting user is compared with the version's author under the configured options
        // before any state is applied.
        VersioningStore.EnsureFourEyes(toState, _options, ctx.Actor, entity.Author, $"Connector {connectorId}@v{version}");
        VersioningStore.ApplyTransition(entity, toState, ctx.Actor, _time.GetUtcNow());
        // Details are attached only when notes were supplied; otherwise the audit entry has no
        // details.
        Audit(ctx.Actor, "Transition", $"{connectorId}@v{version}", from, toState, ctx.Notes is null ? null : new JsonObject { ["notes"] = ctx.Notes });
        await SaveAsync(ct).ConfigureAwait(false);
        return ToRecord(entity);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ConnectorVersionRecord>> ListVersionsAsync(string connectorId, CancellationToken ct)
    {
        // Versions are listed newest first.
        var entities = await _db.ConnectorVersions.AsNoTracking()
            .Where(x => x.ConnectorId == connectorId)
            .OrderByDescending(x => x.Version)
            .ToListAsync(ct).ConfigureAwait(false);
        return entities.Select(ToRecord).ToList();
    }

    /// <inheritdoc />
    public async Task<RecordedExchange?> FindRecordedExchangeAsync(ConnectorRef @ref, string operation, string paramHash, CancellationToken ct)
    {
        // The lookup uses the full four-part key of connector id, version, operation and parameter
        // hash.
        var entity = await _db.RecordedExchanges.AsNoTracking()
            .FirstOrDefaultAsync(x => x.ConnectorId == @ref.Id && x.Version == @ref.Version && x.Operation == operation && x.ParamHash == paramHash, ct).ConfigureAwait(false);
        // A stored response that does not parse to a JSON object, such as an array or a literal
        // null, comes back as an empty object.
        return entity is null
            ? null
            : new RecordedExchange
            {
                ConnectorId = entity.ConnectorId,
                Version = entity.Version,
                Operation = entity.Operation,
                ParamHash = entity.ParamHash,
                Response = JsonNode.Parse(entity.Response) as JsonObject ?? new JsonObject(),
                Description = entity.Description,
                CreatedAt = entity.CreatedAt,
            };
    }

    /// <inheritdoc />
    public async Task SaveRecordedExchangeAsync(RecordedExchange exchange, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(exchange);
        // This is an upsert on the same four-part key used by FindRecordedExchangeAsync; the
        // tracked row lets the update branch persist.
        var entity = await _db.RecordedExchanges.FirstOrDefaultAsync(
            x => x.ConnectorId == exchange.ConnectorId && x.Version == exchange.Version && x.Operation == exchange.Operation && x.ParamHash == exchange.ParamHash, ct)
            .ConfigureAwait(false);
        // Canonical serialization gives the same stored text for equal responses.
        var response = CanonicalJson.Serialize(exchange.Response);
        if (entity is null)
        {
            // A default CreatedAt is replaced with the current time, and any other value is
            // converted to UTC. An existing row keeps its original CreatedAt, because the else
            // branch only replaces the response and description.
            _db.RecordedExchanges.Add(new RecordedExchangeEntity
            {
                ConnectorId = exchange.ConnectorId,
                Version = exchange.Version,
                Operation = exchange.Operation,
                ParamHash = exchange.ParamHash,
                Response = response,
                Description = exchange.Description,
                CreatedAt = exchange.CreatedAt == default ? _time.GetUtcNow() : exchange.CreatedAt.ToUniversalTime(),
            });
        }
        else
        {
            entity.Response = response;
            entity.Description = exchange.Description;
        }
        // Unlike the version operations, saving an exchange writes no audit entry.
        await SaveAsync(ct).ConfigureAwait(false);
    }

    private ConnectorVersionRecord ToRecord(ConnectorVersionEntity e)
    {
        // The with expression copies the parsed definition and replaces its targets with the
        // column values. The explicit JsonObject cast throws if a stored target parses to
        // something other than an object.
        var definition = ConnectorDefinition.FromJson(e.Definition) with
        {
            ProdTarget = e.ProdTarget is null ? null : (JsonObject?)JsonNode.Parse(e.ProdTarget),
            TestTarget = e.TestTarget is null ? null : (JsonObject?)JsonNode.Parse(e.TestTarget),
        };
        return new ConnectorVersionRecord
        {
            ConnectorId = e.ConnectorId,
            Version = e.Version,
            State = e.State,
            Definition = definition,
            Author = e.Author,
            ApprovedBy = e.ApprovedBy,
            CreatedAt = e.CreatedAt,
            UpdatedAt = e.UpdatedAt,
            PublishedAt = e.PublishedAt,
            DeprecatedAt = e.DeprecatedAt,
        };
    }

    /// <summary>
    /// Every audit entry from this store uses the fixed entity type "connector" and an id of the
    /// form "id@vN".
    /// </summary>
    private void Audit(string actor, string action, string entityId, RulesetState? from, RulesetState? to, JsonObject? details)
        => VersioningStore.Audit(_db, _time, actor, action, "connector", entityId, from, to, details);

    /// <summary>
    /// Every commit goes through this helper, which is given the same message to report when a
    /// concurrent modification is detected.
    /// </summary>
    private Task SaveAsync(CancellationToken ct) => VersioningStore.SaveAsync(_db, "The connector version was modified concurrently; reload and retry.", ct);
}
