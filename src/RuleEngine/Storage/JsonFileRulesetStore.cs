using System.Text.Json;
using Verdict.RuleEngine.Abstractions;

namespace Verdict.RuleEngine.Storage;

/// <summary>
/// Ruleset versions read once from a JSON file: an array of { rulesetId, version, published, rules }.
/// </summary>
public sealed class JsonFileRulesetStore(string path) : IRulesetStore
{
    private readonly RulesetVersionRecord[] versions =
        JsonSerializer.Deserialize<RulesetVersionRecord[]>(File.ReadAllText(path), JsonSerializerOptions.Web)!;

    /// <summary>
    /// Latest is the highest-numbered published version; a pinned number matches published or not.
    /// </summary>
    public Task<RulesetVersionRecord?> GetAsync(string rulesetId, VersionSelector version, CancellationToken cancellationToken)
        => Task.FromResult(versions
            .Where(v => v.RulesetId == rulesetId && (version.Number is { } n ? v.Version == n : v.Published))
            .MaxBy(v => v.Version));
}
