using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace PelnoNo.Services
{
    /// <summary>
    /// Runs the SQL bootstrap (Database/Schema.sql): creates the database named in the
    /// "LocalConnection" string if it is missing, then the tables. The script runs on a connection
    /// to master, batch by batch, so it also works before the database exists.
    /// </summary>
    public class DatabaseInitializationService
    {
        private readonly string _connectionString;
        private readonly ILogger<DatabaseInitializationService> _logger;

        public DatabaseInitializationService(IConfiguration config, ILogger<DatabaseInitializationService> logger)
        {
            _connectionString = config.GetConnectionString("LocalConnection")!;
            _logger = logger;
        }

        public async Task InitializeDatabaseAsync()
        {
            var builder = new SqlConnectionStringBuilder(_connectionString);
            var script = (await File.ReadAllTextAsync(ScriptPath("Schema.sql")))
                .Replace("$(DatabaseName)", builder.InitialCatalog);
            builder.InitialCatalog = "master";

            var batches = await RunScriptAsync(builder.ConnectionString, script);
            _logger.LogInformation("SQL bootstrap ran {Count} batches.", batches);
        }

        public static string ScriptPath(string name) =>
            Path.Combine(AppContext.BaseDirectory, "PelnoNo", "Database", name);

        /// <summary>
        /// Runs a script on one connection, one batch at a time; batches are split on lines that
        /// hold only GO. Returns the number of batches run.
        /// </summary>
        public static async Task<int> RunScriptAsync(string connectionString, string script)
        {
            var batches = Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase)
                .Where(b => !string.IsNullOrWhiteSpace(b))
                .ToList();

            using var connection = new SqlConnection(connectionString);
            await connection.OpenAsync();
            foreach (var batch in batches)
            {
                using var command = new SqlCommand(batch, connection);
                await command.ExecuteNonQueryAsync();
            }
            return batches.Count;
        }
    }
}
