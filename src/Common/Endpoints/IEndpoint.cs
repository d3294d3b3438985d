namespace Verdict.Web.Api.Common.Endpoints;

/// <summary>
/// A feature endpoint that maps its own route.
/// </summary>
public interface IEndpoint
{
    void MapEndpoint(IEndpointRouteBuilder app);
}
