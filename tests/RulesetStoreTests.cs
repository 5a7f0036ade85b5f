/*
 * Exercises the EF ruleset store. It covers canonical draft storage and hashing, copying and
 * updating drafts, deletes that remove the parent row with the last version, and lifecycle moves
 * with validation at approval and four-eyes at publish. It also covers reads by pinned or
 * latest-published selector, input checks, and saving test runs and execution traces. Tests that
 * need approval to succeed first store the contract and publish the connector that the rules
 * reference.
 */
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Connectors;
using Verdict.RuleEngine.Dsl;
using Verdict.RuleEngine.Execution;
using Verdict.RuleEngine.Versioning;

namespace Verdict.RuleEngine.EntityFrameworkCore.Tests;

public class RulesetStoreTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    /// <summary>
    /// Binds the shared publish walk to ruleset loan-check, so a test supplies only the version and
    /// the two actors.
    /// </summary>
    private static Task<RulesetVersionRecord> PublishAsync(Harness h, int version, string author, string publisher) =>
        Harness.PublishAsync((to, actor) => h.Rulesets.TransitionAsync("loan-check", version, to, new TransitionContext(actor), Ct), author, publisher);

    /// <summary>Stores contract loan@v1 (amount, term) and publishes connector credit@v1 with operation score.</summary>
    private static async Task StoreDependenciesAsync(Harness h)
    {
        // Rules that name field amount or term, or operation score on connector credit@v1, pass
        // validation once these are stored.
        await h.Contracts.SaveAsync(ContractSchema.Create("loan", 1, [new("amount"), new("term")]), Ct);
        await h.Connectors.SaveDraftAsync(Harness.Credit("score"), "ann", Ct);
        // The connector is published by a second actor, so its own four-eyes check passes.
        await Harness.PublishAsync((to, actor) => h.Connectors.TransitionAsync("credit", 1, to, new TransitionContext(actor), Ct), "ann", "bob");
    }

    [Fact]
    public async Task Drafts_are_saved_canonically_copied_with_notes_updated_and_deleted_with_the_last_ruleset_row()
    {
        using var h = new Harness();
        var doc = Harness.Loan(new RuleDefinition { Id = "r1", Field = "amount" });
        var v1 = await h.Rulesets.SaveDraftAsync(doc, "ann", Ct);
        var stored = await h.Db.RulesetVersions.AsNoTracking().SingleAsync(Ct);
        // The stored JSON begins with keys in sorted order (contractVersion, name, rules) rather
        // than declaration order. The hash is computed over exactly that stored text.
        Assert.StartsWith("""{"contractVersion":"loan@v1","name":"Loan check","rules":[{""", stored.Document);
        Assert.Equal(DocumentHasher.ComputeHashOfCanonical(stored.Document), v1.DocumentHash);
        // ContractVersion "loan@v1" is split into ContractId loan and number 1 on the record.
        Assert.Equal(("loan", 1, RulesetState.Draft), (v1.ContractId, v1.ContractVersion, v1.State));

        // The copy gets the next number, 2, keeps the rules of version 1, and records the given
        // notes.
        var v2 = await h.Rulesets.CreateDraftFromVersionAsync("loan-check", 1, "bob", "copy", Ct);
        Assert.Equal((2, "copy", doc.Rules[0]), (v2.Version, v2.ChangeNotes, v2.Document.Rules[0]));

        // Null change notes keep the earlier "copy". loan@v3 is stored as contract version 3 with
        // no lookup at this point. The rename reaches the parent Rulesets row.
        var v2b = await h.Rulesets.UpdateDraftAsync("loan-check", 2, doc with { Name = "Renamed", ContractVersion = "loan@v3" }, "bob", null, Ct);
        Assert.Equal(("copy", 3), (v2b.ChangeNotes, v2b.ContractVersion));
        Assert.Equal("Renamed", (await h.Db.Rulesets.AsNoTracking().SingleAsync(Ct)).Name);

        await h.Rulesets.DeleteDraftAsync("loan-check", 2, "bob", Ct);
        Assert.True(await h.Db.Rulesets.AnyAsync(Ct));
        await h.Rulesets.DeleteDraftAsync("loan-check", 1, "ann", Ct);
        Assert.False(await h.Db.Rulesets.AnyAsync(Ct));
    }

    [Fact]
    public async Task Lifecycle_validates_publishes_by_another_user_and_reads_pinned_latest_and_list()
    {
        using var h = new Harness();
        await StoreDependenciesAsync(h);
        var doc = Harness.Loan(new RuleDefinition { Id = "r1", Field = "amount", Connector = new ConnectorRef("credit", 1), Operation = "score" });
        await h.Rulesets.SaveDraftAsync(doc, "ann", Ct);
        // Two identical drafts become versions 1 and 2, and only version 1 is published.
        await h.Rulesets.SaveDraftAsync(doc, "ann", Ct);

        var published = await PublishAsync(h, 1, "ann", "bob");

        Assert.Equal((RulesetState.Published, "bob"), (published.State, published.ApprovedBy));
        Assert.NotNull(published.PublishedAt);
        Assert.Equal(1, (await h.Rulesets.GetAsync("loan-check", new VersionSelector.LatestPublished(), Ct))!.Version);
        Assert.Equal(RulesetState.Draft, (await h.Rulesets.GetAsync("loan-check", new VersionSelector.Pinned(2), Ct))!.State);
        Assert.Equal([2, 1], (await h.Rulesets.ListVersionsAsync("loan-check", Ct)).Select(v => v.Version));
        // Once the only published version is deprecated, latest published returns null rather than
        // the deprecated version.
        var deprecated = await h.Rulesets.TransitionAsync("loan-check", 1, RulesetState.Deprecated, new TransitionContext("bob"), Ct);
        Assert.NotNull(deprecated.DeprecatedAt);
        Assert.Null(await h.Rulesets.GetAsync("loan-check", new VersionSelector.LatestPublished(), Ct));
    }

    [Fact]
    public async Task Four_eyes_refuses_the_author_in_any_case_and_lets_another_actor_publish()
    {
        using var h = new Harness();
        await StoreDependenciesAsync(h);
        await h.Rulesets.SaveDraftAsync(Harness.Loan(), "ann", Ct);

        // A publisher differing from the author only by letter case is still refused, so the
        // comparison ignores case. The refused move leaves version 1 at Approved.
        await Assert.ThrowsAsync<FourEyesViolationException>(() => PublishAsync(h, 1, "ann", "ANN"));
        Assert.Equal(RulesetState.Approved, (await h.Rulesets.GetAsync("loan-check", new VersionSelector.Pinned(1), Ct))!.State);
        var published = await h.Rulesets.TransitionAsync("loan-check", 1, RulesetState.Published, new TransitionContext("bob"), Ct);
        Assert.Equal("bob", published.ApprovedBy);

        // The store reads the same Options instance, so switching four-eyes off applies to the
        // next publish. There the author publishes their own version and becomes ApprovedBy.
        h.Options.RequireFourEyesPublish = false;
        await h.Rulesets.SaveDraftAsync(Harness.Loan(), "ann", Ct);
        Assert.Equal("ann", (await PublishAsync(h, 2, "ann", "ann")).ApprovedBy);
    }

    [Fact]
    public async Task Approval_fails_RS001_for_an_unstored_contract_and_RS002_to_RS004_per_rule()
    {
        using var h = new Harness();
        // Staging succeeds even though contract loan@v1 is not stored. RS001 appears only at
        // approval, which is where the contract lookup runs.
        await h.Rulesets.SaveDraftAsync(Harness.Loan(), "ann", Ct);
        await h.Rulesets.TransitionAsync("loan-check", 1, RulesetState.InStaging, new TransitionContext("ann"), Ct);
        var rs001 = await Assert.ThrowsAsync<RulesetValidationFailedException>(
            () => h.Rulesets.TransitionAsync("loan-check", 1, RulesetState.Approved, new TransitionContext("ann"), Ct));
        Assert.Equal("RS001", Assert.Single(rs001.Report.Findings).Code);

        await StoreDependenciesAsync(h);
        // Rule "ok" refers to a stored field and a published connector operation. Each other rule
        // breaks one reference: unknown field income (RS002), unknown operation limit on credit@v1
        // (RS003), unstored connector version 2 (RS003), and ruleset fraud (RS004). Findings come
        // in rule order, with the rule id as path, and "ok" yields none.
        await h.Rulesets.SaveDraftAsync(Harness.Loan(
            new RuleDefinition { Id = "ok", Field = "term", Connector = new ConnectorRef("credit", 1), Operation = "score" },
            new RuleDefinition { Id = "field", Field = "income" },
            new RuleDefinition { Id = "operation", Connector = new ConnectorRef("credit", 1), Operation = "limit" },
            new RuleDefinition { Id = "connector", Connector = new ConnectorRef("credit", 2), Operation = "score" },
            new RuleDefinition { Id = "ruleset", Ruleset = "fraud" }), "ann", Ct);
        await h.Rulesets.TransitionAsync("loan-check", 2, RulesetState.InStaging, new TransitionContext("ann"), Ct);
        var failed = await Assert.ThrowsAsync<RulesetValidationFailedException>(
            () => h.Rulesets.TransitionAsync("loan-check", 2, RulesetState.Approved, new TransitionContext("ann"), Ct));

        Assert.Equal(
            [("RS002", "field"), ("RS003", "operation"), ("RS003", "connector"), ("RS004", "ruleset")],
            failed.Report.Findings.Select(f => (f.Code, f.Path)));
        // The exception message lists each finding as its code followed by its path.
        Assert.Contains("RS004 ruleset", failed.Message);
    }

    [Fact]
    public async Task Drafts_reject_bad_input_illegal_moves_and_edits_or_deletes_of_non_drafts()
    {
        using var h = new Harness();
        await Assert.ThrowsAsync<ArgumentException>(() => h.Rulesets.SaveDraftAsync(Harness.Loan() with { RulesetId = "" }, "ann", Ct));
        // None of these is a valid id@vN form: the version is missing, zero, non-numeric, or the
        // id is empty.
        foreach (var contract in new[] { "loan", "loan@v0", "@v1", "loan@vx" })
        {
            await Assert.ThrowsAsync<ArgumentException>(() => h.Rulesets.SaveDraftAsync(Harness.Loan() with { ContractVersion = contract }, "ann", Ct));
        }

        await h.Rulesets.SaveDraftAsync(Harness.Loan(), "ann", Ct);
        await Assert.ThrowsAsync<ArgumentException>(
            () => h.Rulesets.UpdateDraftAsync("loan-check", 1, Harness.Loan() with { RulesetId = "Loan-check" }, "ann", null, Ct));
        // Draft straight to Published is refused by the state machine whoever the actor is.
        await Assert.ThrowsAsync<InvalidStateTransitionException>(
            () => h.Rulesets.TransitionAsync("loan-check", 1, RulesetState.Published, new TransitionContext("bob"), Ct));
        // A missing ruleset version raises RulesetNotFoundException.
        await Assert.ThrowsAsync<RulesetNotFoundException>(() => h.Rulesets.DeleteDraftAsync("loan-check", 7, "ann", Ct));

        await h.Rulesets.TransitionAsync("loan-check", 1, RulesetState.InStaging, new TransitionContext("ann"), Ct);
        await Assert.ThrowsAsync<InvalidStateTransitionException>(
            () => h.Rulesets.UpdateDraftAsync("loan-check", 1, Harness.Loan(), "ann", null, Ct));
        await Assert.ThrowsAsync<InvalidStateTransitionException>(() => h.Rulesets.DeleteDraftAsync("loan-check", 1, "ann", Ct));
    }

    [Fact]
    public async Task Test_runs_and_execution_traces_are_saved_and_the_trace_reads_back()
    {
        using var h = new Harness();
        var input = new JsonObject { ["term"] = 12, ["amount"] = 5000 };
        // No ruleset version exists in this test, yet both the test run and the trace save.
        await h.Rulesets.SaveTestRunAsync(new RulesetTestRun
        {
            Id = Guid.NewGuid(), RulesetId = "loan-check", Version = 1, Input = input,
            Result = new JsonObject { ["outcome"] = "Go" }, CreatedBy = "ann", CreatedAt = DateTimeOffset.UtcNow,
        }, Ct);
        await h.Rulesets.SaveExecutionTraceAsync(new PersistedTrace
        {
            Id = Guid.NewGuid(), RulesetId = "loan-check", Version = 1, Mode = ExecutionMode.Test, Outcome = RuleOutcome.NoGo,
            HardFail = true, Score = 1.5m, Trace = new ExecutionTrace(["r2", "r1"]), ElapsedMs = 3.5, CreatedAt = DateTimeOffset.UtcNow,
        }, Ct);

        // The input is stored with sorted keys. The caller's JsonObject still holds both keys
        // after saving.
        Assert.Equal("""{"amount":5000,"term":12}""", (await h.Db.RulesetTestRuns.AsNoTracking().SingleAsync(Ct)).Input);
        Assert.Equal(2, input.Count);
        var trace = await h.Db.ExecutionTraces.AsNoTracking().SingleAsync(Ct);
        Assert.Equal((RuleOutcome.NoGo, 1.5m), (trace.Outcome, trace.Score));
        // DeserializeTrace rebuilds the trace from stored text. Fired rules keep their order r2
        // then r1, since only object keys are sorted.
        Assert.Equal(["r2", "r1"], EfRulesetStore.DeserializeTrace(trace.Trace).FiredRules);
    }
}
