namespace Verdict.RuleEngine.Versioning;

/// <summary>The allowed lifecycle moves: Draft → InStaging → Approved → Published → Deprecated → Archived.</summary>
public static class RulesetStateMachine
{
    /// <summary>Throws <see cref="InvalidStateTransitionException"/> unless the move is allowed.</summary>
    public static void EnsureTransition(RulesetState from, RulesetState to)
    {
        var allowed = (from, to) is (RulesetState.Draft, RulesetState.InStaging)
            or (RulesetState.InStaging, RulesetState.Approved)
            or (RulesetState.Approved, RulesetState.Published)
            or (RulesetState.Published, RulesetState.Deprecated)
            or (RulesetState.Deprecated, RulesetState.Archived);
        if (!allowed)
        {
            throw new InvalidStateTransitionException($"Transition from {from} to {to} is not allowed.");
        }
    }
}
