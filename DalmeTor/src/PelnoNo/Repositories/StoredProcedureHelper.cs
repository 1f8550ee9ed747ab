/*
 * Static helpers that run stored procedures and raw SQL through a SchoolDbContext, either mapping
 * the result rows to an entity type T with FromSqlRaw or executing without reading rows.
 * Stored-procedure calls are built as "EXEC name @p0, @p1, ..." and each value is bound by
 * position, so the names in the callers' tuples are ignored and only their order matters.
 * ExecuteQueryAsync instead binds values by the names the caller gives. The output-parameter
 * variant works on the raw connection with a StoredProcedure command, and opens and closes that
 * connection itself.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using PelnoNo.Data;
using System.Data;

namespace PelnoNo.Repositories
{
    public static class StoredProcedureHelper
    {
        /// <summary>
        /// T must be part of the context's model for Set&lt;T&gt;() to query it. Each column of the
        /// result must map onto a property of T.
        /// </summary>
        public static async Task<List<T>> ExecuteStoredProcedureAsync<T>(
            SchoolDbContext context,
            string storedProcedureName,
            params (string parameterName, object? value)[] parameters)
            where T : class
        {
            var sql = BuildStoredProcedureCall(storedProcedureName, parameters);
            return await context.Set<T>()
                .FromSqlRaw(sql, CreateStoredProcedureParameters(parameters))
                .ToListAsync();
        }

        public static async Task<T?> ExecuteStoredProcedureSingleAsync<T>(
            SchoolDbContext context,
            string storedProcedureName,
            params (string parameterName, object? value)[] parameters)
            where T : class
        {
            var sql = BuildStoredProcedureCall(storedProcedureName, parameters);
            // Loads the full result list and then takes the first item, so the procedure still
            // runs to completion. Returns null when no row comes back.
            var results = await context.Set<T>()
                .FromSqlRaw(sql, CreateStoredProcedureParameters(parameters))
                .ToListAsync();

            return results.FirstOrDefault();
        }

        public static async Task<int> ExecuteStoredProcedureNonQueryAsync(
            SchoolDbContext context,
            string storedProcedureName,
            params (string parameterName, object? value)[] parameters)
        {
            var sql = BuildStoredProcedureCall(storedProcedureName, parameters);
            // Returns the count reported by ExecuteSqlRawAsync, which is the number of rows
            // affected.
            return await context.Database.ExecuteSqlRawAsync(sql, CreateStoredProcedureParameters(parameters));
        }

        public static async Task<Dictionary<string, object>> ExecuteStoredProcedureWithOutputAsync(
            SchoolDbContext context,
            string storedProcedureName,
            params (string parameterName, object? value, ParameterDirection direction)[] parameters)
        {
            // The connection is opened on every call and closed in the finally block, even when
            // the command throws.
            var connection = context.Database.GetDbConnection();
            await connection.OpenAsync();

            try
            {
                using var command = connection.CreateCommand();
                command.CommandText = storedProcedureName;
                command.CommandType = System.Data.CommandType.StoredProcedure;

                var paramList = new List<System.Data.Common.DbParameter>();
                foreach (var param in parameters)
                {
                    var p = command.CreateParameter();
                    p.ParameterName = param.parameterName;
                    // A null value is sent as DBNull.Value. The direction comes from each tuple,
                    // so output parameters can be declared with a null value.
                    p.Value = param.value ?? DBNull.Value;
                    p.Direction = param.direction;
                    command.Parameters.Add(p);
                    paramList.Add(p);
                }

                await command.ExecuteNonQueryAsync();

                var result = new Dictionary<string, object>();
                // Only parameters with the Output direction are collected, keyed by the name
                // exactly as it was passed. InputOutput and ReturnValue parameters do not appear
                // in the result, and a null value is stored as an empty string.
                foreach (var p in paramList.Where(p => p.Direction == ParameterDirection.Output))
                {
                    result[p.ParameterName] = p.Value ?? string.Empty;
                }

                return result;
            }
            finally
            {
                await connection.CloseAsync();
            }
        }

        public static async Task<List<T>> ExecuteQueryAsync<T>(
            SchoolDbContext context,
            string sqlQuery,
            params (string parameterName, object? value)[] parameters)
            where T : class
        {
            return await context.Set<T>()
                .FromSqlRaw(sqlQuery, CreateQueryParameters(parameters))
                .ToListAsync();
        }

        private static string BuildStoredProcedureCall(string storedProcedureName, params (string parameterName, object? value)[] parameters)
        {
            if (parameters.Length == 0)
                return $"EXEC {storedProcedureName}";

            // For example, two parameters for dbo.X produce "EXEC dbo.X @p0, @p1". With no
            // parameters the call is just "EXEC dbo.X".
            var paramStrings = parameters.Select((p, index) => $"@p{index}").ToArray();
            var parameterList = string.Join(", ", paramStrings);
            return $"EXEC {storedProcedureName} {parameterList}";
        }

        private static object[] CreateStoredProcedureParameters((string parameterName, object? value)[] parameters)
        {
            // The indexes here must stay in step with BuildStoredProcedureCall, so that @pN
            // receives the Nth value.
            return parameters
                .Select((p, index) => (object)new SqlParameter($"@p{index}", p.value ?? DBNull.Value))
                .ToArray();
        }

        private static object[] CreateQueryParameters((string parameterName, object? value)[] parameters)
        {
            // The "@" is added to each name, so the names in the query and the tuples must agree
            // exactly.
            return parameters
                .Select(p => (object)new SqlParameter($"@{p.parameterName}", p.value ?? DBNull.Value))
                .ToArray();
        }
    }
}
