/*
 * Serves student master records: paging through students runs a stored procedure directly over its
 * own SQL connection, while lookups, deletes, creation, updates and number generation go through
 * the injected repository. Lookup, delete, create and update calls first trim and upper-case the
 * student number, so " ab12 " and "AB12" reach the repository as the same key. Updates confirm the
 * student exists before upserting. New inserts require first and last names and fill in a missing
 * entry date.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using DalmeTor.DTOs.Master;
using DalmeTor.Repositories.Basic;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Data;

namespace DalmeTor.Services.Master
{
    public class StudentMasterService : IStudentMasterService
    {
        private readonly IStudentMasterRepository _repository;
        private readonly ILogger<StudentMasterService> _logger;
        /// <summary>
        /// Read once at construction and reused to open a fresh connection for each paging call.
        /// </summary>
        private readonly string _connectionString;

        public StudentMasterService(
            IStudentMasterRepository repository,
            ILogger<StudentMasterService> logger,
            IConfiguration configuration)
        {
            _repository = repository;
            _logger = logger;

            // A missing "LocalConnection" entry makes construction itself fail, rather than the
            // first query.
            _connectionString = configuration.GetConnectionString("LocalConnection")
                ?? throw new InvalidOperationException("LocalConnection not found");
        }

        /// <summary>
        /// Null arguments are sent as DBNull, because a parameter added with a plain null value is
        /// not sent to SQL Server at all.
        /// </summary>
        public async Task<IEnumerable<StudentMasterDTOs>> LoadStudentsFastAsync(
            int? lastStudentId,
            int pageSize,
            string? search,
            string? status)
        {
            await using var conn = new SqlConnection(_connectionString);
            // Timeout is 300 seconds, five minutes, instead of the default 30.
            await using var cmd = new SqlCommand("asst_LoadStudentMasterFast", conn)
            {
                CommandType = CommandType.StoredProcedure,
                CommandTimeout = 300
            };

            // Add parameters
            cmd.Parameters.AddWithValue("@LastStudentId", lastStudentId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@PageSize", pageSize);
            cmd.Parameters.AddWithValue("@Search", search ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@Status", status ?? (object)DBNull.Value);

            await conn.OpenAsync();

            var students = new List<StudentMasterDTOs>();
            await using var reader = await cmd.ExecuteReaderAsync();

            // The four columns read through typed getters throw if the procedure returns NULL for
            // them. Dates use "as DateTime?", so a NULL date becomes null.
            while (await reader.ReadAsync())
            {
                students.Add(new StudentMasterDTOs
                {
                    RowNum = Convert.ToInt64(reader["RowNum"]),
                    StudentId = reader.GetInt32(reader.GetOrdinal("StudentId")),
                    StudentNumber = reader.GetString(reader.GetOrdinal("StudentNumber")),
                    FirstName = reader.GetString(reader.GetOrdinal("FirstName")),
                    LastName = reader.GetString(reader.GetOrdinal("LastName")),
                    OtherName = reader["OtherName"]?.ToString(),
                    Gender = reader["Gender"]?.ToString(),
                    DefaultClass = reader["DefaultClass"]?.ToString(),
                    DefaultStream = reader["DefaultStream"]?.ToString(),
                    DefaultSection = reader["DefaultSection"]?.ToString(),
                    DefaultHouse = reader["DefaultHouse"]?.ToString(),
                    Category = reader["Category"]?.ToString(),
                    EntryDate = reader["EntryDate"] as DateTime?,
                    ModifiedDate = reader["ModifiedDate"] as DateTime?,
                    LIN = reader["LIN"]?.ToString(),
                    PaymentCode = reader["PaymentCode"]?.ToString(),
                    Status = reader["Status"]?.ToString()
                });
            }

            // The whole page is buffered in a list, so the reader and connection are disposed
            // before the caller sees any rows.
            return students;
        }

        public async Task<StudentMasterDTOs?> GetStudentByNumberAsync(string studentNumber)
        {
            var normalized = NormalizeStudentNumber(studentNumber);
            return await _repository.GetStudentByNumberAsync(normalized);
        }

        public async Task<bool> DeleteStudentAsync(string studentNumber)
        {
            var normalized = NormalizeStudentNumber(studentNumber);
            var deleted = await _repository.DeleteStudentAsync(normalized);
            if (deleted)
            {
                // Logged only when the repository reports a deletion; a false result is returned
                // without logging.
                _logger.LogInformation("Deleted student {StudentNumber}", normalized);
            }
            return deleted;
        }

        public async Task<string> GetNextStudentNumberAsync()
        {
            return await _repository.GetNextStudentNumberAsync();
        }

        public async Task<StudentMasterDTOs> CreateStudentAsync(StudentCreateDTO dto)
        {
            // The number is stored in the same normalized form that the lookups use.
            if (dto.StudentNumber != null)
                dto.StudentNumber = NormalizeStudentNumber(dto.StudentNumber);
            // Creation and update share this upsert, so which one happens depends on the
            // repository matching the number.
            return await _repository.UpsertStudentMasterAsync(dto);
        }

        public async Task<StudentMasterDTOs> UpdateStudentAsync(string studentNumber, StudentCreateDTO dto)
        {
            var normalized = NormalizeStudentNumber(studentNumber);

            // Verify student exists
            var existing = await _repository.GetStudentByNumberAsync(normalized);
            if (existing == null)
            {
                // For a route value of " ab12 " the check uses "AB12", but the message quotes the
                // text as received.
                throw new KeyNotFoundException($"Student {studentNumber} not found");
            }

            // Force student number to match route
            dto.StudentNumber = normalized;
            // Overwriting the body's number means the upsert can only touch the student named in
            // the route.
            return await _repository.UpsertStudentMasterAsync(dto);
        }
        public async Task<StudentMasterDTOs> InsertNewStudentAsync(StudentCreateDTO dto)
        {
            if (string.IsNullOrWhiteSpace(dto.FirstName))
                throw new ArgumentException("FirstName is required");
            if (string.IsNullOrWhiteSpace(dto.LastName))
                throw new ArgumentException("LastName is required");

            // Set default Entry Date if not provided
            dto.EntryDate ??= DateTime.Now;

            return await _repository.InsertNewStudentAsync(dto);
        }

        private static string NormalizeStudentNumber(string studentNumber)
        {
            // Null becomes an empty string instead of throwing, and " ab12 " becomes "AB12".
            return (studentNumber ?? string.Empty).Trim().ToUpperInvariant();
        }
    }
}
