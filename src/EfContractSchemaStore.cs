/*
 * Stores and loads contract schemas through an EF Core context, with each row keyed by its id and
 * version. Reads turn the stored JSON field list back into a schema. Writes serialize the fields
 * to JSON text, then either add a new row or overwrite the fields of the matching row, and commit
 * at once.
 */
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using System.Text.Json.Nodes;
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Dsl;
using Verdict.RuleEngine.EntityFrameworkCore.Entities;

namespace Verdict.RuleEngine.EntityFrameworkCore;

/// <summary>
/// Entity Framework Core persistence for contract schemas.
/// </summary>
public sealed class EfContractSchemaStore : IContractSchemaStore
{
    private readonly RuleEngineDbContext _db;
    private readonly TimeProvider _time;

    public EfContractSchemaStore(RuleEngineDbContext db, TimeProvider? timeProvider = null)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        // Defaults to the system clock; passing a provider lets callers control the CreatedAt
        // value.
        _time = timeProvider ?? TimeProvider.System;
    }

    public async Task<ContractSchema?> GetAsync(ContractRef @ref, CancellationToken ct)
    {
        // The row is only read and converted, so no tracking is needed.
        var entity = await _db.ContractSchemas.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == @ref.Id && x.Version == @ref.Version, ct)
            .ConfigureAwait(false);
        if (entity is null)
        {
            return null;
        }

        // Stored JSON "null" deserializes to null, which becomes an empty field list instead of an
        // error.
        var fields = JsonSerializer.Deserialize<List<ContractField>>(entity.Fields, DslJson.Options)
                     ?? new List<ContractField>();
        return ContractSchema.Create(entity.Id, entity.Version, fields);
    }

    public async Task SaveAsync(ContractSchema schema, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(schema);
        // Fields become a JSON node with the same options GetAsync reads them with, then are
        // written out as text by CanonicalJson.
        var fieldsJson = CanonicalJson.Serialize(JsonSerializer.SerializeToNode(
            ContractSchemaDocument.From(schema).Fields, DslJson.Options)!);

        // This query is tracked, so the assignment to existing.Fields below is saved by
        // SaveChangesAsync.
        var existing = await _db.ContractSchemas.FirstOrDefaultAsync(x => x.Id == schema.Id && x.Version == schema.Version, ct)
            .ConfigureAwait(false);
        if (existing is null)
        {
            _db.ContractSchemas.Add(new ContractSchemaEntity
            {
                Id = schema.Id,
                Version = schema.Version,
                Fields = fieldsJson,
                CreatedAt = _time.GetUtcNow(),
            });
        }
        else
        {
            // Only Fields changes, so CreatedAt keeps the value from the first save.
            existing.Fields = fieldsJson;
        }

        // Commits the insert or update, together with any other changes pending on this context.
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
    }
}
