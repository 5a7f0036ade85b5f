namespace Verdict.RuleEngine.Dsl;

/// <summary>The stored form of a contract schema's fields.</summary>
public sealed record ContractSchemaDocument
{
    /// <summary>The fields.</summary>
    public IReadOnlyList<ContractField> Fields { get; init; } = [];

    /// <summary>The document of a schema.</summary>
    public static ContractSchemaDocument From(ContractSchema schema)
    {
        ArgumentNullException.ThrowIfNull(schema);
        return new ContractSchemaDocument { Fields = schema.Fields };
    }
}
