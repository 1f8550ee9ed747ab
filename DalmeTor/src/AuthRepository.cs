/*
 * Stores and checks user accounts in SQL Server: login, registration, listing accounts awaiting
 * approval, approving one, and reading or updating one account by id. Each method opens its own
 * connection from the "LocalConnection" string, runs one command and disposes everything on
 * return, so only that string is shared between calls. Passwords pass only through PasswordHelper:
 * Register stores a hash and Login checks the supplied password against the stored hash. The read
 * methods map result columns by position, so their column order must match the stored procedure or
 * SELECT they read.
 */
using Microsoft.Data.SqlClient;
using PelnoNo.DTOs.Users;
using PelnoNo.Helpers;
using System.Data;

public class AuthRepository
{
    /// <summary>
    /// Read once at construction and reused by every method, each of which builds a fresh
    /// SqlConnection from it.
    /// </summary>
    private readonly string _conn;

    public AuthRepository(IConfiguration config)
    {
        _conn = config.GetConnectionString("LocalConnection");
    }

    // ======================================================
    // LOGIN
    // ======================================================

    public async Task<LoginResponse> Login(LoginRequest request)
    {
        using var conn = new SqlConnection(_conn);
        using var cmd = new SqlCommand("usp_User_Login", conn);

        cmd.CommandType = CommandType.StoredProcedure;
        // The lookup is by name only; the password is not sent to the database and is checked in
        // code below against the returned hash.
        cmd.Parameters.AddWithValue("@Username", request.Username);

        await conn.OpenAsync();

        using var reader = await cmd.ExecuteReaderAsync();

        // No row means no account with that name, so the password is never checked.
        if (!reader.Read())
        {
            return new LoginResponse { Success = false, Message = "Invalid username" };
        }

        // The hash and the profile fields returned below all come from this first row while the
        // reader is still positioned on it.
        var storedHash = reader["PasswordHash"].ToString();

        if (!PasswordHelper.Verify(request.Password, storedHash))
        {
            return new LoginResponse { Success = false, Message = "Invalid password" };
        }

        // On success only username, department and role are filled; Message stays unset.
        return new LoginResponse
        {
            Success = true,
            Username = reader["Username"].ToString(),
            Department = reader["Department"].ToString(),
            Role = reader["Role"].ToString()
        };
    }

    // ======================================================
    // REGISTER
    // ======================================================

    public async Task<bool> Register(RegisterRequest req)
    {
        using var conn = new SqlConnection(_conn);
        using var cmd = new SqlCommand("usp_User_Register", conn);

        cmd.CommandType = CommandType.StoredProcedure;

        cmd.Parameters.AddWithValue("@Department", req.Department);
        // A missing section is sent as an empty string rather than SQL NULL; the other fields are
        // passed as given.
        cmd.Parameters.AddWithValue("@Section", req.Section ?? "");
        cmd.Parameters.AddWithValue("@Role", req.Role);
        cmd.Parameters.AddWithValue("@Username", req.Username);

        // Only the hash produced by PasswordHelper.Hash reaches the database; the plain password
        // is not stored.
        cmd.Parameters.AddWithValue(
            "@PasswordHash",
            PasswordHelper.Hash(req.Password)
        );

        cmd.Parameters.AddWithValue("@Email", req.Email);
        cmd.Parameters.AddWithValue("@Telephone", req.Telephone);

        await conn.OpenAsync();

        using var reader = await cmd.ExecuteReaderAsync();

        // Success needs a first row whose first column is exactly 1; no row, or a value such as 0
        // or 2, gives false.
        return await reader.ReadAsync() && reader.GetInt32(0) == 1;
    }

    // ======================================================
    // GET PENDING USERS
    // ======================================================

    public async Task<List<UserDTO>> GetPendingUsers()
    {
        var users = new List<UserDTO>();

        using var conn = new SqlConnection(_conn);
        using var cmd = new SqlCommand("usp_User_GetPending", conn);

        cmd.CommandType = CommandType.StoredProcedure;

        await conn.OpenAsync();

        using var reader = await cmd.ExecuteReaderAsync();

        // Columns by position: Id, Department, Section, Role, Username, Status, DateTime, Email,
        // Telephone. Id and DateTime have no DBNull check, so a NULL in either throws. An empty
        // result gives an empty list.
        while (await reader.ReadAsync())
        {
            users.Add(new UserDTO
            {
                Id = reader.GetInt32(0),
                Department = reader.IsDBNull(1) ? null : reader.GetString(1),
                Section = reader.IsDBNull(2) ? null : reader.GetString(2),
                Role = reader.IsDBNull(3) ? null : reader.GetString(3),
                Username = reader.IsDBNull(4) ? null : reader.GetString(4),
                Status = reader.IsDBNull(5) ? null : reader.GetString(5),
                DateTime = reader.GetDateTime(6),
                Email = reader.IsDBNull(7) ? null : reader.GetString(7),
                Telephone = reader.IsDBNull(8) ? null : reader.GetString(8)
            });
        }

        return users;
    }

    // ======================================================
    // APPROVE
    // ======================================================

    public async Task<bool> ApproveUser(int id)
    {
        using var conn = new SqlConnection(_conn);
        using var cmd = new SqlCommand("usp_User_Approve", conn);

        cmd.CommandType = CommandType.StoredProcedure;
        cmd.Parameters.AddWithValue("@Id", id);

        await conn.OpenAsync();

        using var reader = await cmd.ExecuteReaderAsync();

        // True when the first column of the first row is positive, for example an affected count
        // of 1; zero, a negative value or no row gives false.
        return await reader.ReadAsync() && reader.GetInt32(0) > 0;
    }


    // ======================================================
    // EDIT 
    // ======================================================
    public async Task<UserDTO> GetById(int id)
    {
        using var conn = new SqlConnection(_conn);
        using var cmd = new SqlCommand(
            "SELECT Id, Department, Section, Role, Username, Status, DateTime, Email, Telephone FROM Users WHERE Id = @Id",
            conn
        );

        // The id is passed as a parameter rather than built into the SQL text.
        cmd.Parameters.AddWithValue("@Id", id);

        await conn.OpenAsync();

        using var reader = await cmd.ExecuteReaderAsync();

        // Only the first matching row is read; null is returned when no user has that id.
        if (await reader.ReadAsync())
        {
            return new UserDTO
            {
                Id = reader.GetInt32(0),
                Department = reader.IsDBNull(1) ? null : reader.GetString(1),
                Section = reader.IsDBNull(2) ? null : reader.GetString(2),
                Role = reader.IsDBNull(3) ? null : reader.GetString(3),
                Username = reader.IsDBNull(4) ? null : reader.GetString(4),
                Status = reader.IsDBNull(5) ? null : reader.GetString(5),
                DateTime = reader.GetDateTime(6),
                Email = reader.IsDBNull(7) ? null : reader.GetString(7),
                Telephone = reader.IsDBNull(8) ? null : reader.GetString(8)
            };
        }

        return null;
    }



    // ======================================================
    // UPDATE
    // ======================================================


    public async Task<bool> Update(UserDTO user)
    {
        using var conn = new SqlConnection(_conn);
        // Every listed column is overwritten from the DTO, so a null property clears that column
        // instead of keeping its old value; DateTime is not changed.
        using var cmd = new SqlCommand(@"
            UPDATE Users
            SET Department = @Department, Section = @Section, Role = @Role, Username = @Username, Status = @Status, Email = @Email, Telephone = @Telephone
            WHERE Id = @Id", conn);

        cmd.Parameters.AddWithValue("@Id", user.Id);
        // A C# null is turned into DBNull.Value so the column is written as SQL NULL.
        cmd.Parameters.AddWithValue("@Department", (object?)user.Department ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@Section", (object?)user.Section ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@Role", (object?)user.Role ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@Username", (object?)user.Username ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@Status", (object?)user.Status ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@Email", (object?)user.Email ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@Telephone", (object?)user.Telephone ?? DBNull.Value);

        await conn.OpenAsync();

        int rows = await cmd.ExecuteNonQueryAsync();
        // True when at least one row changed; an unknown id gives false.
        return rows > 0;
    }





}
