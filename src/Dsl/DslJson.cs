using System.Text.Json;

namespace Verdict.RuleEngine.Dsl;

/// <summary>JSON settings and helpers for ruleset documents.</summary>
public static class DslJson
{
    /// <summary>Serializer options: web defaults.</summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web);

    /// <summary>Canonical JSON of a document.</summary>
    public static string SerializeCanonical(RulesetDocument doc) =>
        CanonicalJson.Serialize(JsonSerializer.SerializeToNode(doc, Options)!);

    /// <summary>Reads a document; throws <see cref="JsonException"/> when the JSON is null.</summary>
    public static RulesetDocument Deserialize(string json) =>
        JsonSerializer.Deserialize<RulesetDocument>(json, Options)
        ?? throw new JsonException("Ruleset document deserialized to null.");
}
