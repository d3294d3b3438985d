/*
 * Wires the web API: one rule engine over a file-backed ruleset store, the execute and
 * latest-published handlers, and their endpoints, then starts serving.
 */
using System.Text.Json.Nodes;
using FluentValidation;
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Execution;
using Verdict.RuleEngine.Storage;
using Verdict.Web.Api.Common.Messaging;
using Verdict.Web.Api.Features.Rulesets;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
builder.Services.AddOpenApi();
// The store is built here, not lazily, so the file from RulesetsPath, or rulesets.json beside the
// binary, is read during startup.
builder.Services.AddSingleton<IRulesetStore>(new JsonFileRulesetStore(
    builder.Configuration["RulesetsPath"] ?? Path.Combine(AppContext.BaseDirectory, "rulesets.json")));
builder.Services.AddSingleton<IRuleEngine, DefaultRuleEngine>();
builder.Services.AddSingleton<IValidator<ExecuteRuleset.Command>, ExecuteRuleset.Validator>();
// Callers resolving this handler get the ValidationDecorator, which validates the command before
// the engine runs.
builder.Services.AddSingleton<ICommandHandler<ExecuteRuleset.Command, JsonNode>>(sp =>
    new ValidationDecorator<ExecuteRuleset.Command, JsonNode>(
        new ExecuteRuleset.Handler(sp.GetRequiredService<IRuleEngine>()),
        sp.GetServices<IValidator<ExecuteRuleset.Command>>()));
builder.Services.AddSingleton<
    IQueryHandler<GetLatestPublishedRuleset.Query, RulesetVersionResponse>, GetLatestPublishedRuleset.Handler>();

WebApplication app = builder.Build();
app.MapOpenApi();
new ExecuteRuleset.Endpoint().MapEndpoint(app);
new GetLatestPublishedRuleset.Endpoint().MapEndpoint(app);
app.Run();
