/*
 * Evaluates a stored ruleset version against a JSON input and returns a trace of every rule. A
 * missing version throws RulesetVersionNotFoundException. Each rule is checked against the
 * original input, and only a clone is then redacted for the trace. The outcome is that of the
 * first matching rule in stored order, or null.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Verdict.RuleEngine.Abstractions;

namespace Verdict.RuleEngine.Execution;

/// <summary>
/// Thrown when the requested ruleset version does not exist.
/// </summary>
public sealed class RulesetVersionNotFoundException(string message) : Exception(message);

/// <summary>
/// Evaluates a stored ruleset version against an input document and records the trace.
/// </summary>
public sealed class DefaultRuleEngine(IRulesetStore store) : IRuleEngine
{
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };

    public async Task<RulesetExecutionResult> ExecuteAsync(
        RulesetExecutionRequest request,
        CancellationToken cancellationToken)
    {
        // With Pin(9) the message ends "has no version 9."; with Latest it ends "has no published
        // version."
        RulesetVersionRecord record = await store.GetAsync(request.RulesetId, request.Version, cancellationToken)
            ?? throw new RulesetVersionNotFoundException(
                $"Ruleset '{request.RulesetId}' has no {(request.Version.Number is { } n ? $"version {n}" : "published version")}.");

        RuleTrace[] rules = [.. record.Rules.Select(r => new RuleTrace(
            r.Id, r.Path, r.Operator, r.Value, r.Outcome, Matches(r, Find(request.Input, r.Path))))];

        // Redaction changes only the trace's copy; the rules above saw the original input.
        JsonObject input = (JsonObject)request.Input.DeepClone();
        foreach (RedactionRule redaction in request.Redaction?.Rules ?? [])
        {
            // A path without a dot (dot = -1) names a key of the root; for applicant.ssn the
            // parent is applicant and the key is ssn. Absent keys and non-object parents are
            // skipped.
            int dot = redaction.Path.LastIndexOf('.');
            string key = redaction.Path[(dot + 1)..];
            if ((dot < 0 ? input : Find(input, redaction.Path[..dot])) is JsonObject parent && parent.ContainsKey(key))
            {
                if (redaction.Strategy == RedactionStrategy.Mask)
                {
                    parent[key] = "***";
                }
                else
                {
                    parent.Remove(key);
                }
            }
        }

        return new RulesetExecutionResult(record.RulesetId, record.Version, request.Mode, request.CorrelationId,
            request.Actor, input, rules, rules.FirstOrDefault(r => r.Matched)?.Outcome);
    }

    /// <summary>
    /// The trace as JSON: camelCase names, enums by name.
    /// </summary>
    public static JsonNode ToJson(RulesetExecutionResult result) => JsonSerializer.SerializeToNode(result, JsonOptions)!;

    /// <summary>
    /// A missing key or a non-object along the way yields null; for a.b on {"a": 5}, stepping into
    /// 5 gives null.
    /// </summary>
    private static JsonNode? Find(JsonNode? node, string path)
        => path.Split('.').Aggregate(node, (current, key) => current is JsonObject o ? o[key] : null);

    /// <summary>
    /// eq needs a present value and deep JSON equality; gt and lt compare only when both sides read
    /// as doubles; any other operator is false.
    /// </summary>
    private static bool Matches(Rule rule, JsonNode? actual) => rule.Operator switch
    {
        "eq" => actual is not null && JsonNode.DeepEquals(actual, rule.Value),
        "gt" or "lt" when actual is JsonValue a && a.TryGetValue(out double x)
            && rule.Value is JsonValue b && b.TryGetValue(out double y) => rule.Operator == "gt" ? x > y : x < y,
        _ => false,
    };
}
