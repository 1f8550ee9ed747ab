/*
 * Stores and reads optional-subject configuration and student enrollments through SQL Server
 * stored procedures. Each public method opens its own connection from the configured connection
 * string, runs one procedure, and disposes the command and connection when it returns, so calls
 * share no connection state. Write methods send lists either as a table-valued parameter or as a
 * comma-joined string. Read methods turn every result row into a DTO through a reflection mapper
 * that matches column names to property names. Database exceptions are not caught outside the
 * mapper and reach the caller.
 */
using Microsoft.Data.SqlClient;
using DalmeTor.DTOs.Assessment;
using System.Data;
using System.Reflection;

namespace DalmeTor.Repositories.Assessment
{
    public class OptionalSubjectsRepositorySP : IOptionalSubjectsRepository
    {
        private readonly string _connectionString;
        private readonly ILogger<OptionalSubjectsRepositorySP> _logger;

        public OptionalSubjectsRepositorySP(ILogger<OptionalSubjectsRepositorySP> logger, IConfiguration configuration)
        {
            _logger = logger;
            // A missing connection string fails here, when the repository is constructed, rather
            // than at the first query.
            _connectionString = configuration.GetConnectionString("LocalConnection") ?? throw new InvalidOperationException("LocalConnection not found.");
        }

        public async Task<bool> ConfigureClassSubjectsAsync(ClassSubjectConfigDTO config)
        {
            using SqlConnection conn = new SqlConnection(_connectionString);
            using SqlCommand cmd = new SqlCommand("asst_ConfigureClassSubjects", conn)
            {
                CommandType = CommandType.StoredProcedure
            };

            // SqlClient sends a DataTable to a table-valued parameter by column position, so these
            // six columns must keep the order and types of dbo.ClassSubjectConfigTVP.
            var table = new DataTable();
            table.Columns.Add("AcademicYear", typeof(string));
            table.Columns.Add("Term", typeof(string));
            table.Columns.Add("Class", typeof(string));
            table.Columns.Add("SubjectCode", typeof(string));
            table.Columns.Add("IsCompulsory", typeof(bool));
            table.Columns.Add("MaxStudents", typeof(int));

            foreach (var s in config.Subjects)
            {
                // The class-level year, term and class are repeated on every row, and null strings
                // become empty strings. For example, two subjects give two rows that share the
                // same year, term and class. An empty Subjects list sends an empty table.
                table.Rows.Add(
                    config.AcademicYear ?? "",
                    config.Term ?? "",
                    config.Class ?? "",
                    s.SubjectCode ?? "",
                    s.IsCompulsory,
                    s.MaxStudents.HasValue ? s.MaxStudents.Value : (object)DBNull.Value
                );
            }

            var p = cmd.Parameters.AddWithValue("@Subjects", table);
            // Both Structured and TypeName are needed for the DataTable to go to the server as a
            // table-valued parameter.
            p.SqlDbType = SqlDbType.Structured;
            p.TypeName = "dbo.ClassSubjectConfigTVP";

            await conn.OpenAsync();
            await cmd.ExecuteNonQueryAsync();
            // This always returns true when it returns at all, because a failure surfaces as an
            // exception instead.
            return true;
        }

        public async Task<bool> ManageStudentEnrollmentAsync(EnrollmentRequestDTO request)
        {
            using SqlConnection conn = new SqlConnection(_connectionString);
            using SqlCommand cmd = new SqlCommand("asst_ManageStudentOptionalSubjects", conn)
            {
                CommandType = CommandType.StoredProcedure
            };

            // For example, ["S1","S2"] becomes "S1,S2". A null or empty list becomes DBNull, not
            // an empty string.
            string? studentNumbersCsv = request.StudentNumbers != null && request.StudentNumbers.Any()
                ? string.Join(",", request.StudentNumbers)
                : null;

            cmd.Parameters.AddWithValue("@AcademicYear", request.AcademicYear);
            cmd.Parameters.AddWithValue("@Term", request.Term);
            cmd.Parameters.AddWithValue("@Class", request.Class);
            cmd.Parameters.AddWithValue("@SubjectCode", request.SubjectCode);
            cmd.Parameters.AddWithValue("@Action", request.Action);
            cmd.Parameters.AddWithValue("@StudentNumbers", (object?)studentNumbersCsv ?? DBNull.Value);

            await conn.OpenAsync();
            int rows = await cmd.ExecuteNonQueryAsync();
            // ExecuteNonQueryAsync returns -1 when no affected-row count is reported, for example
            // under SET NOCOUNT ON, and this method then returns false. Zero affected rows still
            // returns true.
            return rows >= 0;
        }

        public async Task<bool> SaveStudentOptionalSubjectsAsync(int studentTermId, List<string> subjectCodes)
        {
            using SqlConnection conn = new SqlConnection(_connectionString);
            using SqlCommand cmd = new SqlCommand("asst_SaveStudentOptionalSubjects", conn)
            {
                CommandType = CommandType.StoredProcedure
            };

            // An empty or null list sends an empty string here, whereas
            // ManageStudentEnrollmentAsync sends NULL.
            string csv = subjectCodes != null && subjectCodes.Any() ? string.Join(",", subjectCodes) : "";

            cmd.Parameters.AddWithValue("@StudentTermId", studentTermId);
            cmd.Parameters.AddWithValue("@SubjectCodes", csv);

            await conn.OpenAsync();
            await cmd.ExecuteNonQueryAsync();
            return true;
        }

        public async Task<List<ClassSubjectDTO>> GetClassSubjectsAsync(string academicYear, string term, string @class)
        {
            using SqlConnection conn = new SqlConnection(_connectionString);
            using SqlCommand cmd = new SqlCommand("asst_GetClassSubjects", conn)
            {
                CommandType = CommandType.StoredProcedure
            };

            cmd.Parameters.AddWithValue("@AcademicYear", academicYear);
            cmd.Parameters.AddWithValue("@Term", term);
            cmd.Parameters.AddWithValue("@Class", @class);

            await conn.OpenAsync();
            var list = new List<ClassSubjectDTO>();
            // The reader is declared after the connection, so it is disposed first, while the
            // connection is still open.
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                list.Add(MapReaderTo<ClassSubjectDTO>(reader));
            }
            return list;
        }

        public async Task<List<StudentEnrollmentDTO>> LoadOptionalSubjectsEntryAsync(string academicYear, string term, string @class)
        {
            using SqlConnection conn = new SqlConnection(_connectionString);
            using SqlCommand cmd = new SqlCommand("asst_LoadOptionalSubjectsEntry", conn)
            {
                CommandType = CommandType.StoredProcedure
            };

            cmd.Parameters.AddWithValue("@AcademicYear", academicYear);
            cmd.Parameters.AddWithValue("@Term", term);
            cmd.Parameters.AddWithValue("@Class", @class);

            await conn.OpenAsync();
            var list = new List<StudentEnrollmentDTO>();
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                list.Add(MapReaderTo<StudentEnrollmentDTO>(reader));
            }
            return list;
        }

        public async Task<List<AvailableOptionalSubjectDTO>> GetAvailableOptionalSubjectsAsync(int studentTermId, string @class)
        {
            using SqlConnection conn = new SqlConnection(_connectionString);
            using SqlCommand cmd = new SqlCommand("asst_GetAvailableOptionalSubjects", conn)
            {
                CommandType = CommandType.StoredProcedure
            };

            cmd.Parameters.AddWithValue("@StudentTermId", studentTermId);
            cmd.Parameters.AddWithValue("@Class", @class);

            await conn.OpenAsync();
            var list = new List<AvailableOptionalSubjectDTO>();
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                list.Add(MapReaderTo<AvailableOptionalSubjectDTO>(reader));
            }
            return list;
        }

        /// <summary>
        /// The mapper fills each public property of T from the result column with the same name.
        /// Any property it cannot fill keeps its default value.
        /// </summary>
        private static T MapReaderTo<T>(SqlDataReader reader)
        {
            // T needs a public parameterless constructor. This call is outside the try, so a
            // failure here escapes to the caller.
            var item = Activator.CreateInstance<T>();
            var properties = typeof(T).GetProperties();
            foreach (var prop in properties)
            {
                try
                {
                    // GetOrdinal throws when no column has this name. The catch below absorbs
                    // that, and it equally absorbs conversion failures and read-only properties.
                    int ordinal = reader.GetOrdinal(prop.Name);
                    // A NULL column leaves the property at its default, such as null or 0.
                    if (!reader.IsDBNull(ordinal))
                    {
                        object val = reader.GetValue(ordinal);
                        // A nullable property is converted to its underlying type. For example, an
                        // int? property converts the column value with Convert.ChangeType(val,
                        // typeof(int)), which Convert.ChangeType cannot do for Nullable<int>
                        // directly.
                        Type targetType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                        prop.SetValue(item, Convert.ChangeType(val, targetType));
                    }
                }
                catch
                {
                    // Ignore missing SQL columns matching DTO fields
                }
            }
            return item;
        }
    }
}
