namespace Verdict.RuleEngine.Connectors;

/// <summary>Thrown when a connector version is not stored.</summary>
public sealed class ConnectorException : Exception
{
    public ConnectorException(string message)
        : base(message)
    {
    }
}
