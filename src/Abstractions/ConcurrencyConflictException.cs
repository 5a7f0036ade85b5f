namespace Verdict.RuleEngine.Abstractions;

/// <summary>Thrown when a row changed or was deleted since it was loaded.</summary>
public sealed class ConcurrencyConflictException : Exception
{
    public ConcurrencyConflictException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
