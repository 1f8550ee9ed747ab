/*
 * Reads student rows from stored procedures over the EF Core context's own connection and turns
 * each row into a photo grid item with a display name, an expected photo file name and a folder
 * path. All three query methods follow the same pattern: open the connection if it is closed, run
 * one procedure, read every row into memory, then close the connection in finally. Both grid
 * queries build file names and folders through ComputePhotoFileName and ComputePhotoDirectory, so
 * their results match. The grouped query buckets rows in memory, and the filter options come from
 * a single procedure that returns several result sets read in order.
 */
using PelnoNo.Data;
using PelnoNo.DTOs.Master;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace PelnoNo.Services.Master
{
    /// <summary>
    /// Builds photo grid rows and the expected photo path and file name for each student. Paths
    /// come from the "PhotoSettings" section, with built-in defaults for each missing key.
    /// </summary>
    public class StudentPhotoService : IStudentPhotoService
    {
        private readonly SchoolDbContext _context;
        private readonly IConfiguration _configuration;
        private readonly ILogger<StudentPhotoService> _logger;
        private readonly string _photoBasePath;
        private readonly string _classFolder;
        private readonly string _streamFolder;
        private readonly string _defaultImage;
        private readonly string[] _supportedExtensions;

        /// <summary>
        /// Settings are read once here and copied into fields, so a configuration change after
        /// construction is not seen by an existing instance.
        /// </summary>
        public StudentPhotoService(
            SchoolDbContext context,
            IConfiguration configuration,
            ILogger<StudentPhotoService> logger)
        {
            _context = context;
            _configuration = configuration;
            _logger = logger;

            var photoSettings = _configuration.GetSection("PhotoSettings");
            // The ?? only replaces a missing key (null); a key that is present but set to an empty
            // string keeps that empty value, so an empty BasePath makes the photo directories
            // relative.
            _photoBasePath = photoSettings["BasePath"] ?? @"D:\SCHOOLEASY_PHOTOS";
            _classFolder = photoSettings["ClassFolder"] ?? "CLASS";
            _streamFolder = photoSettings["StreamFolder"] ?? "STREAM";
            _defaultImage = photoSettings["DefaultImage"] ?? "default.png";
            // Entries are split on commas without trimming, so ".jpg, .png" yields " .png" with a
            // leading space.
            _supportedExtensions = photoSettings["SupportedExtensions"]?.Split(',', StringSplitOptions.RemoveEmptyEntries)
                                   ?? new[] { ".jpg", ".jpeg", ".png" };
        }

        /// <summary>
        /// Paging, search, status, academic year, term, class, stream and category filter the rows.
        /// </summary>
        public async Task<IEnumerable<StudentPhotoGridItemDTO>> GetStudentsWithPhotoInfoAsync(
            int? lastStudentId = null,
            int pageSize = 50,
            string? search = null,
            string? status = null,
            string? academicYear = null,
            string? term = null,
            string? className = null,
            string? stream = null,
            string? category = null)
        {
            // Uses the DbContext's own connection and closes it in finally, so rows must be fully
            // read before returning.
            var connection = _context.Database.GetDbConnection();

            // The connection is opened only when it is closed, but the finally block closes it
            // whenever it is open, so a connection that was already open on entry is also closed
            // on exit.
            if (connection.State != ConnectionState.Open)
                await connection.OpenAsync();

            try
            {
                using var command = connection.CreateCommand();
                command.CommandText = "asst_LoadStudentMasterFast";
                command.CommandType = CommandType.StoredProcedure;

                // AddParameter already maps null to DBNull, so the explicit DBNull here gives the
                // same result as passing null.
                AddParameter(command, "@LastStudentId", lastStudentId ?? (object)DBNull.Value);
                AddParameter(command, "@PageSize", pageSize);
                AddParameter(command, "@Search", search ?? (object)DBNull.Value);
                AddParameter(command, "@Status", status ?? (object)DBNull.Value);
                // The five extra filters are passed as null when not given and reach the procedure
                // as SQL NULL through AddParameter.
                AddParameter(command, "@AcademicYear", academicYear);
                AddParameter(command, "@Term", term);
                AddParameter(command, "@Class", className);
                AddParameter(command, "@Stream", stream);
                AddParameter(command, "@Category", category);

                var students = new List<StudentPhotoGridItemDTO>();

                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // For a NULL column the indexer returns DBNull.Value, whose ToString() is "",
                    // so NULL names come back as "" and the ?. and ?? never apply. OtherName is
                    // therefore "" rather than null for a NULL column, and the IsNullOrEmpty
                    // checks below treat both the same way.
                    var firstName = reader["FirstName"]?.ToString() ?? "";
                    var lastName = reader["LastName"]?.ToString() ?? "";
                    var otherName = reader["OtherName"]?.ToString();
                    var defaultClass = reader["DefaultClass"]?.ToString();
                    var defaultStream = reader["DefaultStream"]?.ToString();
                    var rowCategory = reader["Category"]?.ToString();

                    students.Add(new StudentPhotoGridItemDTO
                    {
                        StudentId = reader.GetInt32(reader.GetOrdinal("StudentId")),
                        StudentNumber = reader.GetString(reader.GetOrdinal("StudentNumber")),
                        FirstName = firstName,
                        LastName = lastName,
                        OtherNames = otherName,
                        Gender = reader["Gender"]?.ToString(),
                        DefaultClass = defaultClass,
                        DefaultStream = defaultStream,
                        DefaultHouse = reader["DefaultHouse"]?.ToString(),
                        Category = rowCategory,
                        FullName = $"{lastName} {firstName}{(string.IsNullOrEmpty(otherName) ? "" : " " + otherName)}",
                        PhotoFileName = ComputePhotoFileName(lastName, firstName, otherName),
                        PhotoDirectory = ComputePhotoDirectory(defaultClass ?? "", defaultStream)
                    });
                }

                return students;
            }
            finally
            {
                // The reader and command are using declarations scoped to the try block, so they
                // are disposed when it exits, before this close runs on both success and
                // exception.
                if (connection.State == ConnectionState.Open)
                    await connection.CloseAsync();
            }
        }
        /// <summary>
        /// Groups by academic year, term, class, stream and category.
        /// </summary>
        public async Task<IEnumerable<StudentPhotoGroupedDTO>> GetGroupedStudentPhotosAsync(
            string? academicYear = null,
            string? term = null,
            string? className = null,
            string? stream = null,
            string? category = null)
        {
            var connection = _context.Database.GetDbConnection();

            if (connection.State != ConnectionState.Open)
                await connection.OpenAsync();

            try
            {
                using var command = connection.CreateCommand();
                // This procedure returns different column names from the fast load (OtherNames,
                // Class, Stream, plus AcademicYear and Term), and there is no DefaultHouse, so
                // that property stays unset.
                command.CommandText = "enr_GetStudentsForPhotoGrid";
                command.CommandType = CommandType.StoredProcedure;

                AddParameter(command, "@AcademicYear", academicYear);
                AddParameter(command, "@Term", term);
                AddParameter(command, "@Class", className);
                AddParameter(command, "@Stream", stream);
                AddParameter(command, "@Category", category);
                // Search is always sent as DBNull, so this grid is never filtered by text.
                AddParameter(command, "@Search", null);

                // After reading, rows are grouped by an anonymous-type key that compares all five
                // values, so rows that agree on year, term, class, stream and category share a
                // group. Null year, term and class become "" in the output, but Stream and
                // Category stay as read. Groups are ordered by class descending, then stream, then
                // category, and the students in each group by last name, then first name.
                var students = new List<StudentPhotoGridItemDTO>();

                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var firstName = reader["FirstName"]?.ToString() ?? "";
                    var lastName = reader["LastName"]?.ToString() ?? "";
                    var otherNames = reader["OtherNames"]?.ToString();
                    var rowClass = reader["Class"]?.ToString();
                    var rowStream = reader["Stream"]?.ToString();
                    var rowCategory = reader["Category"]?.ToString();
                    var rowAcademicYear = reader["AcademicYear"]?.ToString();
                    var rowTerm = reader["Term"]?.ToString();

                    // AcademicYear and Term are filled only in this method because the grouping
                    // key needs them.
                    students.Add(new StudentPhotoGridItemDTO
                    {
                        StudentId = reader.GetInt32(reader.GetOrdinal("StudentId")),
                        StudentNumber = reader.GetString(reader.GetOrdinal("StudentNumber")),
                        FirstName = firstName,
                        LastName = lastName,
                        OtherNames = otherNames,
                        Gender = reader["Gender"]?.ToString(),
                        DefaultClass = rowClass,
                        DefaultStream = rowStream,
                        Category = rowCategory,
                        AcademicYear = rowAcademicYear,
                        Term = rowTerm,
                        FullName = $"{lastName} {firstName}{(string.IsNullOrEmpty(otherNames) ? "" : " " + otherNames)}",
                        PhotoFileName = ComputePhotoFileName(lastName, firstName, otherNames),
                        PhotoDirectory = ComputePhotoDirectory(rowClass ?? "", rowStream)
                    });
                }

                // The grouping is materialized from the list already read, so returning it lazily
                // after the connection closes is still fine.
                return students
                    .GroupBy(s => new
                    {
                        AcademicYear = s.AcademicYear,
                        Term = s.Term,
                        Class = s.DefaultClass,
                        Stream = s.DefaultStream,
                        Category = s.Category
                    })
                    .Select(g => new StudentPhotoGroupedDTO
                    {
                        AcademicYear = g.Key.AcademicYear ?? "",
                        Term = g.Key.Term ?? "",
                        Class = g.Key.Class ?? "",
                        Stream = g.Key.Stream,
                        Category = g.Key.Category,
                        Students = g.OrderBy(s => s.LastName).ThenBy(s => s.FirstName).ToList()
                    })
                    .OrderByDescending(g => g.Class)
                    .ThenBy(g => g.Stream)
                    .ThenBy(g => g.Category);
            }
            finally
            {
                // Same close rule as the other queries: the connection is closed even if it was
                // open on entry.
                if (connection.State == ConnectionState.Open)
                    await connection.CloseAsync();
            }
        }

        public async Task<PhotoGridFilterOptionsDTO> GetFilterOptionsAsync()
        {
            var connection = _context.Database.GetDbConnection();

            if (connection.State != ConnectionState.Open)
                await connection.OpenAsync();

            try
            {
                using var command = connection.CreateCommand();
                command.CommandText = "enr_GetPhotoGridFilterOptions";
                command.CommandType = CommandType.StoredProcedure;

                // The lists are filled through Add without being assigned here, so the DTO must
                // create them itself.
                var filterOptions = new PhotoGridFilterOptionsDTO();

                // Five result sets are expected in fixed order: years, terms, classes, streams,
                // categories. If fewer come back, the later lists stay empty. A NULL value throws
                // in GetString.
                using var reader = await command.ExecuteReaderAsync();

                // First result set: Academic Years
                while (await reader.ReadAsync())
                {
                    // Only column 0 of each row is read; any other columns in the result set are
                    // ignored.
                    filterOptions.AcademicYears.Add(reader.GetString(0));
                }

                // Second result set: Terms
                if (await reader.NextResultAsync())
                {
                    // If NextResultAsync returns false, this and every later set is skipped.
                    while (await reader.ReadAsync())
                    {
                        filterOptions.Terms.Add(reader.GetString(0));
                    }
                }

                // Third result set: Classes
                if (await reader.NextResultAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        filterOptions.Classes.Add(reader.GetString(0));
                    }
                }

                // Fourth result set: Streams
                if (await reader.NextResultAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        filterOptions.Streams.Add(reader.GetString(0));
                    }
                }

                // Fifth result set: Categories
                if (await reader.NextResultAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        filterOptions.Categories.Add(reader.GetString(0));
                    }
                }

                // The result may be partial: the sets that were returned are filled and the rest
                // stay empty.
                return filterOptions;
            }
            finally
            {
                if (connection.State == ConnectionState.Open)
                    await connection.CloseAsync();
            }
        }

        /// <summary>
        /// Null values become DBNull, so the procedure receives SQL NULL rather than an omitted
        /// parameter.
        /// </summary>
        private void AddParameter(DbCommand cmd, string name, object? value)
        {
            // No DbType or size is set, so the provider infers the parameter type from the value.
            var p = cmd.CreateParameter();
            p.ParameterName = name;
            p.Value = value ?? DBNull.Value;
            cmd.Parameters.Add(p);
        }

        /// <summary>
        /// BasePath\class\stream; an empty class or stream takes the ClassFolder or StreamFolder name.
        /// With the defaults, class "S2" and stream "EAST" this gives D:\SCHOOLEASY_PHOTOS\S2\EAST,
        /// and with no stream D:\SCHOOLEASY_PHOTOS\S2\STREAM.
        /// </summary>
        public string ComputePhotoDirectory(string className, string stream)
        {
            // Only null or empty counts as missing; a class made of spaces is used as a folder
            // name unchanged. Path.Combine discards the earlier parts when a later part is a
            // rooted path, so a class or stream value like that replaces the base path.
            var classFolder = string.IsNullOrEmpty(className) ? _classFolder : className;

            var directory = Path.Combine(_photoBasePath, classFolder);

            // The parameter is a non-nullable string, but callers pass stream values read as
            // string?; a null stream is handled here the same way as an empty one.
            if (!string.IsNullOrEmpty(stream))
            {
                directory = Path.Combine(directory, stream);
            }
            else
            {
                directory = Path.Combine(directory, _streamFolder);
            }

            return directory;
        }

        /// <summary>
        /// Upper-cased names joined by '+', surname first, with no extension. For example Okello,
        /// Jane, Mary gives "OKELLO+JANE+MARY", and with no other names it gives "OKELLO+JANE".
        /// </summary>
        public string ComputePhotoFileName(string lastName, string firstName, string otherNames)
        {
            // Normalize names: Upper case
            var last = lastName.ToUpperInvariant();
            // ToUpperInvariant throws on null, so lastName and firstName must not be null; both
            // grid queries pass at least "". For example "okello", "jane" and null give
            // "OKELLO+JANE".
            var first = firstName.ToUpperInvariant();

            var fileName = $"{last}+{first}";

            // Other names are upper-cased but otherwise kept as is, so "mary ann" gives
            // "OKELLO+JANE+MARY ANN", with the space left inside the file name.
            if (!string.IsNullOrEmpty(otherNames))
            {
                var other = otherNames.ToUpperInvariant();
                fileName += $"+{other}";
            }

            return fileName;
        }
    }
}
