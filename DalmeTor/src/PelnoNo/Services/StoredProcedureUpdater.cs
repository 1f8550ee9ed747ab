/*
 * Hands each script file's full text in turn to DatabaseInitializationService.RunScriptAsync,
 * which also supplies the folder path, and logs the batch count that call returns.
 */
namespace PelnoNo.Services
{
    /// <summary>
    /// Creates or replaces every stored procedure from the scripts in Database/Procedures, in file
    /// name order, on the "LocalConnection" database.
    /// </summary>
    public class StoredProcedureUpdater
    {
        private readonly string _connectionString;
        private readonly ILogger<StoredProcedureUpdater> _logger;

        public StoredProcedureUpdater(IConfiguration config, ILogger<StoredProcedureUpdater> logger)
        {
            _connectionString = config.GetConnectionString("LocalConnection")!;
            _logger = logger;
        }

        public async Task UpdateAsync()
        {
            // Ordinal order compares character codes: 010_x.sql runs before 02_y.sql, and
            // uppercase names sort before lowercase ones.
            var files = Directory.GetFiles(DatabaseInitializationService.ScriptPath("Procedures"), "*.sql")
                .OrderBy(f => f, StringComparer.Ordinal);

            foreach (var file in files)
            {
                // Nothing here catches exceptions, so a failing script stops the loop and later
                // files are not run.
                var batches = await DatabaseInitializationService.RunScriptAsync(
                    _connectionString, await File.ReadAllTextAsync(file));
                _logger.LogInformation("Stored procedures updated from {File} ({Count} batches).",
                    Path.GetFileName(file), batches);
            }
        }
    }
}
