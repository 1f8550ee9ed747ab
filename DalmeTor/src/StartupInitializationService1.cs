/*
 * Runs database setup in the background two seconds after the host starts this service, in a fixed
 * order: the SQL bootstrap, then EF Core migrations, then the stored procedure update. All three
 * services come from one scope. An exception ends the sequence at that step and is logged, so
 * later steps are skipped while the host keeps running.
 */
using Microsoft.EntityFrameworkCore;
using PelnoNo.Data;
using PelnoNo.Services;

public class StartupInitializationService1 : BackgroundService
{
    private readonly IServiceProvider _services;
    private readonly ILogger<StartupInitializationService1> _logger;

    public StartupInitializationService1(
        IServiceProvider services,
        ILogger<StartupInitializationService1> logger)
    {
        _services = services;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Delay(2000, stoppingToken);

        // Catches a stop request that arrives just after the delay ends; one during the delay
        // throws from Task.Delay instead.
        if (stoppingToken.IsCancellationRequested)
            return;

        try
        {
            _logger.LogInformation("Starting database initialization...");

            using var scope = _services.CreateScope();

            // Run SQL bootstrap
            var dbInit = scope.ServiceProvider
                .GetRequiredService<DatabaseInitializationService>();

            await dbInit.InitializeDatabaseAsync();

            // Run EF Core migrations
            _logger.LogInformation("Running EF Core migrations...");
            var context = scope.ServiceProvider
                .GetRequiredService<SchoolDbContext>();

            // Only the migrations get the stopping token; cancelling here throws and the catch
            // below logs it as a failure.
            await context.Database.MigrateAsync(stoppingToken);

            // Update stored procedures
            _logger.LogInformation("Updating stored procedures...");
            var spUpdater = scope.ServiceProvider
                .GetRequiredService<StoredProcedureUpdater>();

            await spUpdater.UpdateAsync();

            _logger.LogInformation("Initialization completed successfully.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Database initialization failed.");
        }
    }
}
