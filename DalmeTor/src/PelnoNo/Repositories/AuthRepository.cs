/*
 * Logs users in and registers them through two stored procedures, opening a new SQL connection for
 * each call from the "LocalConnection" connection string. Login looks the user up by username
 * only, then checks the password hash and the approval status in code, and reports each outcome in
 * a result object instead of throwing. Register hashes the password before sending it, and reads a
 * single success flag back from the procedure.
 */
using Microsoft.Data.SqlClient;
using PelnoNo.DTOs.Users;
using PelnoNo.Helpers;
using System.Data;

namespace PelnoNo.Repositories
{
    public class AuthRepository
    {
        /// <summary>
        /// Read once at construction. Each method builds and disposes its own connection from it,
        /// so no connection is shared between calls.
        /// </summary>
        private readonly string _conn;

        public AuthRepository(IConfiguration config)
        {
            _conn = config.GetConnectionString("LocalConnection");
        }

        /// <summary>
        /// The checks run in a fixed order: the row exists, the password matches the stored hash,
        /// and the status is "Approved". The first check that fails decides the message, and the
        /// user details are returned only when all three pass.
        /// </summary>
        public async Task<LoginResponse> Login(LoginRequest request)
        {
            using var conn = new SqlConnection(_conn);
            using var cmd = new SqlCommand("usp_User_Login", conn);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@Username", request.Username);

            await conn.OpenAsync();
            using var reader = await cmd.ExecuteReaderAsync();

            // No row means the procedure found no user with that username.
            if (!reader.Read())
                return new LoginResponse { Success = false, Message = "Invalid username" };

            string hash = reader["PasswordHash"].ToString();

            // PasswordHelper.Verify compares the submitted plain password with the stored hash. A
            // mismatch stops the login before the status is looked at.
            if (!PasswordHelper.Verify(request.Password, hash))
                return new LoginResponse { Success = false, Message = "Invalid password" };

            // The comparison is exact and case-sensitive, so any status text other than "Approved"
            // blocks the login.
            if (reader["Status"].ToString() != "Approved")
                return new LoginResponse { Success = false, Message = "Account not approved" };

            return new LoginResponse
            {
                Success = true,
                Username = reader["Username"].ToString(),
                Department = reader["Department"].ToString(),
                Role = reader["Role"].ToString()
            };
        }

        public async Task<bool> Register(RegisterRequest request)
        {
            using var conn = new SqlConnection(_conn);
            using var cmd = new SqlCommand("usp_User_Register", conn);
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.AddWithValue("@Department", request.Department);
            // A null section is sent as an empty string, so the parameter always carries a value.
            cmd.Parameters.AddWithValue("@Section", request.Section ?? "");
            cmd.Parameters.AddWithValue("@Role", request.Role);
            cmd.Parameters.AddWithValue("@Username", request.Username);
            // Only the hash produced by PasswordHelper.Hash reaches the database; the raw password
            // is not sent.
            cmd.Parameters.AddWithValue("@PasswordHash", PasswordHelper.Hash(request.Password));
            cmd.Parameters.AddWithValue("@Email", request.Email);
            cmd.Parameters.AddWithValue("@Telephone", request.Telephone);

            await conn.OpenAsync();
            using var reader = await cmd.ExecuteReaderAsync();

            // The first column of the first row is read as a flag. A value of 1 means the user was
            // registered. Any other value, or no row at all, gives false.
            if (await reader.ReadAsync())
                return reader.GetInt32(0) == 1;

            return false;
        }
    }
}
