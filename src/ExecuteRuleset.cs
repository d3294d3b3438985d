/*
 * Serves POST rulesets/{id}/execute by merging the route id and the Request body into a Command,
 * then running the Handler, which turns the command's strings into engine types and calls
 * IRuleEngine.ExecuteAsync. The resulting RulesetExecutionResult is converted to JSON by
 * DefaultRuleEngine.ToJson. Mode and redaction strategies travel as strings and are parsed
 * case-insensitively into ExecutionMode and RedactionStrategy. A successful Result becomes 200 OK
 * with that JSON, and a failed one goes through CustomResults.Problem.
 */
using System.Text.Json.Nodes;
using FluentValidation;
using Microsoft.AspNetCore.Http;
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Execution;
using Verdict.Web.Api.Common;
using Verdict.Web.Api.Common.Endpoints;
using Verdict.Web.Api.Common.Extensions;
using Verdict.Web.Api.Common.Messaging;

namespace Verdict.Web.Api.Features.Rulesets;

/// <summary>
/// Executes ruleset. The response is the serialized
/// <c>RulesetExecutionResult</c> - the full explainability trace.
/// </summary>
public static class ExecuteRuleset
{
    /// <summary>
    /// Request-scope redaction override. Strategy strings mirror
    /// <c>RedactionStrategy</c> and are validated against that enum's names.
    /// </summary>
    public sealed record Redaction(string Path, string Strategy);

    /// <summary>
    /// Executes a ruleset version against an input document.
    /// </summary>
    public sealed class Command : ICommand<JsonNode>
    {
        public string RulesetId { get; set; } = string.Empty;

        /// <summary>
        /// Null = the latest published version.
        /// </summary>
        public int? Version { get; set; }

        /// <summary>
        /// Defaults to an empty object, so a command built without input still carries a non-null
        /// object.
        /// </summary>
        public JsonObject Input { get; set; } = [];

        /// <summary>
        /// Held as a string so any casing of an ExecutionMode name can be sent; it defaults to the
        /// Production name.
        /// </summary>
        public string Mode { get; set; } = nameof(ExecutionMode.Production);

        public string? CorrelationId { get; set; }

        public string? Actor { get; set; }

        /// <summary>
        /// Optional per-request redaction overrides; ignored when empty.
        /// </summary>
        public IReadOnlyList<Redaction>? Redactions { get; set; }
    }

    /// <summary>
    /// Validation for the execute endpoint.
    /// </summary>
    public sealed class Validator : AbstractValidator<Command>
    {
        public Validator()
        {
            RuleFor(c => c.RulesetId).NotEmpty();
            RuleFor(c => c.Input).NotNull();
            // Checked only when a version is given, so null (latest) passes while 0 or a negative
            // number fails.
            RuleFor(c => c.Version).GreaterThanOrEqualTo(1)
                .When(c => c.Version.HasValue);
            // Matches case-insensitively, so "production" passes; the error message lists every
            // ExecutionMode name.
            RuleFor(c => c.Mode)
                .Must(m => Enum.TryParse<ExecutionMode>(m, true, out _))
                .WithMessage($"mode must be one of: {string.Join(", ", Enum.GetNames<ExecutionMode>())}.");
            // Each redaction entry needs a non-empty path and a strategy that names a
            // RedactionStrategy member in any casing. The whole rule is skipped when the list is
            // null.
            RuleForEach(c => c.Redactions).ChildRules(redaction =>
            {
                redaction.RuleFor(r => r.Path).NotEmpty();
                redaction.RuleFor(r => r.Strategy)
                    .Must(s => Enum.TryParse<RedactionStrategy>(s, true, out _))
                    .WithMessage($"strategy must be one of: {string.Join(", ", Enum.GetNames<RedactionStrategy>())}.");
            }).When(c => c.Redactions is not null);
        }
    }

    internal sealed class Handler(IRuleEngine engine)
        : ICommandHandler<Command, JsonNode>
    {
        public Task<Result<JsonNode>> Handle(
            Command command,
            CancellationToken cancellationToken)
            => EngineErrors.RunAsync(async () =>
            {
                // A null list and an empty list both give a null profile. Only a list with at
                // least one entry builds a RedactionProfile, with one RedactionRule per entry in
                // list order. Enum.Parse throws on a strategy that is not a RedactionStrategy
                // name.
                RedactionProfile? redaction = command.Redactions is { Count: > 0 } rs
                    ? new RedactionProfile([.. rs.Select(r => new RedactionRule(
                        r.Path,
                        Enum.Parse<RedactionStrategy>(r.Strategy, ignoreCase: true)))])
                    : null;

                // A given version such as 3 is pinned with VersionSelector.Pin(3), while a null
                // version selects VersionSelector.Latest. Mode is parsed with the same
                // case-insensitive rule the validator checks.
                RulesetExecutionResult result = await engine.ExecuteAsync(
                    new RulesetExecutionRequest
                    {
                        RulesetId = command.RulesetId,
                        Version = command.Version is { } v
                            ? VersionSelector.Pin(v)
                            : VersionSelector.Latest,
                        Input = command.Input,
                        Mode = Enum.Parse<ExecutionMode>(command.Mode, ignoreCase: true),
                        CorrelationId = command.CorrelationId,
                        Actor = command.Actor,
                        Redaction = redaction,
                    },
                    cancellationToken);

                // This JSON is the value the endpoint sends back as the response body on success.
                return DefaultRuleEngine.ToJson(result);
            });
    }

    /// <summary>
    /// Exposes execute endpoint.
    /// </summary>
    public sealed class Endpoint : IEndpoint
    {
        /// <summary>
        /// Request body for the execute endpoint. <c>Input</c> is the JSON
        /// object the rules evaluate.
        /// </summary>
        public sealed class Request
        {
            public JsonObject Input { get; set; } = [];
            public int? Version { get; set; }
            public string Mode { get; set; } = nameof(ExecutionMode.Production);
            public string? CorrelationId { get; set; }
            public string? Actor { get; set; }
            public IReadOnlyList<Redaction>? Redactions { get; set; }
        }

        public void MapEndpoint(IEndpointRouteBuilder app)
        {
            // The route segment id becomes RulesetId, and every body field is copied unchanged
            // into the Command.
            app.MapPost("rulesets/{id}/execute", async (string id,
                Request request,
                ICommandHandler<Command, JsonNode> handler,
                CancellationToken cancellationToken) =>
            {
                Command command = new()
                {
                    RulesetId = id,
                    Input = request.Input,
                    Version = request.Version,
                    Mode = request.Mode,
                    CorrelationId = request.CorrelationId,
                    Actor = request.Actor,
                    Redactions = request.Redactions,
                };

                // A successful Result is returned as 200 OK with the JSON trace, and a failed one
                // is turned into a problem response by CustomResults.Problem.
                return (await handler.Handle(command, cancellationToken))
                    .Match(Results.Ok, CustomResults.Problem);
            })
            .WithTags(nameof(Rulesets))
            .WithSummary("Execute a ruleset; the response carries the full explainability trace");
        }
    }
}
