/*
 * Builds the not-found error for a ruleset with no published version, and shapes a stored version
 * for API responses.
 */
using Verdict.RuleEngine.Abstractions;
using Verdict.Web.Api.Common;

namespace Verdict.Web.Api.Features.Rulesets;

public static class RulesetErrors
{
    public static Error NoPublishedVersion(string rulesetId) => new(
        "Rulesets.NoPublishedVersion", $"Ruleset '{rulesetId}' has no published version.", ErrorType.NotFound);
}

/// <summary>
/// A ruleset version as the API shows it.
/// </summary>
public sealed record RulesetVersionResponse(string RulesetId, int Version, bool Published, IReadOnlyList<Rule>? Rules)
{
    /// <summary>
    /// When includeRules is false, Rules is null, so the response carries only the identity, number
    /// and published flag.
    /// </summary>
    public static RulesetVersionResponse From(RulesetVersionRecord record, bool includeRules)
        => new(record.RulesetId, record.Version, record.Published, includeRules ? record.Rules : null);
}
