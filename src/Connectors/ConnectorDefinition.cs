using System.Text.Json;
using System.Text.Json.Nodes;
using Verdict.RuleEngine.Dsl;

namespace Verdict.RuleEngine.Connectors;

/// <summary>A connector: the operations it offers and the targets it calls in production and in tests.</summary>
public sealed record ConnectorDefinition
{
    /// <summary>Connector id.</summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>Display name.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Kind of connector.</summary>
    public string Kind { get; init; } = string.Empty;

    /// <summary>The names of the operations it offers.</summary>
    public IReadOnlyList<string> Operations { get; init; } = [];

    /// <summary>Target called in production.</summary>
    public JsonObject? ProdTarget { get; init; }

    /// <summary>Target called in tests.</summary>
    public JsonObject? TestTarget { get; init; }

    /// <summary>Canonical JSON of the definition.</summary>
    public string ToJson() => CanonicalJson.Serialize(JsonSerializer.SerializeToNode(this, DslJson.Options)!);

    /// <summary>Reads a definition written by <see cref="ToJson"/>.</summary>
    public static ConnectorDefinition FromJson(string json) =>
        JsonSerializer.Deserialize<ConnectorDefinition>(json, DslJson.Options)
        ?? throw new JsonException("Connector definition deserialized to null.");
}
