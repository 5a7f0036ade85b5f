/*
 * Checks the audit trail and optimistic concurrency of the stores, using the shared Harness. The
 * first test makes six writes across the connector and ruleset stores, then attempts a publish
 * that is refused. It reads AuditLog ordered by Id and expects one row per successful write, in
 * call order. Each row holds the actor, action, entity type, an "id@vN" entity id, and the before
 * and after states as numbers. The second test deletes the row from a second context while the
 * first is saving, and expects a ConcurrencyConflictException and no Transition audit row.
 */
using Microsoft.EntityFrameworkCore;
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Versioning;

namespace Verdict.RuleEngine.EntityFrameworkCore.Tests;

public class AuditAndConcurrencyTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task Every_write_leaves_its_audit_row_and_a_refused_publish_leaves_none()
    {
        using var h = new Harness();
        await h.Connectors.SaveDraftAsync(Harness.Credit("score"), "ann", Ct);
        await h.Connectors.TransitionAsync("credit", 1, RulesetState.InStaging, new TransitionContext("ann", "ready"), Ct);
        await h.Rulesets.SaveDraftAsync(Harness.Loan(), "ann", Ct);
        await h.Rulesets.UpdateDraftAsync("loan-check", 1, Harness.Loan(), "bob", null, Ct);
        await h.Rulesets.DeleteDraftAsync("loan-check", 1, "bob", Ct);
        await h.Connectors.TransitionAsync("credit", 1, RulesetState.Approved, new TransitionContext("ann"), Ct);
        // The author publishing their own version trips four-eyes, which the default Options
        // require. The expected list below has no seventh row, so the refused publish leaves no
        // audit entry.
        await Assert.ThrowsAsync<FourEyesViolationException>(
            () => h.Connectors.TransitionAsync("credit", 1, RulesetState.Published, new TransitionContext("ann"), Ct));

        var rows = await h.Db.AuditLog.AsNoTracking().OrderBy(a => a.Id).ToListAsync(Ct);
        Assert.Equal(
            [
                ("ann", "SaveDraft", "connector", "credit@v1", (int?)null, (int?)RulesetState.Draft),
                ("ann", "Transition", "connector", "credit@v1", (int)RulesetState.Draft, (int)RulesetState.InStaging),
                ("ann", "SaveDraft", "ruleset", "loan-check@v1", null, (int)RulesetState.Draft),
                ("bob", "UpdateDraft", "ruleset", "loan-check@v1", (int)RulesetState.Draft, (int)RulesetState.Draft),
                ("bob", "DeleteDraft", "ruleset", "loan-check@v1", (int)RulesetState.Draft, null),
                ("ann", "Transition", "connector", "credit@v1", (int)RulesetState.InStaging, (int)RulesetState.Approved),
            ],
            rows.Select(a => (a.Actor, a.Action, a.EntityType, a.EntityId, a.FromState, a.ToState)));
        // Notes passed in the TransitionContext end up as JSON in the Details column of that
        // transition's row.
        Assert.Equal("""{"notes":"ready"}""", rows[1].Details);
    }

    [Fact]
    public async Task A_row_deleted_by_another_context_before_the_save_gives_a_concurrency_conflict()
    {
        using var h = new Harness();
        await h.Rulesets.SaveDraftAsync(Harness.Loan(), "ann", Ct);
        // The handler runs inside SaveChanges, after the store has loaded the draft, so the delete
        // lands between the read and the write.
        h.Db.SavingChanges += (_, _) =>
        {
            using var other = h.NewContext();
            other.RulesetVersions.Where(x => x.RulesetId == "loan-check").ExecuteDelete();
        };

        await Assert.ThrowsAsync<ConcurrencyConflictException>(
            () => h.Rulesets.TransitionAsync("loan-check", 1, RulesetState.InStaging, new TransitionContext("ann"), Ct));
        Assert.False(await h.Db.AuditLog.AnyAsync(a => a.Action == "Transition", Ct));
    }
}
