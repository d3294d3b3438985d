/*
 * Integration tests that start the program in-process and call its HTTP routes, checking results
 * against the ruleset file shipped with the app. One test covers the latest-published lookup and
 * its 404, one traces an execution with redaction, and a theory maps malformed or unknown requests
 * to 400 or 404.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace Verdict.Web.Api.Tests;

/// <summary>
/// Drives the real program on the shipped src/rulesets.json.
/// </summary>
public sealed class RulesetsTests(WebApplicationFactory<Program> factory) : IClassFixture<WebApplicationFactory<Program>>
{
    private readonly HttpClient client = factory.CreateClient();

    private Task<HttpResponseMessage> Execute(string id, string body)
        => client.PostAsync($"rulesets/{id}/execute", new StringContent(body, Encoding.UTF8, "application/json"));

    [Fact]
    public async Task Latest_is_the_highest_published_version_else_404()
    {
        // Expects loan's latest published version to be 1 with two rules, since the store picks
        // the highest-numbered published version.
        JsonNode latest = (await client.GetFromJsonAsync<JsonNode>("rulesets/loan/latest"))!;
        Assert.Equal(1, (int)latest["version"]!);
        Assert.Equal(2, latest["rules"]!.AsArray().Count);

        HttpResponseMessage missing = await client.GetAsync("rulesets/unknown/latest");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Contains("Rulesets.NoPublishedVersion", await missing.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Execute_traces_outcome_version_and_redacted_input()
    {
        // Ssn is masked and country removed in the trace only; the rules still see the original
        // input.
        HttpResponseMessage response = await Execute("loan", """
            {"input": {"applicant": {"age": 30, "country": "NL", "ssn": "123"}}, "mode": "shadow",
             "redactions": [{"path": "applicant.ssn", "strategy": "mask"}, {"path": "applicant.country", "strategy": "remove"}]}
            """);
        JsonNode trace = (await response.Content.ReadFromJsonAsync<JsonNode>())!;

        Assert.Equal(1, (int)trace["version"]!);
        Assert.Equal("Shadow", (string)trace["mode"]!);
        Assert.Equal("approve", (string)trace["outcome"]!);
        // The first rule should not match and the second should, so the outcome comes from the
        // second rule.
        Assert.Equal([false, true], trace["rules"]!.AsArray().Select(r => (bool)r!["matched"]!));
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse("""{"applicant": {"age": 30, "ssn": "***"}}"""), trace["input"]));
    }

    /// <summary>
    /// A zero version, an unknown mode or strategy, an empty redaction path and a null input each
    /// expect 400. An unknown ruleset and version 9 expect 404, the status given to NotFound
    /// errors.
    /// </summary>
    [Theory]
    [InlineData("loan", """{"input": {}, "version": 0}""", HttpStatusCode.BadRequest)]
    [InlineData("loan", """{"input": {}, "mode": "dry"}""", HttpStatusCode.BadRequest)]
    [InlineData("loan", """{"input": {}, "redactions": [{"path": "a", "strategy": "hash"}]}""", HttpStatusCode.BadRequest)]
    [InlineData("loan", """{"input": {}, "redactions": [{"path": "", "strategy": "mask"}]}""", HttpStatusCode.BadRequest)]
    [InlineData("loan", """{"input": null}""", HttpStatusCode.BadRequest)]
    [InlineData("unknown", """{"input": {}}""", HttpStatusCode.NotFound)]
    [InlineData("loan", """{"input": {}, "version": 9}""", HttpStatusCode.NotFound)]
    public async Task Execute_rejects_bad_requests(string id, string body, HttpStatusCode status)
        => Assert.Equal(status, (await Execute(id, body)).StatusCode);
}
