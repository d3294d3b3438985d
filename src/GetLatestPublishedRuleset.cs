/*
 * Serves GET rulesets/{id}/latest. The Endpoint wraps the route id in a Query, and the Handler
 * asks IRulesetStore for the version chosen by VersionSelector.Latest. The resulting Result is
 * mapped to 200 OK or to a problem response through CustomResults.Problem.
 */
using Microsoft.AspNetCore.Http;
using Verdict.RuleEngine.Abstractions;
using Verdict.Web.Api.Common;
using Verdict.Web.Api.Common.Endpoints;
using Verdict.Web.Api.Common.Extensions;
using Verdict.Web.Api.Common.Messaging;

namespace Verdict.Web.Api.Features.Rulesets;

public static class GetLatestPublishedRuleset
{
    /// <summary>
    /// Returns latest published version for the ruleset.
    /// </summary>
    public sealed record Query(string RulesetId) : IQuery<RulesetVersionResponse>;

    internal sealed class Handler(IRulesetStore store)
        : IQueryHandler<Query, RulesetVersionResponse>
    {
        public async Task<Result<RulesetVersionResponse>> Handle(
            Query query,
            CancellationToken cancellationToken)
        {
            // This is the same selector the execute handler uses when no version number is given.
            RulesetVersionRecord? record =
                await store.GetAsync(query.RulesetId, VersionSelector.Latest, cancellationToken);

            // A null record means the store returned nothing for the latest selector, which is
            // reported as RulesetErrors.NoPublishedVersion carrying the requested id. Otherwise
            // the record is converted with RulesetVersionResponse.From, with true passed as the
            // second argument.
            return record is null
                ? Result.Failure<RulesetVersionResponse>(
                    RulesetErrors.NoPublishedVersion(query.RulesetId))
                : RulesetVersionResponse.From(record, true);
        }
    }

    /// <summary>
    /// Exposes the latest published version for the ruleset.
    /// </summary>
    public sealed class Endpoint : IEndpoint
    {
        public void MapEndpoint(IEndpointRouteBuilder app)
        {
            app.MapGet("rulesets/{id}/latest", async (string id,
                IQueryHandler<Query, RulesetVersionResponse> handler,
                CancellationToken cancellationToken) =>
            {
                return (await handler.Handle(new Query(id), cancellationToken))
                    .Match(Results.Ok, CustomResults.Problem);
            })
            .WithTags(nameof(Rulesets))
            .WithSummary("Get the latest published version");
        }
    }
}
