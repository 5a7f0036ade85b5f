using Verdict.RuleEngine.Versioning;

namespace Verdict.RuleEngine.Connectors;

/// <summary>Persistence of connector definition versions, their lifecycle and recorded exchanges.</summary>
public interface IConnectorDefinitionStore
{
    /// <summary>Reads a connector version, or null when it is not stored.</summary>
    Task<ConnectorVersionRecord?> GetAsync(ConnectorRef @ref, CancellationToken ct);

    /// <summary>Reads the highest published version, or null when none is published.</summary>
    Task<ConnectorVersionRecord?> GetLatestPublishedAsync(string connectorId, CancellationToken ct);

    /// <summary>Saves the definition as a new draft version.</summary>
    Task<ConnectorVersionRecord> SaveDraftAsync(ConnectorDefinition definition, string author, CancellationToken ct);

    /// <summary>Replaces the definition of a draft.</summary>
    Task<ConnectorVersionRecord> UpdateDraftAsync(string connectorId, int version, ConnectorDefinition definition, string actor, CancellationToken ct);

    /// <summary>Deletes a draft with its recorded exchanges.</summary>
    Task DeleteDraftAsync(string connectorId, int version, string actor, CancellationToken ct);

    /// <summary>Moves a version to another lifecycle state.</summary>
    Task<ConnectorVersionRecord> TransitionAsync(string connectorId, int version, RulesetState toState, TransitionContext ctx, CancellationToken ct);

    /// <summary>Lists the versions of a connector, newest first.</summary>
    Task<IReadOnlyList<ConnectorVersionRecord>> ListVersionsAsync(string connectorId, CancellationToken ct);

    /// <summary>Finds the recorded response of one call, or null.</summary>
    Task<RecordedExchange?> FindRecordedExchangeAsync(ConnectorRef @ref, string operation, string paramHash, CancellationToken ct);

    /// <summary>Inserts or replaces a recorded exchange.</summary>
    Task SaveRecordedExchangeAsync(RecordedExchange exchange, CancellationToken ct);
}
