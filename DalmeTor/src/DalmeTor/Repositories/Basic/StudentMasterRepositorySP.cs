/*
 * Reads and writes student master records and per-term enrolments by calling SQL Server stored
 * procedures through ADO.NET, one procedure per method. Each method opens its own SqlConnection
 * from the connection string read once in the constructor and binds parameters by name. It
 * disposes the connection, the command and any reader when the method returns. Optional values go
 * to the database as DBNull, and result rows are mapped by column name into DTOs. The upsert
 * reuses the single-student lookup to return the saved row, so both rely on the student number as
 * the key.
 */
using Microsoft.Data.SqlClient;
using DalmeTor.Data;
using DalmeTor.DTOs.Assessment;
using DalmeTor.DTOs.Master;
using System.Data;

namespace DalmeTor.Repositories.Basic
{
    /// <summary>
    /// Holds no per-call state; its fields are set once in the constructor, and every method
    /// creates and disposes its own connection, command and reader.
    /// </summary>
    public class StudentMasterRepositorySP : IStudentMasterRepository
    {
        private readonly SchoolDbContext _context;
        private readonly ILogger<StudentMasterRepositorySP> _logger;
        /// <summary>
        /// Every method builds a fresh SqlConnection from this string and relies on SqlClient's
        /// connection pooling rather than sharing one open connection.
        /// </summary>
        private readonly string _connectionString;

        public StudentMasterRepositorySP(
            SchoolDbContext context,
            ILogger<StudentMasterRepositorySP> logger,
            IConfiguration configuration)
        {
            _context = context;
            _logger = logger;
            // A missing LocalConnection entry fails here, when the repository is constructed,
            // instead of at the first query.
            _connectionString = configuration.GetConnectionString("LocalConnection")
                ?? throw new InvalidOperationException("LocalConnection not found in configuration.");
        }

        /// <summary>
        /// Returns one batch of student rows from asst_LoadStudentMasterFast. lastStudentId, search
        /// and status are sent as SQL NULL when null, and pageSize is sent unchanged; which rows
        /// come back, and in what order, is decided by the procedure. RowNum is counted from 1
        /// within this call, so the first row of a second batch is numbered 1 again, not pageSize +
        /// 1. An empty result gives an empty list, not null.
        /// </summary>
        public async Task<IEnumerable<StudentMasterDTOs>> LoadStudentsFastAsync(
            int? lastStudentId, int pageSize, string? search, string? status)
        {
            using var conn = new SqlConnection(_connectionString);
            // The other commands in this class keep SqlClient's default 30-second timeout; only
            // this one is raised.
            using var cmd = new SqlCommand("asst_LoadStudentMasterFast", conn)
            {
                CommandType = CommandType.StoredProcedure,
                CommandTimeout = 60 // seconds — prevents premature timeout
            };

            cmd.Parameters.AddWithValue("@LastStudentId", (object?)lastStudentId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@PageSize", pageSize);
            cmd.Parameters.AddWithValue("@Search", (object?)search ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Status", (object?)status ?? DBNull.Value);

            await conn.OpenAsync();
            // Using declarations are disposed in reverse order at the end of the method, so the
            // reader closes before its connection.
            using var reader = await cmd.ExecuteReaderAsync();

            var students = new List<StudentMasterDTOs>();
            int rowNum = 0;
            while (await reader.ReadAsync())
            {
                rowNum++;
                // Required text columns use 'as string', which yields null for DBNull, and then
                // fall back to an empty string. The optional columns use ?.ToString(), and
                // DBNull.Value.ToString() is an empty string. So a NULL OtherName arrives here as
                // "", while GetStudentByNumberAsync returns null for the same value. StudentId is
                // read with GetInt32, which throws if the column is NULL or not an int.
                students.Add(new StudentMasterDTOs
                {
                    RowNum = rowNum,
                    StudentId = reader.GetInt32(reader.GetOrdinal("StudentId")),
                    StudentNumber = reader["StudentNumber"] as string ?? string.Empty,
                    FirstName = reader["FirstName"] as string ?? string.Empty,
                    LastName = reader["LastName"] as string ?? string.Empty,
                    OtherName = reader["OtherName"]?.ToString(),
                    Gender = reader["Gender"]?.ToString(),
                    DefaultClass = reader["DefaultClass"]?.ToString(),
                    DefaultStream = reader["DefaultStream"]?.ToString(),
                    DefaultSection = reader["DefaultSection"]?.ToString(),
                    DefaultHouse = reader["DefaultHouse"]?.ToString(),
                    Category = reader["Category"]?.ToString(),
                    LIN = reader["LIN"]?.ToString(),
                    PaymentCode = reader["PaymentCode"]?.ToString(),
                    EntryDate = reader["EntryDate"] as DateTime?,
                    Status = reader["Status"]?.ToString()
                });
            }

            // Written at Debug level, so the count appears only when that level is enabled for
            // this logger category.
            _logger.LogDebug("Loaded {Count} students with LastStudentId={LastStudentId}, PageSize={PageSize}",
                students.Count, lastStudentId, pageSize);

            return students;
        }

        /// <summary>
        /// Sends the fields of dto to asst_UpsertStudentMaster, then reads the row back by
        /// StudentNumber so the caller gets values held by the database, such as StudentId and
        /// EntryDate. EntryDate is not sent. StudentNumber, FirstName and LastName are passed as
        /// given, and the other optional strings become SQL NULL when null.
        /// </summary>
        public async Task<StudentMasterDTOs> UpsertStudentMasterAsync(StudentCreateDTO dto)
        {
            using var conn = new SqlConnection(_connectionString);
            using var cmd = new SqlCommand("asst_UpsertStudentMaster", conn);
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.AddWithValue("@StudentNumber", dto.StudentNumber);
            cmd.Parameters.AddWithValue("@FirstName", dto.FirstName);
            cmd.Parameters.AddWithValue("@LastName", dto.LastName);
            cmd.Parameters.AddWithValue("@OtherName", (object?)dto.OtherName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Gender", (object?)dto.Gender ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@DefaultClass", (object?)dto.DefaultClass ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@DefaultStream", (object?)dto.DefaultStream ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@DefaultSection", (object?)dto.DefaultSection ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@DefaultHouse", (object?)dto.DefaultHouse ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@LIN", (object?)dto.LIN ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@PaymentCode", (object?)dto.PaymentCode ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Category", (object?)dto.Category ?? DBNull.Value);
            // A null Status is sent as the string ACTIVE rather than SQL NULL.
            cmd.Parameters.AddWithValue("@Status", dto.Status ?? "ACTIVE");

            await conn.OpenAsync();
            // The affected-row count is ignored; success is judged only by whether the follow-up
            // lookup finds the student.
            await cmd.ExecuteNonQueryAsync();

            // Return the upserted record
            var result = await GetStudentByNumberAsync(dto.StudentNumber);
            // The lookup opens a second connection while conn is still open, because conn is
            // disposed only when this method returns. A null result becomes an
            // InvalidOperationException that names the student number.
            return result
                ?? throw new InvalidOperationException("Failed to retrieve student after upsert: " + dto.StudentNumber);
        }

        /// <summary>
        /// Returns true when asst_DeleteStudent reports at least one affected row.
        /// ExecuteNonQueryAsync returns -1 when the procedure reports no count, and that also gives
        /// false, so the result depends on how the procedure reports rows.
        /// </summary>
        public async Task<bool> DeleteStudentAsync(string studentNumber)
        {
            using var conn = new SqlConnection(_connectionString);
            using var cmd = new SqlCommand("asst_DeleteStudent", conn);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@StudentNumber", studentNumber);

            await conn.OpenAsync();
            int rowsAffected = await cmd.ExecuteNonQueryAsync();
            // Logged at Information level even when the count is zero or negative, so unsuccessful
            // deletes are recorded as well.
            _logger.LogInformation("Deleted student with number {StudentNumber}, RowsAffected: {RowsAffected}",
                studentNumber, rowsAffected);
            return rowsAffected > 0;
        }

        /// <summary>
        /// Reads only the first row that asst_GetStudentByNumber returns, and returns null when
        /// there is none. Optional columns use 'as string', so a NULL value stays null here. RowNum
        /// is not set and keeps the DTO's default.
        /// </summary>
        public async Task<StudentMasterDTOs?> GetStudentByNumberAsync(string studentNumber)
        {
            using var connection = new SqlConnection(_connectionString);
            // The connection is opened before the command is built here; the order does not matter
            // as long as it is open before ExecuteReaderAsync.
            await connection.OpenAsync();

            using var command = new SqlCommand("asst_GetStudentByNumber", connection);
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.AddWithValue("@StudentNumber", studentNumber);

            using var reader = await command.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                return new StudentMasterDTOs
                {
                    StudentId = reader.GetInt32(reader.GetOrdinal("StudentId")),
                    StudentNumber = reader["StudentNumber"] as string ?? string.Empty,
                    FirstName = reader["FirstName"] as string ?? string.Empty,
                    LastName = reader["LastName"] as string ?? string.Empty,
                    OtherName = reader["OtherName"] as string,
                    Gender = reader["Gender"] as string,
                    DefaultClass = reader["DefaultClass"] as string,
                    DefaultStream = reader["DefaultStream"] as string,
                    DefaultSection = reader["DefaultSection"] as string,
                    DefaultHouse = reader["DefaultHouse"] as string,
                    EntryDate = reader["EntryDate"] as DateTime?,
                    LIN = reader["LIN"] as string,
                    PaymentCode = reader["PaymentCode"] as string,
                    Status = reader["Status"] as string,
                    Category = reader["Category"] as string
                };
            }
            return null;
        }

        /// <summary>
        /// Returns the NextStudentNumber column of the first row from asst_GetNextStudentNumber as
        /// text, whatever its SQL type. A result with no row throws InvalidOperationException.
        /// </summary>
        public async Task<string> GetNextStudentNumberAsync()
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            using var command = new SqlCommand("asst_GetNextStudentNumber", connection);
            command.CommandType = CommandType.StoredProcedure;

            using var reader = await command.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                return reader["NextStudentNumber"].ToString()
                    ?? throw new InvalidOperationException("Failed to generate student number.");
            }
            throw new InvalidOperationException("Failed to generate student number.");
        }

        /// <summary>
        /// Enrols students in a term through asst_AddStudentsToTerm. AcademicYear, Term and Class
        /// are sent as given, while Stream and StudentNumber go as SQL NULL when null, and the
        /// procedure decides what a NULL student number selects. The return value follows the same
        /// row-count rule as DeleteStudentAsync.
        /// </summary>
        public async Task<bool> AddStudentToTermAsync(StudentTermCreateDTO termInfo)
        {
            using var conn = new SqlConnection(_connectionString);
            using var cmd = new SqlCommand("asst_AddStudentsToTerm", conn);
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.AddWithValue("@AcademicYear", termInfo.AcademicYear);
            cmd.Parameters.AddWithValue("@Term", termInfo.Term);
            cmd.Parameters.AddWithValue("@Class", termInfo.Class);
            cmd.Parameters.AddWithValue("@Stream", (object?)termInfo.Stream ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@StudentNumber", (object?)termInfo.StudentNumber ?? DBNull.Value);

            await conn.OpenAsync();
            int rowsAffected = await cmd.ExecuteNonQueryAsync();
            return rowsAffected > 0;
        }

        /// <summary>
        /// Removes one student's enrolment for the given year, term and class. All four values are
        /// sent unchanged, and the return value follows the row-count rule of DeleteStudentAsync.
        /// </summary>
        public async Task<bool> ExcludeStudentFromTermAsync(string studentNumber, string academicYear, string term, string className)
        {
            using var conn = new SqlConnection(_connectionString);
            using var cmd = new SqlCommand("asst_ExcludeStudentFromTerm", conn);
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.AddWithValue("@StudentNumber", studentNumber);
            cmd.Parameters.AddWithValue("@AcademicYear", academicYear);
            cmd.Parameters.AddWithValue("@Term", term);
            cmd.Parameters.AddWithValue("@Class", className);

            await conn.OpenAsync();
            int rowsAffected = await cmd.ExecuteNonQueryAsync();
            return rowsAffected > 0;
        }

        /// <summary>
        /// Updates the term enrolment row identified by studentTermId. Each null argument is sent
        /// as SQL NULL, and whether that clears the column or keeps its value is left to the
        /// procedure.
        /// </summary>
        public async Task<bool> UpdateStudentTermInfoAsync(int studentTermId, string? stream, string? residence, string? house)
        {
            using var conn = new SqlConnection(_connectionString);
            using var cmd = new SqlCommand("asst_UpdateStudentTermInfo", conn);
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.AddWithValue("@StudentTermId", studentTermId);
            cmd.Parameters.AddWithValue("@Stream", (object?)stream ?? DBNull.Value);
            // The residence argument is bound to the @Section parameter, so callers pass the
            // section value under the name residence.
            cmd.Parameters.AddWithValue("@Section", (object?)residence ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@House", (object?)house ?? DBNull.Value);

            await conn.OpenAsync();
            int rowsAffected = await cmd.ExecuteNonQueryAsync();
            return rowsAffected > 0;
        }

        /// <summary>
        /// Returns the number and names of the students that asst_GetStudentsNotInTerm selects for
        /// the given year and term, as a list that may be empty. DBNull already converts to ""
        /// through ToString(), so the ?? fallback matters only if the indexer returns null.
        /// </summary>
        public async Task<IEnumerable<StudentDTO>> GetStudentsNotInTermAsync(string academicYear, string term)
        {
            using var conn = new SqlConnection(_connectionString);
            using var cmd = new SqlCommand("asst_GetStudentsNotInTerm", conn);
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.AddWithValue("@AcademicYear", academicYear);
            cmd.Parameters.AddWithValue("@Term", term);

            await conn.OpenAsync();
            using var reader = await cmd.ExecuteReaderAsync();

            var results = new List<StudentDTO>();
            while (await reader.ReadAsync())
            {
                results.Add(new StudentDTO
                {
                    StudentNumber = reader["StudentNumber"]?.ToString() ?? string.Empty,
                    FirstName = reader["FirstName"]?.ToString() ?? string.Empty,
                    LastName = reader["LastName"]?.ToString() ?? string.Empty
                });
            }

            return results;
        }

        /// <summary>
        /// Creates a student through asst_InsertNewStudent and maps the first row of its result
        /// set. No StudentNumber or Status is sent, so the returned row is the only place the
        /// caller learns them. Unlike the upsert, EntryDate is sent here, as SQL NULL when null.
        /// </summary>
        public async Task<StudentMasterDTOs> InsertNewStudentAsync(StudentCreateDTO dto)
        {
            using var conn = new SqlConnection(_connectionString);
            using var cmd = new SqlCommand("asst_InsertNewStudent", conn);
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.AddWithValue("@FirstName", (object?)dto.FirstName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@LastName", (object?)dto.LastName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@OtherName", (object?)dto.OtherName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Gender", (object?)dto.Gender ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@DefaultClass", (object?)dto.DefaultClass ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@DefaultStream", (object?)dto.DefaultStream ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@DefaultSection", (object?)dto.DefaultSection ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@DefaultHouse", (object?)dto.DefaultHouse ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Category", (object?)dto.Category ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@EntryDate", (object?)dto.EntryDate ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@LIN", (object?)dto.LIN ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@PaymentCode", (object?)dto.PaymentCode ?? DBNull.Value);

            await conn.OpenAsync();
            using var reader = await cmd.ExecuteReaderAsync();

            // Only the first row is mapped. If the procedure returns no rows, the method throws
            // instead of returning null, so its result is never null.
            if (await reader.ReadAsync())
            {
                return new StudentMasterDTOs
                {
                    StudentId = reader.GetInt32(reader.GetOrdinal("StudentId")),
                    StudentNumber = reader["StudentNumber"] as string ?? string.Empty,
                    FirstName = reader["FirstName"] as string ?? string.Empty,
                    LastName = reader["LastName"] as string ?? string.Empty,
                    OtherName = reader["OtherName"] as string,
                    Gender = reader["Gender"] as string,
                    DefaultClass = reader["DefaultClass"] as string,
                    DefaultStream = reader["DefaultStream"] as string,
                    DefaultSection = reader["DefaultSection"] as string,
                    DefaultHouse = reader["DefaultHouse"] as string,
                    EntryDate = reader["EntryDate"] as DateTime?,
                    LIN = reader["LIN"] as string,
                    PaymentCode = reader["PaymentCode"] as string,
                    Status = reader["Status"] as string,
                    Category = reader["Category"] as string
                };
            }

            throw new InvalidOperationException("Failed to insert new student");
        }
    }
}
