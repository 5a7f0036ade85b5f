/*
 * Exercises the EF connector definition store. It covers draft numbering per connector id,
 * updates, deletes that take recorded exchanges and the parent row with them, and lifecycle moves
 * with four-eyes and validation. It also covers reads of the latest published version and of the
 * version list, recorded exchange storage, and input and state checks. Each test builds a fresh
 * Harness, so version numbers start at 1.
 */
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Connectors;
using Verdict.RuleEngine.Versioning;

namespace Verdict.RuleEngine.EntityFrameworkCore.Tests;

public class ConnectorStoreTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    /// <summary>
    /// Connector, operation and parameter hash are fixed, so two calls with the same version hit
    /// one key and exercise the upsert. CreatedAt defaults to the zero DateTimeOffset.
    /// </summary>
    private static RecordedExchange Exchange(int version, JsonObject response, DateTimeOffset createdAt = default) => new()
    {
        ConnectorId = "credit",
        Version = version,
        Operation = "score",
        ParamHash = "h1",
        Response = response,
        CreatedAt = createdAt,
    };

    [Fact]
    public async Task Drafts_are_numbered_updated_and_deleted_with_their_exchanges_and_last_connector_row()
    {
        using var h = new Harness();
        var v1 = await h.Connectors.SaveDraftAsync(Harness.Credit("score"), "ann", Ct);
        // A second save of the same id gets version 2. The single Connectors row then holds this
        // save's Name and Kind, so each draft save overwrites the parent row.
        var v2 = await h.Connectors.SaveDraftAsync(Harness.Credit("score") with { Name = "Bureau", Kind = "grpc" }, "ann", Ct);
        Assert.Equal((1, 2), (v1.Version, v2.Version));
        var row = await h.Db.Connectors.AsNoTracking().SingleAsync(Ct);
        Assert.Equal(("Bureau", "grpc"), (row.Name, row.Kind));

        var updated = await h.Connectors.UpdateDraftAsync("credit", 2, Harness.Credit("score", "limit"), "bob", Ct);
        Assert.Equal(["score", "limit"], updated.Definition.Operations);
        // The update replaces Operations, while the prod target built by Credit reads back as a
        // JSON node with its url.
        Assert.Equal("https://bureau.invalid/prod", (string?)updated.Definition.ProdTarget!["url"]);

        await h.Connectors.SaveRecordedExchangeAsync(Exchange(2, new JsonObject { ["score"] = 700 }), Ct);
        // Deleting draft 2 also removes its recorded exchange. The Connectors row stays because
        // version 1 still exists, and deleting version 1 below removes it.
        await h.Connectors.DeleteDraftAsync("credit", 2, "ann", Ct);
        Assert.Empty(await h.Db.RecordedExchanges.ToListAsync(Ct));
        Assert.True(await h.Db.Connectors.AnyAsync(Ct));

        await h.Connectors.DeleteDraftAsync("credit", 1, "ann", Ct);
        Assert.False(await h.Db.Connectors.AnyAsync(Ct));
    }

    [Fact]
    public async Task Lifecycle_publishes_by_another_user_and_reads_latest_published_and_list()
    {
        using var h = new Harness();
        await h.Connectors.SaveDraftAsync(Harness.Credit("score"), "ann", Ct);
        // Stages and approves as the author, then publishes as a second actor so four-eyes passes.
        // ApprovedBy records the publisher.
        var published = await Harness.PublishAsync(
            (to, actor) => h.Connectors.TransitionAsync("credit", 1, to, new TransitionContext(actor), Ct), "ann", "bob");
        await h.Connectors.SaveDraftAsync(Harness.Credit("score"), "ann", Ct);

        Assert.Equal((RulesetState.Published, "bob"), (published.State, published.ApprovedBy));
        Assert.NotNull(published.PublishedAt);
        // Version 2 is only a draft, so latest published still resolves to 1, and
        // ListVersionsAsync returns the newest version first.
        Assert.Equal(1, (await h.Connectors.GetLatestPublishedAsync("credit", Ct))!.Version);
        Assert.Equal(RulesetState.Draft, (await h.Connectors.GetAsync(new ConnectorRef("credit", 2), Ct))!.State);
        Assert.Equal([2, 1], (await h.Connectors.ListVersionsAsync("credit", Ct)).Select(v => v.Version));
    }

    [Fact]
    public async Task Recorded_exchange_is_stored_canonically_upserted_and_keeps_its_first_CreatedAt()
    {
        using var h = new Harness();
        var first = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);
        await h.Connectors.SaveRecordedExchangeAsync(
            Exchange(1, new JsonObject { ["b"] = 1, ["a"] = new JsonObject { ["d"] = 1, ["c"] = 2 } }, first), Ct);
        Assert.Equal("""{"a":{"c":2,"d":1},"b":1}""", (await h.Db.RecordedExchanges.AsNoTracking().SingleAsync(Ct)).Response);

        // Same connector, version, operation and hash, so the existing row is replaced. Response
        // becomes 650, but CreatedAt keeps the first value even though a day later was passed.
        await h.Connectors.SaveRecordedExchangeAsync(Exchange(1, new JsonObject { ["score"] = 650 }, first.AddDays(1)), Ct);

        var found = await h.Connectors.FindRecordedExchangeAsync(new ConnectorRef("credit", 1), "score", "h1", Ct);
        Assert.Equal(650, (int)found!.Response["score"]!);
        Assert.Equal(first, found.CreatedAt);
        Assert.Null(await h.Connectors.FindRecordedExchangeAsync(new ConnectorRef("credit", 1), "score", "other", Ct));
    }

    [Fact]
    public async Task Drafts_reject_an_empty_id_a_mismatched_id_and_edits_or_deletes_of_non_drafts()
    {
        using var h = new Harness();
        // A whitespace-only id is rejected just as an empty one would be.
        await Assert.ThrowsAsync<ArgumentException>(() => h.Connectors.SaveDraftAsync(Harness.Credit("score") with { Id = " " }, "ann", Ct));
        await h.Connectors.SaveDraftAsync(Harness.Credit("score"), "ann", Ct);
        // The id in the document must match the one addressed, case included, so "Credit" is
        // refused for "credit".
        await Assert.ThrowsAsync<ArgumentException>(
            () => h.Connectors.UpdateDraftAsync("credit", 1, Harness.Credit("score") with { Id = "Credit" }, "ann", Ct));
        // A version that does not exist raises ConnectorException.
        await Assert.ThrowsAsync<ConnectorException>(() => h.Connectors.DeleteDraftAsync("credit", 9, "ann", Ct));

        await h.Connectors.TransitionAsync("credit", 1, RulesetState.InStaging, new TransitionContext("ann"), Ct);
        await Assert.ThrowsAsync<InvalidStateTransitionException>(
            () => h.Connectors.UpdateDraftAsync("credit", 1, Harness.Credit("score"), "ann", Ct));
        await Assert.ThrowsAsync<InvalidStateTransitionException>(() => h.Connectors.DeleteDraftAsync("credit", 1, "ann", Ct));
    }

    [Fact]
    public async Task Transition_refuses_illegal_moves_and_missing_operations_CN001_or_prod_target_CN002()
    {
        using var h = new Harness();
        // Credit with no arguments has an empty operation list, which is what makes staging
        // version 1 fail CN001.
        await h.Connectors.SaveDraftAsync(Harness.Credit(), "ann", Ct);
        await h.Connectors.SaveDraftAsync(Harness.Credit("score") with { ProdTarget = null }, "ann", Ct);

        // Draft straight to Approved skips InStaging, so the state machine refuses it.
        await Assert.ThrowsAsync<InvalidStateTransitionException>(
            () => h.Connectors.TransitionAsync("credit", 2, RulesetState.Approved, new TransitionContext("ann"), Ct));
        var cn001 = await Assert.ThrowsAsync<RulesetValidationFailedException>(
            () => h.Connectors.TransitionAsync("credit", 1, RulesetState.InStaging, new TransitionContext("ann"), Ct));
        Assert.Equal("CN001", Assert.Single(cn001.Report.Findings).Code);

        // Version 2 has operations but no prod target. It reaches Approved, and only the move to
        // Published fails with CN002. The state check below shows the failed publish leaves the
        // version at Approved.
        var cn002 = await Assert.ThrowsAsync<RulesetValidationFailedException>(() => Harness.PublishAsync(
            (to, actor) => h.Connectors.TransitionAsync("credit", 2, to, new TransitionContext(actor), Ct), "ann", "bob"));
        Assert.Equal("CN002", Assert.Single(cn002.Report.Findings).Code);
        Assert.Equal(RulesetState.Approved, (await h.Connectors.GetAsync(new ConnectorRef("credit", 2), Ct))!.State);
    }
}
