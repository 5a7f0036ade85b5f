using Verdict.RuleEngine.Dsl;

namespace Verdict.RuleEngine.Abstractions;

/// <summary>Persistence of contract schema versions.</summary>
public interface IContractSchemaStore
{
    /// <summary>Reads a contract schema version, or null when it is not stored.</summary>
    Task<ContractSchema?> GetAsync(ContractRef @ref, CancellationToken ct);

    /// <summary>Inserts a contract schema version, or overwrites the fields of a stored one.</summary>
    Task SaveAsync(ContractSchema schema, CancellationToken ct);
}
