using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Verdict.RuleEngine.Dsl;

/// <summary>
/// Canonical JSON text: object keys sorted ordinally at every depth, arrays in their order. The
/// node is only read, never changed or re-parented.
/// </summary>
public static class CanonicalJson
{
    /// <summary>Writes the node canonically, with no white space unless indented.</summary>
    public static string Serialize(JsonNode node, bool indented = false)
    {
        ArgumentNullException.ThrowIfNull(node);
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = indented }))
        {
            Write(writer, node);
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static void Write(Utf8JsonWriter writer, JsonNode? node)
    {
        switch (node)
        {
            case null:
                writer.WriteNullValue();
                break;
            case JsonObject obj:
                writer.WriteStartObject();
                foreach (var (key, value) in obj.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(key);
                    Write(writer, value);
                }
                writer.WriteEndObject();
                break;
            case JsonArray array:
                writer.WriteStartArray();
                foreach (var item in array)
                {
                    Write(writer, item);
                }
                writer.WriteEndArray();
                break;
            default:
                node.WriteTo(writer);
                break;
        }
    }
}
