// Example: a contract, a published connector with a recorded exchange, and a ruleset published
// by a second user, all on an in-memory SQLite database.
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Connectors;
using Verdict.RuleEngine.Dsl;
using Verdict.RuleEngine.EntityFrameworkCore;
using Verdict.RuleEngine.Validation;
using Verdict.RuleEngine.Versioning;

// With CancellationToken.None, none of the awaited calls below can be cancelled.
var ct = CancellationToken.None;
// A ":memory:" SQLite database lives only as long as this connection stays open, so it is opened
// once and shared by the context and every store.
using var connection = new SqliteConnection("DataSource=:memory:");
connection.Open();
// The context is handed the open connection itself rather than a connection string, so EF Core
// does not close it and lose the database.
using var db = new RuleEngineDbContext(new DbContextOptionsBuilder<RuleEngineDbContext>().UseSqlite(connection).Options);
// The tables are built from the context's model; this must happen before any store writes.
db.Database.EnsureCreated();

// ann authors and approves; bob, a second user, publishes (four-eyes).
var steps = new[] { (RulesetState.InStaging, "ann"), (RulesetState.Approved, "ann"), (RulesetState.Published, "bob") };
// With the default options, RequireFourEyesPublish stays true.
var options = new RuleEngineOptions();
var contracts = new EfContractSchemaStore(db);
var connectors = new EfConnectorDefinitionStore(db, options);
// The ruleset store is given the same contract and connector stores that
// RulesetValidator.ValidateAsync takes as arguments.
var rulesets = new EfRulesetStore(db, new RulesetValidator(), contracts, connectors, options);

// The ruleset below names this schema as "loan@v1", which ContractRef.TryParse splits at the last
// "@v" into id "loan" and version 1.
await contracts.SaveAsync(ContractSchema.Create("loan", 1, [new ContractField("amount"), new ContractField("term")]), ct);

// The version number comes from the returned record rather than being assumed.
var connector = await connectors.SaveDraftAsync(new ConnectorDefinition
{
    Id = "credit",
    Name = "Credit bureau",
    Kind = "http",
    Operations = ["score"],
    ProdTarget = new JsonObject { ["url"] = "https://bureau.example/prod" },
    TestTarget = new JsonObject { ["url"] = "https://bureau.example/test" },
}, "ann", ct);
// The three steps run in array order: staging, approved, then published.
foreach (var (state, actor) in steps)
{
    await connectors.TransitionAsync("credit", connector.Version, state, new TransitionContext(actor), ct);
}

// Rules and exchanges refer to this exact connector version, not to whichever version is latest.
var creditV1 = new ConnectorRef("credit", connector.Version);
// The lookup below has to pass the same connector, version, operation and parameter hash, since
// these four values form the table's key.
await connectors.SaveRecordedExchangeAsync(new RecordedExchange
{
    ConnectorId = creditV1.Id,
    Version = creditV1.Version,
    Operation = "score",
    ParamHash = "amount=5000",
    Response = new JsonObject { ["score"] = 720 },
}, ct);
// The result is discarded; the throw only makes the example stop if nothing was found.
_ = await connectors.FindRecordedExchangeAsync(creditV1, "score", "amount=5000", ct)
    ?? throw new InvalidOperationException("The recorded exchange was not found.");

// Both rules resolve: "amount" is a field of loan@v1, and "score" is one of the operations
// declared by credit at creditV1.
var draft = await rulesets.SaveDraftAsync(new RulesetDocument
{
    RulesetId = "loan-check",
    Name = "Loan check",
    ContractVersion = "loan@v1",
    Rules =
    [
        new RuleDefinition { Id = "amount-present", Field = "amount" },
        new RuleDefinition { Id = "credit-score", Connector = creditV1, Operation = "score" },
    ],
}, "ann", ct);
foreach (var (state, actor) in steps)
{
    await rulesets.TransitionAsync("loan-check", draft.Version, state, new TransitionContext(actor), ct);
}

// LatestPublished selects the highest published version, so this reads the version just published.
var published = await rulesets.GetAsync("loan-check", new VersionSelector.LatestPublished(), ct)
    ?? throw new InvalidOperationException("No published version.");
Console.WriteLine($"{published.RulesetId}@v{published.Version} {published.State} approved by {published.ApprovedBy}");
Console.WriteLine($"hash {published.DocumentHash}");
// The audit table is read straight from the context, since neither store interface offers a way to
// read it.
Console.WriteLine($"audit rows {await db.AuditLog.CountAsync(ct)}");
