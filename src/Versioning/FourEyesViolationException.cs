namespace Verdict.RuleEngine.Versioning;

/// <summary>Thrown when the author of a version tries to publish it while four-eyes is required.</summary>
public sealed class FourEyesViolationException : Exception
{
    public FourEyesViolationException(string message)
        : base(message)
    {
    }
}
