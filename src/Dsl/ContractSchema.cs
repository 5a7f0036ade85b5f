namespace Verdict.RuleEngine.Dsl;

/// <summary>A contract schema version: the fields the rules may read.</summary>
public sealed record ContractSchema
{
    /// <summary>Contract id.</summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>Version number.</summary>
    public int Version { get; init; }

    /// <summary>The fields.</summary>
    public IReadOnlyList<ContractField> Fields { get; init; } = [];

    /// <summary>Creates a schema version with the given fields.</summary>
    public static ContractSchema Create(string id, int version, IEnumerable<ContractField> fields)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(fields);
        return new ContractSchema { Id = id, Version = version, Fields = fields.ToList() };
    }
}
