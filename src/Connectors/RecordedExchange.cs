using System.Text.Json.Nodes;

namespace Verdict.RuleEngine.Connectors;

/// <summary>A recorded response of one connector call, replayed in tests.</summary>
public sealed record RecordedExchange
{
    /// <summary>Connector id.</summary>
    public string ConnectorId { get; init; } = string.Empty;

    /// <summary>Connector version.</summary>
    public int Version { get; init; }

    /// <summary>Operation called.</summary>
    public string Operation { get; init; } = string.Empty;

    /// <summary>Hash of the call's parameters.</summary>
    public string ParamHash { get; init; } = string.Empty;

    /// <summary>The response.</summary>
    public JsonObject Response { get; init; } = new();

    /// <summary>Optional description.</summary>
    public string? Description { get; init; }

    /// <summary>When it was recorded; default means not set.</summary>
    public DateTimeOffset CreatedAt { get; init; }
}
