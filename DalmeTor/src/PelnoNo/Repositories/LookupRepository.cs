/*
 * Loads department and role lookup lists by running one stored procedure per list and mapping each
 * row's first two columns, an int id then a name, into a new object; a procedure with no rows
 * yields an empty list.
 */
using DalmeTor.Models.Lookups;
using Microsoft.Data.SqlClient;
using System.Data;

namespace PelnoNo.Repositories
{
    /// <summary>
    /// Read-only lists for departments and roles, each call using its own connection.
    /// </summary>
    public class LookupRepository : ILookupRepository
    {
        private readonly string _connectionString;

        public LookupRepository(IConfiguration config)
        {
            // A missing entry leaves this null, and nothing fails until a method opens a
            // connection.
            _connectionString = config.GetConnectionString("LocalConnection");
        }

        public async Task<List<DepartmentLookup>> GetDepartmentsAsync()
        {
            var departments = new List<DepartmentLookup>();

            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();

            using var cmd = new SqlCommand("usp_GetDepartments", conn);
            cmd.CommandType = CommandType.StoredProcedure;

            // The using declarations dispose reader, command and connection when the method
            // returns, after the list is fully built.
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Column 0 must be an int id and column 1 a non-null string; a NULL name throws.
                departments.Add(new DepartmentLookup
                {
                    Id = reader.GetInt32(0),
                    Department = reader.GetString(1)
                });
            }

            return departments;
        }

        public async Task<List<RoleLookup>> GetRolesAsync()
        {
            var roles = new List<RoleLookup>();

            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();

            using var cmd = new SqlCommand("usp_GetRoles", conn);
            cmd.CommandType = CommandType.StoredProcedure;

            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // As with departments, a non-int id or a NULL name throws, so no partial list is
                // returned.
                roles.Add(new RoleLookup
                {
                    Id = reader.GetInt32(0),
                    Role = reader.GetString(1)
                });
            }

            return roles;
        }
    }
}
