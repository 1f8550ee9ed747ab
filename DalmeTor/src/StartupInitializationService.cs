/*
 * Runs the database initialization once in the background, two seconds after the host starts this
 * service, and logs any failure instead of letting it stop the host.
 */
using Microsoft.Extensions.Hosting;
using PelnoNo.Services;

public class StartupInitializationService : BackgroundService
{
    private readonly IServiceProvider _services;
    private readonly ILogger<StartupInitializationService> _logger;

    public StartupInitializationService(
        IServiceProvider services,
        ILogger<StartupInitializationService> logger)
    {
        _services = services;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {


        // A stop during this delay throws before the try, so that cancellation is not logged.
        await Task.Delay(2000, stoppingToken);

        try
        {
            // The scope keeps the initializer and its dependencies alive only for this one run.
            using var scope = _services.CreateScope();


            var dbInit = scope.ServiceProvider
                .GetRequiredService<DatabaseInitializationService>();

            await dbInit.InitializeDatabaseAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Initialization failed.");
        }
    }

}
