/*
 * Checks that saving a contract schema whose id and version already exist replaces its fields but
 * keeps the first CreatedAt. It also checks that GetAsync finds a schema by a parsed ref and
 * returns null for a version never stored.
 */
using Microsoft.EntityFrameworkCore;
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Dsl;

namespace Verdict.RuleEngine.EntityFrameworkCore.Tests;

public class ContractSchemaStoreTests
{
    [Fact]
    public async Task Save_inserts_then_overwrites_fields_keeping_CreatedAt_and_get_reads_by_ref()
    {
        using var h = new Harness();
        var ct = CancellationToken.None;
        await h.Contracts.SaveAsync(ContractSchema.Create("loan", 1, [new("amount")]), ct);
        var createdAt = (await h.Db.ContractSchemas.AsNoTracking().SingleAsync(ct)).CreatedAt;

        await h.Contracts.SaveAsync(ContractSchema.Create("loan", 1, [new("amount"), new("term")]), ct);

        // "loan@v1" parses to id loan and version 1, the schema saved above.
        Assert.True(ContractRef.TryParse("loan@v1", out var loanV1));
        var read = await h.Contracts.GetAsync(loanV1, ct);
        Assert.Equal(["amount", "term"], read!.Fields.Select(f => f.Name));
        Assert.Equal(createdAt, (await h.Db.ContractSchemas.AsNoTracking().SingleAsync(ct)).CreatedAt);
        Assert.Null(await h.Contracts.GetAsync(new ContractRef("loan", 2), ct));
    }
}
