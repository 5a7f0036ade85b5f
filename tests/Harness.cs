/*
 * Puts the contract, connector and ruleset stores on one in-memory SQLite database through one
 * shared context. The ruleset store is given the contract and connector stores so its validation
 * can look up what a ruleset refers to. Options is a single mutable instance handed to two stores,
 * so a test that changes it affects their later calls.
 */
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Connectors;
using Verdict.RuleEngine.Dsl;
using Verdict.RuleEngine.Validation;
using Verdict.RuleEngine.Versioning;

namespace Verdict.RuleEngine.EntityFrameworkCore.Tests;

/// <summary>The three stores on one in-memory SQLite database, joined as a caller joins them.</summary>
internal sealed class Harness : IDisposable
{
    /// <summary>
    /// An in-memory SQLite database lives only while its connection is open. Every context made by
    /// NewContext reuses this one connection, so they all see the same data.
    /// </summary>
    private readonly SqliteConnection _connection = new("DataSource=:memory:");

    public Harness()
    {
        _connection.Open();
        Db = NewContext();
        // The schema must exist before any store touches a table.
        Db.Database.EnsureCreated();
        Contracts = new EfContractSchemaStore(Db);
        Connectors = new EfConnectorDefinitionStore(Db, Options);
        Rulesets = new EfRulesetStore(Db, new RulesetValidator(), Contracts, Connectors, Options);
    }

    public RuleEngineDbContext Db { get; }

    public RuleEngineOptions Options { get; } = new();

    public EfContractSchemaStore Contracts { get; }

    public EfConnectorDefinitionStore Connectors { get; }

    public EfRulesetStore Rulesets { get; }

    /// <summary>
    /// Both targets are always set and the caller picks the operations. Calling it with none gives
    /// an empty list.
    /// </summary>
    public static ConnectorDefinition Credit(params string[] operations) => new()
    {
        Id = "credit",
        Name = "Credit bureau",
        Kind = "http",
        Operations = operations,
        ProdTarget = new JsonObject { ["url"] = "https://bureau.invalid/prod" },
        TestTarget = new JsonObject { ["url"] = "https://bureau.invalid/test" },
    };

    public static RulesetDocument Loan(params RuleDefinition[] rules) => new()
    {
        RulesetId = "loan-check",
        Name = "Loan check",
        ContractVersion = "loan@v1",
        Rules = rules,
    };

    /// <summary>Moves a version Draft → InStaging → Approved by its author, then Published by <paramref name="publisher"/>.</summary>
    public static async Task<T> PublishAsync<T>(Func<RulesetState, string, Task<T>> transition, string author, string publisher)
    {
        await transition(RulesetState.InStaging, author);
        await transition(RulesetState.Approved, author);
        return await transition(RulesetState.Published, publisher);
    }

    public RuleEngineDbContext NewContext() =>
        new(new DbContextOptionsBuilder<RuleEngineDbContext>().UseSqlite(_connection).Options);

    public void Dispose()
    {
        // The context is disposed before the connection it depends on, which also drops the
        // in-memory database.
        Db.Dispose();
        _connection.Dispose();
    }
}
