/*
 * Maps the rule engine's nine entity sets onto EF Core tables and fixes their keys, relationships
 * and concurrency tokens. Rulesets and connectors are parent rows, each with a table of numbered
 * versions keyed by parent id and version number. Recorded exchanges, contract schemas, test runs,
 * execution traces and the audit log stand on their own keys with no configured relationships.
 * Callers pick the provider and connection through the options passed to the constructor.
 */
using Microsoft.EntityFrameworkCore;
using Verdict.RuleEngine.EntityFrameworkCore.Entities;

namespace Verdict.RuleEngine.EntityFrameworkCore;

/// <summary>
/// The rule engine's tables. The schema is made by <c>Database.EnsureCreated()</c>; versioned rows
/// carry a RowVersion concurrency token.
/// </summary>
public class RuleEngineDbContext : DbContext
{
    /// <summary>
    /// Provider and connection come entirely from the caller's options; the example passes
    /// UseSqlite on an already open in-memory connection.
    /// </summary>
    public RuleEngineDbContext(DbContextOptions<RuleEngineDbContext> options)
        : base(options)
    {
    }

    /// <summary>Rulesets.</summary>
    public DbSet<RulesetEntity> Rulesets => Set<RulesetEntity>();

    /// <summary>Ruleset versions.</summary>
    public DbSet<RulesetVersionEntity> RulesetVersions => Set<RulesetVersionEntity>();

    /// <summary>Connectors.</summary>
    public DbSet<ConnectorEntity> Connectors => Set<ConnectorEntity>();

    /// <summary>Connector versions.</summary>
    public DbSet<ConnectorVersionEntity> ConnectorVersions => Set<ConnectorVersionEntity>();

    /// <summary>Recorded connector exchanges.</summary>
    public DbSet<RecordedExchangeEntity> RecordedExchanges => Set<RecordedExchangeEntity>();

    /// <summary>Contract schema versions.</summary>
    public DbSet<ContractSchemaEntity> ContractSchemas => Set<ContractSchemaEntity>();

    /// <summary>Ruleset test runs.</summary>
    public DbSet<RulesetTestRunEntity> RulesetTestRuns => Set<RulesetTestRunEntity>();

    /// <summary>Execution traces.</summary>
    public DbSet<ExecutionTraceEntity> ExecutionTraces => Set<ExecutionTraceEntity>();

    /// <summary>Audit log.</summary>
    public DbSet<AuditLogEntity> AuditLog => Set<AuditLogEntity>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<RulesetEntity>().HasKey(x => x.Id);
        modelBuilder.Entity<RulesetVersionEntity>(e =>
        {
            // A ruleset may have many versions but each number only once, so ("loan-check", 1) and
            // ("loan-check", 2) can both be stored, while a second ("loan-check", 1) would violate
            // the key.
            e.HasKey(x => new { x.RulesetId, x.Version });
            // WithMany() with no argument gives the parent no collection of versions; deleting a
            // ruleset row cascades to all its version rows.
            e.HasOne(x => x.Ruleset).WithMany().HasForeignKey(x => x.RulesetId).OnDelete(DeleteBehavior.Cascade);
            // As a concurrency token, the loaded RowVersion value goes into the WHERE of every
            // update and delete, so a row changed in between yields DbUpdateConcurrencyException.
            e.Property(x => x.RowVersion).IsRowVersion();
        });
        modelBuilder.Entity<ConnectorEntity>().HasKey(x => x.Id);
        modelBuilder.Entity<ConnectorVersionEntity>(e =>
        {
            e.HasKey(x => new { x.ConnectorId, x.Version });
            // The same pattern as ruleset versions: no collection on the parent, and deleting a
            // connector cascades to its version rows.
            e.HasOne(x => x.Connector).WithMany().HasForeignKey(x => x.ConnectorId).OnDelete(DeleteBehavior.Cascade);
            e.Property(x => x.RowVersion).IsRowVersion();
        });
        // Only one response can be stored per connector version, operation and parameter hash, for
        // example ("credit", 1, "score", "amount=5000").
        modelBuilder.Entity<RecordedExchangeEntity>().HasKey(x => new { x.ConnectorId, x.Version, x.Operation, x.ParamHash });
        modelBuilder.Entity<ContractSchemaEntity>().HasKey(x => new { x.Id, x.Version });
        modelBuilder.Entity<RulesetTestRunEntity>().HasKey(x => x.Id);
        modelBuilder.Entity<ExecutionTraceEntity>().HasKey(x => x.Id);
        modelBuilder.Entity<AuditLogEntity>(e =>
        {
            e.HasKey(x => x.Id);
            // Callers leave Id at zero; the database assigns it on insert.
            e.Property(x => x.Id).ValueGeneratedOnAdd();
        });
    }
}
