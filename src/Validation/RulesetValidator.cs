/*
 * Checks, for each rule of a ruleset document, whether the things it names can be resolved: a
 * field of the given contract, an operation of a pinned connector version, or a published version
 * of another ruleset. Checking does not stop at the first problem, so one rule can yield up to
 * three findings. All findings are errors, so the report is valid only when no rule produced any.
 */
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Connectors;
using Verdict.RuleEngine.Dsl;

namespace Verdict.RuleEngine.Validation;

/// <summary>
/// Checks what a ruleset's rules depend on: contract fields (RS002), connector operations (RS003)
/// and published rulesets (RS004). Each finding names the rule's id as its path.
/// </summary>
public sealed class RulesetValidator
{
    public async Task<ValidationReport> ValidateAsync(
        RulesetDocument doc,
        ContractSchema contract,
        IConnectorDefinitionStore connectors,
        IRulesetStore rulesets,
        IContractSchemaStore contracts,
        CancellationToken ct)
    {
        // Null arguments throw before any lookup is made.
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(contract);
        ArgumentNullException.ThrowIfNull(connectors);
        ArgumentNullException.ThrowIfNull(rulesets);
        var findings = new List<ValidationFinding>();
        foreach (var rule in doc.Rules)
        {
            // Names are compared with ==, so the match is ordinal and case-sensitive: "Amount"
            // would not match the contract field "amount". A rule with no Field skips this check.
            if (rule.Field is not null && !contract.Fields.Any(f => f.Name == rule.Field))
            {
                findings.Add(new ValidationFinding("RS002", ValidationSeverity.Error, rule.Id,
                    $"Field '{rule.Field}' is not in contract {contract.Id}@v{contract.Version}."));
            }

            if (rule.Connector is { } connectorRef)
            {
                // The exact pinned version is fetched, not the latest one, and its lifecycle state
                // is not checked.
                var connector = await connectors.GetAsync(connectorRef, ct).ConfigureAwait(false);
                // One finding covers both a missing connector version and a missing operation.
                if (connector is null || !connector.Definition.Operations.Contains(rule.Operation))
                {
                    findings.Add(new ValidationFinding("RS003", ValidationSeverity.Error, rule.Id,
                        $"Connector {connectorRef.Id}@v{connectorRef.Version} is not stored or does not declare operation '{rule.Operation}'."));
                }
            }

            // Only the ruleset id is given here, so the check passes as soon as any version of it
            // is published.
            if (rule.Ruleset is not null
                && await rulesets.GetAsync(rule.Ruleset, new VersionSelector.LatestPublished(), ct).ConfigureAwait(false) is null)
            {
                findings.Add(new ValidationFinding("RS004", ValidationSeverity.Error, rule.Id,
                    $"Ruleset '{rule.Ruleset}' has no published version."));
            }
        }

        // Findings come in rule order, and within one rule as field, connector, then ruleset.
        return new ValidationReport(findings);
    }
}
