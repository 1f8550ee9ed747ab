using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace SchoolEasy.Api.Tests;

/// <summary>
/// The real app, as Program.cs builds it, against MariaDB through the SQL Server stand-in
/// (test.sh starts both). Tests start once the start-up initialization has finished.
/// </summary>
public class ApiFixture : WebApplicationFactory<Program>, IAsyncLifetime
{
    public HttpClient Client { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Client = CreateClient();
        var startup = Services.GetServices<IHostedService>().OfType<StartupInitializationService1>().Single();
        await startup.ExecuteTask!;
    }

    /// <summary>Runs a call against a service or repository as the program registers it.</summary>
    public async Task<T> WithService<TService, T>(Func<TService, Task<T>> call) where TService : notnull
    {
        using var scope = Services.CreateScope();
        return await call(scope.ServiceProvider.GetRequiredService<TService>());
    }

    public new Task DisposeAsync() => base.DisposeAsync().AsTask();

    /// <summary>A text no earlier run used, so tests can share one database.</summary>
    public static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    public static async Task<JsonElement> Json(HttpResponseMessage response) =>
        await response.Content.ReadFromJsonAsync<JsonElement>();
}

[CollectionDefinition("api")]
public class ApiCollection : ICollectionFixture<ApiFixture> { }
