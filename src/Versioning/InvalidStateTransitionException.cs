namespace Verdict.RuleEngine.Versioning;

/// <summary>Thrown for a lifecycle move that is not allowed, or an edit of a version that is not a draft.</summary>
public sealed class InvalidStateTransitionException : Exception
{
    public InvalidStateTransitionException(string message)
        : base(message)
    {
    }
}
