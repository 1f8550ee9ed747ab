/*
 * Checks the API version endpoints over HTTP through the shared fixture's client. It covers how
 * the current version is chosen, a version's life from creation through default, deprecated and
 * retired, 404 answers for unknown numbers, and how endpoint registrations are stored per version.
 * Endpoint registrations have no route here, so that test calls IApiVersioningService directly
 * through api.WithService and then reads the result back over HTTP. Each test works on its own
 * number from ApiFixture.Unique, but a default set by one test can stay visible to the others in
 * the "api" collection.
 */
using System.Text.Json;
using System.Net;
using System.Net.Http.Json;
using PelnoNo.Models.Common;
using PelnoNo.Services;

namespace SchoolEasy.Api.Tests;

[Collection("api")]
public class ApiVersionsTests(ApiFixture api)
{
    [Fact]
    public async Task Current_version_is_the_default_or_v1_unless_the_header_names_one()
    {
        // The default is cached once it has been read; with none set, current is v1.
        var defaultResponse = await api.Client.GetAsync("/api/ApiVersions/default");
        // If /default does not answer with success, no default is set and the expected current
        // version falls back to "v1". Reading it first, rather than assuming "v1", keeps this test
        // valid when another test has already set a default.
        var expected = defaultResponse.IsSuccessStatusCode
            ? (await ApiFixture.Json(defaultResponse)).GetProperty("versionNumber").GetString()
            : "v1";
        var body = await ApiFixture.Json(await api.Client.GetAsync("/api/ApiVersions/current"));
        Assert.Equal(expected, body.GetProperty("currentVersion").GetString());

        var request = new HttpRequestMessage(HttpMethod.Get, "/api/ApiVersions/current");
        // An X-API-Version header takes precedence over the default, so "v3" is returned even
        // though no such version was created.
        request.Headers.Add("X-API-Version", "v3");
        body = await ApiFixture.Json(await api.Client.SendAsync(request));
        Assert.Equal("v3", body.GetProperty("currentVersion").GetString());
    }

    [Fact]
    public async Task A_version_is_created_made_default_deprecated_and_retired()
    {
        var number = ApiFixture.Unique("v");
        var created = await api.Client.PostAsJsonAsync("/api/ApiVersions", new { versionNumber = number, versionType = "MAJOR", sortOrder = 7 });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        // The sortOrder of 7 in the request is not kept: the created version is expected to report
        // 100.
        Assert.Equal(100, (await ApiFixture.Json(created)).GetProperty("sortOrder").GetInt32());

        var again = await api.Client.PostAsJsonAsync("/api/ApiVersions", new { versionNumber = number, versionType = "MINOR" });
        // The version number alone must be unique: a second post with the same number is refused
        // even though its type differs.
        Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);

        var all = await ApiFixture.Json(await api.Client.GetAsync("/api/ApiVersions"));
        Assert.Contains(all.EnumerateArray(), v => v.GetProperty("versionNumber").GetString() == number);
        Assert.Equal("ACTIVE", (await ApiFixture.Json(await api.Client.GetAsync($"/api/ApiVersions/{number}"))).GetProperty("status").GetString());

        // Once set as default, the version is returned both by /default and by /current when no
        // header is sent.
        Assert.Equal(HttpStatusCode.OK, (await api.Client.PostAsync($"/api/ApiVersions/{number}/set-default", null)).StatusCode);
        Assert.Equal(number, (await ApiFixture.Json(await api.Client.GetAsync("/api/ApiVersions/default"))).GetProperty("versionNumber").GetString());
        Assert.Equal(number, (await ApiFixture.Json(await api.Client.GetAsync("/api/ApiVersions/current"))).GetProperty("currentVersion").GetString());

        // Deprecating the default unflags it; a deprecated version is no longer served by number.
        var deprecated = await ApiFixture.Json(await api.Client.PostAsync($"/api/ApiVersions/{number}/deprecate", null));
        Assert.Equal("DEPRECATED", deprecated.GetProperty("status").GetString());
        Assert.False(deprecated.GetProperty("isDefault").GetBoolean());
        Assert.NotEqual(JsonValueKind.Null, deprecated.GetProperty("deprecatedAt").ValueKind);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client.GetAsync($"/api/ApiVersions/{number}")).StatusCode);

        // A deprecated version can still be retired by number even though GET by number now
        // answers 404.
        var retired = await ApiFixture.Json(await api.Client.PostAsync($"/api/ApiVersions/{number}/retire", null));
        Assert.Equal("RETIRED", retired.GetProperty("status").GetString());
        Assert.NotEqual(JsonValueKind.Null, retired.GetProperty("retiredAt").ValueKind);
    }

    [Fact]
    public async Task Unknown_versions_answer_404()
    {
        var missing = ApiFixture.Unique("none");
        // Each of the three state-change actions gives 404 for an unknown number, as GET does.
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client.GetAsync($"/api/ApiVersions/{missing}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client.PostAsync($"/api/ApiVersions/{missing}/deprecate", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client.PostAsync($"/api/ApiVersions/{missing}/retire", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client.PostAsync($"/api/ApiVersions/{missing}/set-default", null)).StatusCode);
    }

    [Fact]
    public async Task Registered_endpoints_are_listed_per_version_and_updated_in_place()
    {
        var version = ApiFixture.Unique("v");
        var controller = ApiFixture.Unique("Grades");
        // Builds two registrations that share controller, action, method, route and version and
        // differ only in status.
        ApiEndpoint Endpoint(string status) => new()
        {
            ControllerName = controller, ActionName = "GetAll", HttpMethod = "GET",
            RouteTemplate = "api/grades", ApiVersion = version, Status = status
        };
        // The lambda returns 0 only because WithService needs a result type; the registration
        // itself returns nothing that the test uses.
        await api.WithService<IApiVersioningService, int>(async s => { await s.RegisterEndpointAsync(Endpoint("ACTIVE")); return 0; });
        await api.WithService<IApiVersioningService, int>(async s => { await s.RegisterEndpointAsync(Endpoint("DEPRECATED")); return 0; });

        var endpoints = await ApiFixture.Json(await api.Client.GetAsync($"/api/ApiVersions/{version}/endpoints"));
        // The second registration updates the first in place, so exactly one endpoint is listed
        // and it carries the later status.
        var endpoint = Assert.Single(endpoints.EnumerateArray());
        Assert.Equal(controller, endpoint.GetProperty("controllerName").GetString());
        Assert.Equal("DEPRECATED", endpoint.GetProperty("status").GetString());
    }
}
