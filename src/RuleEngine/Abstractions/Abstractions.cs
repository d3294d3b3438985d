using System.Text.Json.Nodes;

namespace Verdict.RuleEngine.Abstractions;

public enum ExecutionMode { Production, Shadow }

public enum RedactionStrategy { Mask, Remove }

/// <summary>
/// Masks or removes the value at a dot path of the traced input.
/// </summary>
public sealed record RedactionRule(string Path, RedactionStrategy Strategy);

public sealed record RedactionProfile(IReadOnlyList<RedactionRule> Rules);

/// <summary>
/// Picks a ruleset version: the latest published one, or a pinned number.
/// </summary>
public sealed record VersionSelector(int? Number)
{
    public static VersionSelector Latest { get; } = new((int?)null);

    public static VersionSelector Pin(int version) => new(version);
}

/// <summary>
/// Compares the input's value at <paramref name="Path"/> with <paramref name="Value"/> by
/// <paramref name="Operator"/> (eq, gt, lt); a match yields <paramref name="Outcome"/>.
/// </summary>
public sealed record Rule(string Id, string Path, string Operator, JsonNode? Value, string Outcome);

public sealed record RulesetVersionRecord(string RulesetId, int Version, bool Published, IReadOnlyList<Rule> Rules);

public interface IRulesetStore
{
    /// <summary>
    /// The selected version, or null when there is none.
    /// </summary>
    Task<RulesetVersionRecord?> GetAsync(string rulesetId, VersionSelector version, CancellationToken cancellationToken);
}

public interface IRuleEngine
{
    Task<RulesetExecutionResult> ExecuteAsync(RulesetExecutionRequest request, CancellationToken cancellationToken);
}

public sealed class RulesetExecutionRequest
{
    public required string RulesetId { get; init; }
    public required VersionSelector Version { get; init; }
    public required JsonObject Input { get; init; }
    public ExecutionMode Mode { get; init; }
    public string? CorrelationId { get; init; }
    public string? Actor { get; init; }
    public RedactionProfile? Redaction { get; init; }
}

public sealed record RuleTrace(string Id, string Path, string Operator, JsonNode? Value, string Outcome, bool Matched);

/// <summary>
/// The explainability trace: every rule with whether it matched, and the first match's outcome.
/// </summary>
public sealed record RulesetExecutionResult(
    string RulesetId,
    int Version,
    ExecutionMode Mode,
    string? CorrelationId,
    string? Actor,
    JsonObject Input,
    IReadOnlyList<RuleTrace> Rules,
    string? Outcome);
