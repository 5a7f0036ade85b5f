/*
 * Guards, stamps, audits and saves lifecycle changes for versioned rows on behalf of the stores.
 * EnsureDraft and EnsureFourEyes only throw, and change nothing. ApplyTransition and Audit only
 * edit an entity or add a row to the context in memory. SaveAsync then writes all pending changes
 * in one SaveChangesAsync call and turns a concurrency failure into ConcurrencyConflictException.
 */
using Microsoft.EntityFrameworkCore;
using System.Text.Json.Nodes;
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Dsl;
using Verdict.RuleEngine.EntityFrameworkCore.Entities;
using Verdict.RuleEngine.Versioning;

namespace Verdict.RuleEngine.EntityFrameworkCore;

/// <summary>Shared versioning mechanics used by the rule, connector, and contract-schema stores.</summary>
internal static class VersioningStore
{
    /// <summary>
    /// Throws InvalidStateTransitionException for any state other than Draft, and the message ends
    /// with the caller's remedy text.
    /// </summary>
    internal static void EnsureDraft(RulesetState state, string entityLabel, string action, string remedy)
    {
        if (state != RulesetState.Draft)
        {
            throw new InvalidStateTransitionException(
                $"Only Draft versions can be {action}; {entityLabel} is {state}. {remedy}");
        }
    }

    /// <summary>
    /// Blocks publishing when four-eyes is on and the actor matches the author, ignoring
    /// case, so "Ann" cannot approve a version by "ann".
    /// </summary>
    internal static void EnsureFourEyes(
        RulesetState toState,
        RuleEngineOptions options,
        string actor,
        string author,
        string entityDisplay)
    {
        // Only a move into Published is checked, so any other target passes even when actor and
        // author match.
        if (toState == RulesetState.Published
            && options.RequireFourEyesPublish
            && string.Equals(actor, author, StringComparison.OrdinalIgnoreCase))
        {
            throw new FourEyesViolationException(
                entityDisplay + " was authored by '" + author + "' and must be published by a different approver.");
        }
    }

    /// <summary>
    /// UpdatedAt and the Published or Deprecated stamps all get the same caller-supplied time.
    /// Earlier stamps are never cleared, so deprecating keeps PublishedAt and ApprovedBy.
    /// </summary>
    internal static void ApplyTransition(IVersionedEntity entity, RulesetState toState, string actor, DateTimeOffset now)
    {
        // Only Published and Deprecated stamp extra fields; any other target state just updates State
        // and UpdatedAt.
        entity.State = toState;
        entity.UpdatedAt = now;
        switch (toState)
        {
            case RulesetState.Published:
                entity.ApprovedBy = actor;
                entity.PublishedAt = now;
                break;
            case RulesetState.Deprecated:
                entity.DeprecatedAt = now;
                break;
        }
    }

    internal static void Audit(
        RuleEngineDbContext db,
        TimeProvider time,
        string actor,
        string action,
        string entityType,
        string entityId,
        RulesetState? from,
        RulesetState? to,
        JsonObject? details)
    {
        db.AuditLog.Add(new AuditLogEntity
        {
            Actor = actor,
            Action = action,
            EntityType = entityType,
            EntityId = entityId,
            FromState = from is null ? null : (int)from,
            ToState = to is null ? null : (int)to,
            Timestamp = time.GetUtcNow(),
            Details = details is null ? null : CanonicalJson.Serialize(details)
        });
    }

    internal static async Task SaveAsync(RuleEngineDbContext db, string conflictMessage, CancellationToken ct)
    {
        try
        {
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }
        catch (DbUpdateConcurrencyException ex)
        {
            // The EF exception is kept as the inner exception.
            throw new ConcurrencyConflictException(conflictMessage, ex);
        }
    }
}
