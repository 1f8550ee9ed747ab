namespace SchoolEasy.Api.Tests;

[Collection("api")]
public class ApiVersionsTests(ApiFixture api)
{
    [Fact]
    public async Task Current_version_is_the_default_or_v1_unless_the_header_names_one()
    {
        // The default is cached once it has been read; with none set, current is v1.
        var defaultResponse = await api.Client.GetAsync("/api/ApiVersions/default");
        var expected = defaultResponse.IsSuccessStatusCode
            ? (await ApiFixture.Json(defaultResponse)).GetProperty("versionNumber").GetString()
            : "v1";
        var body = await ApiFixture.Json(await api.Client.GetAsync("/api/ApiVersions/current"));
        Assert.Equal(expected, body.GetProperty("currentVersion").GetString());

        var request = new HttpRequestMessage(HttpMethod.Get, "/api/ApiVersions/current");
        request.Headers.Add("X-API-Version", "v3");
        body = await ApiFixture.Json(await api.Client.SendAsync(request));
        Assert.Equal("v3", body.GetProperty("currentVersion").GetString());
    }
}
