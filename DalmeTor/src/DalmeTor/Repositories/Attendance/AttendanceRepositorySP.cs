/*
 * Reads and writes school attendance data in SQL Server in two ways. The register, current
 * session, bulk save and report methods call stored procedures through their own ADO.NET
 * SqlConnection and SqlCommand. The summaries, statistics and the holiday and activity create,
 * read, update and delete methods send inline SQL through the EF Core context's Database facade.
 * Both paths reach the same database, because the ADO.NET connection string is read from the
 * context when the repository is built. Each ADO.NET method opens a fresh connection, and its
 * using declarations close that connection when the method returns. Methods that read several
 * result sets from one procedure call read them strictly in order, one after another.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using DalmeTor.Data;
using DalmeTor.DTOs.Attendance;
using DalmeTor.DTOs.Master;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using System;

namespace DalmeTor.Repositories.Attendance
{
    /// <summary>
    /// Implements IAttendanceRepository. It holds no state between calls except the injected
    /// context, the logger and the cached connection string.
    /// </summary>
    public class AttendanceRepositorySP : IAttendanceRepository
    {
        /// <summary>
        /// Shared EF context. It runs every inline SQL statement, and it supplies the connection
        /// string that the stored-procedure methods use.
        /// </summary>
        private readonly SchoolDbContext _context;
        private readonly ILogger<AttendanceRepositorySP> _logger;
        /// <summary>
        /// The stored-procedure methods build a new SqlConnection from this string. Those calls
        /// therefore run outside whatever connection or transaction the context itself holds.
        /// </summary>
        private readonly string _connectionString;

        public AttendanceRepositorySP(SchoolDbContext context, ILogger<AttendanceRepositorySP> logger)
        {
            _context = context;
            _logger = logger;
            // The connection string is read only once, here. Later changes to the context's
            // connection are not seen by the ADO.NET methods.
            _connectionString = context.Database.GetConnectionString();
        }

        /// <summary>
        /// Scans the reader's columns by position and compares each name ignoring case. It returns
        /// the first matching index, or null when the column is absent, where GetOrdinal would
        /// throw. For example, with columns RowNum and Status, "status" gives 1 and "Remarks" gives
        /// null.
        /// </summary>
        private static int? TryGetOrdinal(SqlDataReader reader, string columnName)
        {
            for (int i = 0; i < reader.FieldCount; i++)
            {
                if (string.Equals(reader.GetName(i), columnName, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return null;
        }

        /// <summary>
        /// Runs att_LoadAttendanceRegister and expects two result sets from it. The first holds the
        /// register rows and the second holds a single total count. The count is taken from the
        /// procedure, not from the number of rows read.
        /// </summary>
        public async Task<PagedResult<AttendanceDTO>> LoadAttendanceRegister(string academicYear, string term, string className, string? stream, DateTime? attendanceDate, string sessionNo, string studentNumber)
        {
            using var conn = new SqlConnection(_connectionString);
            using var cmd = new SqlCommand("att_LoadAttendanceRegister", conn);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@AcademicYear", academicYear);
            cmd.Parameters.AddWithValue("@Term", term);
            cmd.Parameters.AddWithValue("@Class", className);
            // A null stream or date is sent as DBNull, so the procedure receives SQL NULL. The
            // cast to object? lets ?? combine the value with DBNull.Value.
            cmd.Parameters.AddWithValue("@Stream", (object?)stream ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@AttendanceDate", (object?)attendanceDate ?? DBNull.Value);
            // A null or empty session number becomes DBNull; "2" becomes the int 2. Any
            // non-numeric text makes int.Parse throw a FormatException before the connection is
            // opened.
            cmd.Parameters.AddWithValue("@SessionNo", string.IsNullOrEmpty(sessionNo) ? DBNull.Value : int.Parse(sessionNo));
            // Only null becomes DBNull here. An empty student number is sent as an empty string.
            cmd.Parameters.AddWithValue("@StudentNumber", (object?)studentNumber ?? DBNull.Value);

            await conn.OpenAsync();
            using var reader = await cmd.ExecuteReaderAsync();
            var list = new List<AttendanceDTO>();

            while (await reader.ReadAsync())
            {
                // GetInt64 needs RowNum to be a bigint column, and GetInt32 throws if SessionNo is
                // NULL. The text columns use the indexer plus ToString, so a NULL there comes back
                // as an empty string because DBNull prints as empty.
                list.Add(new AttendanceDTO
                {
                    RowNum = reader.GetInt64(reader.GetOrdinal("RowNum")),
                    StudentNumber = reader["StudentNumber"]?.ToString(),
                    FirstName = reader["FirstName"]?.ToString(),
                    LastName = reader["LastName"]?.ToString(),
                    OtherName = reader["OtherName"]?.ToString(),
                    Gender = reader["Gender"]?.ToString(),
                    AcademicYear = reader["AcademicYear"]?.ToString(),
                    Term = reader["Term"]?.ToString(),
                    Class = reader["Class"]?.ToString(),
                    Stream = reader["Stream"]?.ToString(),
                    SessionNo = reader.GetInt32(reader.GetOrdinal("SessionNo")),
                    AttendanceDate = reader.IsDBNull(reader.GetOrdinal("AttendanceDate")) ? null : reader.GetDateTime(reader.GetOrdinal("AttendanceDate")),
                    Status = reader["Status"]?.ToString()
                });
            }

            // Moves to the second result set. If that set has no row, the total stays 0.
            // GetInt32(0) needs the first column to be an int.
            await reader.NextResultAsync();
            var total = 0;
            if (await reader.ReadAsync())
            {
                total = reader.GetInt32(0);
            }

            return new PagedResult<AttendanceDTO> { Data = list, TotalCount = total };
        }

        /// <summary>
        /// Returns the first row of att_GetCurrentAttendanceSession, or null when the procedure
        /// returns no rows. GetTimeSpan needs StartTime and EndTime to be SQL time columns.
        /// </summary>
        public async Task<AttendanceSessionDTO> GetCurrentSessionAsync()
        {
            using var conn = new SqlConnection(_connectionString);
            using var cmd = new SqlCommand("att_GetCurrentAttendanceSession", conn);
            cmd.CommandType = CommandType.StoredProcedure;
            await conn.OpenAsync();
            using var reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                return new AttendanceSessionDTO
                {
                    SessionNo = reader.GetInt32(reader.GetOrdinal("SessionNo")),
                    SessionName = reader["SessionName"]?.ToString(),
                    StartTime = reader.GetTimeSpan(reader.GetOrdinal("StartTime")),
                    EndTime = reader.GetTimeSpan(reader.GetOrdinal("EndTime"))
                };
            }
            // Callers receive null when there is no current session, even though the return type
            // is not marked nullable.
            return null;
        }

        /// <summary>
        /// Sends every record in one call, as a table-valued parameter built from a DataTable, next
        /// to the class, date and session scalars. An empty Records list sends an empty table.
        /// </summary>
        public async Task SaveBulkSessionAsync(BulkSessionSaveDTO dto)
        {
            using var conn = new SqlConnection(_connectionString);
            using var cmd = new SqlCommand("att_SaveBulkSessionAttendance", conn);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@AcademicYear", dto.AcademicYear);
            cmd.Parameters.AddWithValue("@Term", dto.Term);
            cmd.Parameters.AddWithValue("@Class", dto.ClassName);
            cmd.Parameters.AddWithValue("@Stream", (object?)dto.Stream ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@AttendanceDate", dto.AttendanceDate);
            cmd.Parameters.AddWithValue("@SessionNo", dto.SessionNo);

            // The table-valued parameter's columns are matched by position. So StudentNumber, then
            // Status, has to follow the column order of the dbo.AttendanceSessionTVP table type.
            var dt = new DataTable();
            dt.Columns.Add("StudentNumber", typeof(string));
            dt.Columns.Add("Status", typeof(string));

            foreach (var r in dto.Records)
            {
                // A record with a null Status is saved as "Absent". An empty string is kept as it
                // is.
                var status = r.Status ?? "Absent";
                dt.Rows.Add(r.StudentNumber, status);
            }

            // Without SqlDbType.Structured and the table type name, SQL Server would not take the
            // DataTable as a table-valued parameter.
            var tvpParam = cmd.Parameters.AddWithValue("@Records", dt);
            tvpParam.SqlDbType = SqlDbType.Structured;
            tvpParam.TypeName = "dbo.AttendanceSessionTVP";

            await conn.OpenAsync();
            // No result is read back, so any rows the procedure returns are discarded.
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Counts one class's attendance rows for a single calendar day, broken down by status. The
        /// percentage is present rows over all rows. For example, 18 Present out of 24 gives 18.00
        /// / 24 * 100 = 75.
        /// </summary>
        public async Task<DailySummaryDTO> GetDailySummaryAsync(string academicYear, string term, string className, string? stream, DateTime attendanceDate)
        {
            _logger.LogInformation("Getting daily summary for: {AcademicYear}/{Term}/{Class}/{Stream}/{Date}", 
                academicYear, term, className, stream, attendanceDate);

            // The input values are echoed back as columns so that the DTO's identifying fields are
            // filled from the query. A NULL @Stream matches every stream. Casting both sides to
            // DATE ignores the time of day. An aggregate with no GROUP BY still returns one row
            // when nothing matches, with TotalRecords 0 and NULL sums.
            var sql = @"
            SELECT 
                @AcademicYear AS AcademicYear,
                @Term AS Term,
                @Class AS Class,
                @AttendanceDate AS AttendanceDate,
                COUNT(*) AS TotalRecords,
                SUM(CASE WHEN Status = 'Present' THEN 1 ELSE 0 END) AS PresentCount,
                SUM(CASE WHEN Status = 'Absent' THEN 1 ELSE 0 END) AS AbsentCount,
                SUM(CASE WHEN Status = 'Late' THEN 1 ELSE 0 END) AS LateCount,
                SUM(CASE WHEN Status = 'Excused' THEN 1 ELSE 0 END) AS ExcusedCount,
                SUM(CASE WHEN Status = 'Half Day' THEN 1 ELSE 0 END) AS HalfDayCount,
                CASE WHEN COUNT(*) > 0 
                     THEN CAST(SUM(CASE WHEN Status = 'Present' THEN 1 ELSE 0 END) AS DECIMAL(10,2)) / COUNT(*) * 100 
                     ELSE 0 
                END AS AttendancePercentage
            FROM AttStudentAttendance
            WHERE AcademicYear = @AcademicYear AND Term = @Term AND Class = @Class
                AND (@Stream IS NULL OR Stream = @Stream)
                AND CAST(AttendanceDate AS DATE) = CAST(@AttendanceDate AS DATE)";

            var parameters = new Dictionary<string, object>
            {
                { "@AcademicYear", academicYear },
                { "@Term", term },
                { "@Class", className },
                { "@Stream", stream ?? (object)DBNull.Value },
                { "@AttendanceDate", attendanceDate }
            };

            // SqlQueryRaw maps result columns to DailySummaryDTO properties by name. The
            // dictionary entries become named SqlParameter objects, so the values never enter the
            // SQL text.
            var result = await _context.Database
                .SqlQueryRaw<DailySummaryDTO>(sql, parameters.Select(p => new SqlParameter(p.Key, p.Value)).ToArray())
                .ToListAsync();

            var summary = result.FirstOrDefault();
            // If no row comes back, the DTO is built from the inputs alone, and every count is
            // left at its default.
            if (summary == null)
            {
                summary = new DailySummaryDTO
                {
                    AcademicYear = academicYear,
                    Term = term,
                    Class = className,
                    AttendanceDate = attendanceDate
                };
            }

            return summary;
        }

        /// <summary>
        /// Returns one row per distinct AttendanceDate value in the given month and year, ordered
        /// by date. DATENAME gives the weekday name in the SQL session's language. Because the
        /// grouping uses the stored value, two different times on the same day would form separate
        /// rows.
        /// </summary>
        public async Task<IEnumerable<AttendanceCalendarDTO>> GetAttendanceCalendarAsync(string academicYear, string term, string className, string? stream, int month, int year)
        {
            _logger.LogInformation("Getting attendance calendar for: {AcademicYear}/{Term}/{Class}/{Stream}/{Month}/{Year}",
                academicYear, term, className, stream, month, year);

            var sql = @"
            SELECT 
                AttendanceDate,
                DATENAME(WEEKDAY, AttendanceDate) AS DayName,
                COUNT(*) AS TotalStudents,
                SUM(CASE WHEN Status = 'Present' THEN 1 ELSE 0 END) AS PresentCount,
                SUM(CASE WHEN Status = 'Absent' THEN 1 ELSE 0 END) AS AbsentCount,
                SUM(CASE WHEN Status = 'Late' THEN 1 ELSE 0 END) AS LateCount,
                SUM(CASE WHEN Status = 'Excused' THEN 1 ELSE 0 END) AS ExcusedCount
            FROM AttStudentAttendance
            WHERE AcademicYear = @AcademicYear AND Term = @Term AND Class = @Class
                AND (@Stream IS NULL OR Stream = @Stream)
                AND MONTH(AttendanceDate) = @Month AND YEAR(AttendanceDate) = @Year
            GROUP BY AttendanceDate
            ORDER BY AttendanceDate";

            // Month and year go to SQL as ints and are compared with MONTH() and YEAR(). For
            // example, month 3 selects rows in March of the given year.
            var parameters = new Dictionary<string, object>
            {
                { "@AcademicYear", academicYear },
                { "@Term", term },
                { "@Class", className },
                { "@Stream", stream ?? (object)DBNull.Value },
                { "@Month", month },
                { "@Year", year }
            };

            return await _context.Database
                .SqlQueryRaw<AttendanceCalendarDTO>(sql, parameters.Select(p => new SqlParameter(p.Key, p.Value)).ToArray())
                .ToListAsync();
        }

        /// <summary>
        /// Covers every class in the given year and term. TotalStudents counts distinct students
        /// with any record in that term, while the "today" figures count only rows dated today.
        /// PresentPercentage is today's Present rows over all of today's rows. For example, 27 of
        /// 30 gives 90. With no rows today, it falls back to 0 instead of dividing by zero.
        /// </summary>
        public async Task<DashboardSummaryDTO> GetDashboardSummaryAsync(string academicYear, string term)
        {
            _logger.LogInformation("Getting dashboard summary for: {AcademicYear}/{Term}", academicYear, term);

            var sql = @"
            SELECT 
                COUNT(DISTINCT StudentNumber) AS TotalStudents,
                SUM(CASE WHEN CAST(AttendanceDate AS DATE) = CAST(@Today AS DATE) AND Status = 'Present' THEN 1 ELSE 0 END) AS PresentToday,
                SUM(CASE WHEN CAST(AttendanceDate AS DATE) = CAST(@Today AS DATE) AND Status = 'Absent' THEN 1 ELSE 0 END) AS AbsentToday,
                SUM(CASE WHEN CAST(AttendanceDate AS DATE) = CAST(@Today AS DATE) AND Status = 'Late' THEN 1 ELSE 0 END) AS LateArrivals,
                CASE 
                    WHEN SUM(CASE WHEN CAST(AttendanceDate AS DATE) = CAST(@Today AS DATE) THEN 1 ELSE 0 END) > 0
                    THEN CAST(SUM(CASE WHEN CAST(AttendanceDate AS DATE) = CAST(@Today AS DATE) AND Status = 'Present' THEN 1 ELSE 0 END) AS DECIMAL(10,2)) / 
                         SUM(CASE WHEN CAST(AttendanceDate AS DATE) = CAST(@Today AS DATE) THEN 1 ELSE 0 END) * 100
                    ELSE 0
                END AS PresentPercentage
            FROM AttStudentAttendance
            WHERE AcademicYear = @AcademicYear AND Term = @Term";

            // Today is the current UTC date. Near midnight this can differ from the school's local
            // date.
            var parameters = new Dictionary<string, object>
            {
                { "@AcademicYear", academicYear },
                { "@Term", term },
                { "@Today", DateTime.UtcNow.Date }
            };

            var result = await _context.Database
                .SqlQueryRaw<DashboardSummaryDTO>(sql, parameters.Select(p => new SqlParameter(p.Key, p.Value)).ToArray())
                .ToListAsync();

            // With no row, a default DTO is returned, so callers never get null from this method.
            return result.FirstOrDefault() ?? new DashboardSummaryDTO();
        }

        /// <summary>
        /// Lists the holidays of one academic year in date order. SqlQueryRaw turns the {0}
        /// placeholder and its argument into a database parameter.
        /// </summary>
        public async Task<IEnumerable<PublicHolidayDTO>> GetPublicHolidaysAsync(string academicYear)
        {
            _logger.LogInformation("Getting public holidays for: {AcademicYear}", academicYear);

            var sql = "SELECT HolidayId, AcademicYear, HolidayName, HolidayDate, Description, CreatedDate FROM AttPublicHoliday WHERE AcademicYear = {0} ORDER BY HolidayDate";

            return await _context.Database
                .SqlQueryRaw<PublicHolidayDTO>(sql, academicYear)
                .ToListAsync();
        }

        /// <summary>
        /// Inserts the holiday and reads SCOPE_IDENTITY in the same batch, so the id belongs to
        /// this insert. It then fetches the stored row, which includes the columns the database
        /// fills itself, such as CreatedDate.
        /// </summary>
        public async Task<PublicHolidayDTO> CreatePublicHolidayAsync(PublicHolidayCreateDTO dto)
        {
            _logger.LogInformation("Creating public holiday: {HolidayName}", dto.HolidayName);

            // SqlQueryRaw<int> maps a scalar result from a column named Value, which is why the
            // identity is aliased that way.
            var sql = @"
            INSERT INTO AttPublicHoliday (AcademicYear, HolidayName, HolidayDate, Description)
            VALUES ({0}, {1}, {2}, {3});
            
            SELECT CAST(SCOPE_IDENTITY() AS INT) AS Value;";

            var id = await _context.Database
                .SqlQueryRaw<int>(sql, dto.AcademicYear, dto.HolidayName, dto.HolidayDate, dto.Description ?? string.Empty)
                .ToListAsync();

            var result = await _context.Database
                .SqlQueryRaw<PublicHolidayDTO>("SELECT HolidayId, AcademicYear, HolidayName, HolidayDate, Description, CreatedDate FROM AttPublicHoliday WHERE HolidayId = {0}", id.First())
                .ToListAsync();

            // First throws if the row can no longer be found by its new id.
            return result.First();
        }

        /// <summary>
        /// Overwrites all four columns of the given holiday and then reads the row back. The result
        /// is null when no holiday has that id.
        /// </summary>
        public async Task<PublicHolidayDTO> UpdatePublicHolidayAsync(int holidayId, PublicHolidayCreateDTO dto)
        {
            _logger.LogInformation("Updating public holiday: {HolidayId}", holidayId);

            var sql = @"
            UPDATE AttPublicHoliday 
            SET AcademicYear = {0}, HolidayName = {1}, HolidayDate = {2}, Description = {3}
            WHERE HolidayId = {4}";

            // The UPDATE runs as a non-query. No row count is checked.
            await _context.Database
                .ExecuteSqlRawAsync(sql, dto.AcademicYear, dto.HolidayName, dto.HolidayDate, dto.Description ?? string.Empty, holidayId);

            var result = await _context.Database
                .SqlQueryRaw<PublicHolidayDTO>("SELECT HolidayId, AcademicYear, HolidayName, HolidayDate, Description, CreatedDate FROM AttPublicHoliday WHERE HolidayId = {0}", holidayId)
                .ToListAsync();

            return result.FirstOrDefault();
        }

        public async Task<bool> DeletePublicHolidayAsync(int holidayId)
        {
            _logger.LogInformation("Deleting public holiday: {HolidayId}", holidayId);

            var sql = "DELETE FROM AttPublicHoliday WHERE HolidayId = {0}";

            // The DELETE runs as a non-query; true only when a row was deleted.
            return await _context.Database.ExecuteSqlRawAsync(sql, holidayId) > 0;
        }

        /// <summary>
        /// Lists one academic year's school activities in date order, parameterised through {0} in
        /// the same way as the holiday list.
        /// </summary>
        public async Task<IEnumerable<SchoolActivityDTO>> GetSchoolActivitiesAsync(string academicYear)
        {
            _logger.LogInformation("Getting school activities for: {AcademicYear}", academicYear);

            var sql = "SELECT ActivityId, AcademicYear, ActivityName, ActivityDate, Description, ActivityType, CreatedDate FROM AttSchoolActivity WHERE AcademicYear = {0} ORDER BY ActivityDate";

            return await _context.Database
                .SqlQueryRaw<SchoolActivityDTO>(sql, academicYear)
                .ToListAsync();
        }

        /// <summary>
        /// Works the same way as holiday creation: the insert and SCOPE_IDENTITY run in one batch,
        /// then the stored row is fetched by its new id. The extra ActivityType value is bound to
        /// {4}.
        /// </summary>
        public async Task<SchoolActivityDTO> CreateSchoolActivityAsync(SchoolActivityCreateDTO dto)
        {
            _logger.LogInformation("Creating school activity: {ActivityName}", dto.ActivityName);

            var sql = @"
            INSERT INTO AttSchoolActivity (AcademicYear, ActivityName, ActivityDate, Description, ActivityType)
            VALUES ({0}, {1}, {2}, {3}, {4});
            
            SELECT CAST(SCOPE_IDENTITY() AS INT) AS Value;";

            var id = await _context.Database
                .SqlQueryRaw<int>(sql, dto.AcademicYear, dto.ActivityName, dto.ActivityDate, dto.Description ?? string.Empty, dto.ActivityType)
                .ToListAsync();

            var result = await _context.Database
                .SqlQueryRaw<SchoolActivityDTO>("SELECT ActivityId, AcademicYear, ActivityName, ActivityDate, Description, ActivityType, CreatedDate FROM AttSchoolActivity WHERE ActivityId = {0}", id.First())
                .ToListAsync();

            return result.First();
        }

        /// <summary>
        /// Overwrites every editable column of the given activity, including ActivityType, and then
        /// reads the row back. The result is null when no activity has that id.
        /// </summary>
        public async Task<SchoolActivityDTO> UpdateSchoolActivityAsync(int activityId, SchoolActivityCreateDTO dto)
        {
            _logger.LogInformation("Updating school activity: {ActivityId}", activityId);

            var sql = @"
            UPDATE AttSchoolActivity 
            SET AcademicYear = {0}, ActivityName = {1}, ActivityDate = {2}, Description = {3}, ActivityType = {4}
            WHERE ActivityId = {5}";

            // The affected row count is discarded, so a missing id is only visible through the
            // null result that follows.
            await _context.Database
                .ExecuteSqlRawAsync(sql, dto.AcademicYear, dto.ActivityName, dto.ActivityDate, dto.Description ?? string.Empty, dto.ActivityType, activityId);

            var result = await _context.Database
                .SqlQueryRaw<SchoolActivityDTO>("SELECT ActivityId, AcademicYear, ActivityName, ActivityDate, Description, ActivityType, CreatedDate FROM AttSchoolActivity WHERE ActivityId = {0}", activityId)
                .ToListAsync();

            return result.FirstOrDefault();
        }

        public async Task<bool> DeleteSchoolActivityAsync(int activityId)
        {
            _logger.LogInformation("Deleting school activity: {ActivityId}", activityId);

            var sql = "DELETE FROM AttSchoolActivity WHERE ActivityId = {0}";

            // True only when a row was deleted.
            return await _context.Database.ExecuteSqlRawAsync(sql, activityId) > 0;
        }

        /// <summary>
        /// Returns every attendance row of one student for a year and term, newest date first. Rows
        /// from all classes and streams are included, since those columns are not filtered.
        /// </summary>
        public async Task<IEnumerable<StudentAttendanceDTO>> GetStudentAttendanceByStudentAsync(string studentNumber, string academicYear, string term)
        {
            _logger.LogInformation("Getting student attendance for: {StudentNumber}/{AcademicYear}/{Term}", 
                studentNumber, academicYear, term);

            var sql = @"
            SELECT 
                AttendanceId, AcademicYear, Term, Class, Stream,
                AttendanceDate, Session, Status, TimeIn, TimeOut, Remarks
            FROM AttStudentAttendance
            WHERE StudentNumber = @StudentNumber AND AcademicYear = @AcademicYear AND Term = @Term
            ORDER BY AttendanceDate DESC";

            var parameters = new Dictionary<string, object>
            {
                { "@StudentNumber", studentNumber },
                { "@AcademicYear", academicYear },
                { "@Term", term }
            };

            return await _context.Database
                .SqlQueryRaw<StudentAttendanceDTO>(sql, parameters.Select(p => new SqlParameter(p.Key, p.Value)).ToArray())
                .ToListAsync();
        }

        /// <summary>
        /// Returns one row per Status value, each with its count and its share of all matching
        /// rows. For example, 90 Present out of 120 gives Percentage 75. Across all rows the
        /// percentages add up to about 100. With no matching rows, no groups are produced and the
        /// list is empty.
        /// </summary>
        public async Task<IEnumerable<AttendanceStatsDTO>> GetAttendanceStatsAsync(string academicYear, string term, string className, string? stream)
        {
            _logger.LogInformation("Getting attendance stats for: {AcademicYear}/{Term}/{Class}/{Stream}",
                academicYear, term, className, stream);

            // The same filtered total is written as a subquery in both the zero check and the
            // divisor. Any change to the outer WHERE clause has to be copied into both subqueries.
            var sql = @"
            SELECT 
                Status,
                COUNT(*) AS Count,
                CASE WHEN (SELECT COUNT(*) FROM AttStudentAttendance WHERE AcademicYear = @AcademicYear AND Term = @Term AND Class = @Class AND (@Stream IS NULL OR Stream = @Stream)) > 0
                     THEN CAST(COUNT(*) AS DECIMAL(10,2)) / 
                          (SELECT COUNT(*) FROM AttStudentAttendance WHERE AcademicYear = @AcademicYear AND Term = @Term AND Class = @Class AND (@Stream IS NULL OR Stream = @Stream)) * 100
                     ELSE 0
                END AS Percentage
            FROM AttStudentAttendance
            WHERE AcademicYear = @AcademicYear AND Term = @Term AND Class = @Class AND (@Stream IS NULL OR Stream = @Stream)
            GROUP BY Status";

            var parameters = new Dictionary<string, object>
            {
                { "@AcademicYear", academicYear },
                { "@Term", term },
                { "@Class", className },
                { "@Stream", stream ?? (object)DBNull.Value }
            };

            return await _context.Database
                .SqlQueryRaw<AttendanceStatsDTO>(sql, parameters.Select(p => new SqlParameter(p.Key, p.Value)).ToArray())
                .ToListAsync();
        }

        /// <summary>
        /// Gives one student's present, absent and total counts and present percentage per month of
        /// an academic year. Rows are grouped and ordered by month number 1 to 12, so the same
        /// month in two calendar years falls into one row. The order is calendar order, not the
        /// order of the academic year.
        /// </summary>
        public async Task<IEnumerable<MonthlyTrendDTO>> GetMonthlyTrendAsync(string academicYear, string studentNumber)
        {
            _logger.LogInformation("Getting monthly trend for: {StudentNumber}/{AcademicYear}", 
                studentNumber, academicYear);

            var sql = @"
            SELECT 
                MONTH(AttendanceDate) AS MonthNumber,
                DATENAME(MONTH, AttendanceDate) AS MonthName,
                COUNT(*) AS TotalRecords,
                SUM(CASE WHEN Status = 'Present' THEN 1 ELSE 0 END) AS PresentCount,
                SUM(CASE WHEN Status = 'Absent' THEN 1 ELSE 0 END) AS AbsentCount,
                CASE WHEN COUNT(*) > 0 
                     THEN CAST(SUM(CASE WHEN Status = 'Present' THEN 1 ELSE 0 END) AS DECIMAL(10,2)) / COUNT(*) * 100 
                     ELSE 0 
                END AS AttendancePercentage
            FROM AttStudentAttendance
            WHERE AcademicYear = @AcademicYear AND StudentNumber = @StudentNumber
            GROUP BY MONTH(AttendanceDate), DATENAME(MONTH, AttendanceDate)
            ORDER BY MONTH(AttendanceDate)";

            var parameters = new Dictionary<string, object>
            {
                { "@AcademicYear", academicYear },
                { "@StudentNumber", studentNumber }
            };

            return await _context.Database
                .SqlQueryRaw<MonthlyTrendDTO>(sql, parameters.Select(p => new SqlParameter(p.Key, p.Value)).ToArray())
                .ToListAsync();
        }

        // ============ REPORTS ============

        public async Task<List<DailyAttendanceReportDTO>> GetDailyAttendanceReportAsync(string academicYear, string term, string className, string? stream, DateTime attendanceDate, int? sessionId)
        {
            // Calls rpt_GetDailyAttendanceReport with a 120-second timeout in place of the default
            // 30. SessionId is optional and is sent as NULL when absent.
            var result = new List<DailyAttendanceReportDTO>();
            try
            {
                using var conn = new SqlConnection(_connectionString);
                using var cmd = new SqlCommand("rpt_GetDailyAttendanceReport", conn);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandTimeout = 120;
                cmd.Parameters.AddWithValue("@AcademicYear", academicYear);
                cmd.Parameters.AddWithValue("@Term", term);
                cmd.Parameters.AddWithValue("@ClassName", className);
                cmd.Parameters.AddWithValue("@Stream", (object?)stream ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@AttendanceDate", attendanceDate);
                cmd.Parameters.AddWithValue("@SessionId", (object?)sessionId ?? DBNull.Value);

                await conn.OpenAsync();
                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    result.Add(new DailyAttendanceReportDTO
                    {
                        StudentNumber = reader["StudentNumber"]?.ToString() ?? "",
                        FirstName = reader["FirstName"]?.ToString() ?? "",
                        LastName = reader["LastName"]?.ToString() ?? "",
                        OtherName = reader["OtherName"]?.ToString() ?? "",
                        Stream = reader["Stream"]?.ToString() ?? "",
                        AttendanceStatus = reader["AttendanceStatus"]?.ToString() ?? "",
                        AttendanceDate = reader["AttendanceDate"] != DBNull.Value ? (DateTime)reader["AttendanceDate"] : attendanceDate
                    });
                }
                return result;
            }
            catch (Exception ex)
            {
                // Errors are written to the console, not to _logger. The bare throw then rethrows
                // with the original stack, so callers still see the failure.
                Console.WriteLine($"Error in GetDailyAttendanceReportAsync: {ex.Message}");
                Console.WriteLine($"Stack Trace: {ex.StackTrace}");
                throw;
            }
        }

        /// <summary>
        /// Reads only the first result set of rpt_GetWeeklyAttendanceReport. Any further sets that
        /// procedure returns are discarded when the reader is disposed. A NULL date becomes
        /// DateTime.MinValue, and NULL text becomes an empty string.
        /// </summary>
        public async Task<List<WeeklyAttendanceReportDTO>> GetWeeklyAttendanceReportAsync(string academicYear, string term, string className, string? stream, DateTime dateInWeek)
        {
            var result = new List<WeeklyAttendanceReportDTO>();
            using var conn = new SqlConnection(_connectionString);
            using var cmd = new SqlCommand("rpt_GetWeeklyAttendanceReport", conn);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@AcademicYear", academicYear);
            cmd.Parameters.AddWithValue("@Term", term);
            cmd.Parameters.AddWithValue("@ClassName", className);
            cmd.Parameters.AddWithValue("@Stream", (object?)stream ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@DateInWeek", dateInWeek);

            await conn.OpenAsync();
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                result.Add(new WeeklyAttendanceReportDTO
                {
                    StudentNumber = reader["StudentNumber"]?.ToString() ?? "",
                    FirstName = reader["FirstName"]?.ToString() ?? "",
                    LastName = reader["LastName"]?.ToString() ?? "",
                    OtherName = reader["OtherName"]?.ToString() ?? "",
                    Stream = reader["Stream"]?.ToString() ?? "",
                    AttendanceDate = reader["AttendanceDate"] != DBNull.Value ? (DateTime)reader["AttendanceDate"] : DateTime.MinValue,
                    AttendanceStatus = reader["AttendanceStatus"]?.ToString() ?? ""
                });
            }
            return result;
        }

        /// <summary>
        /// Calls the same weekly procedure as GetWeeklyAttendanceReportAsync, but reads four result
        /// sets in a fixed order: attendance rows, a per-student summary, a per-day summary and one
        /// overall row. All of them are returned together as a tuple. The reading order has to
        /// match the order in which the procedure emits the sets.
        /// </summary>
        public async Task<(List<WeeklyAttendanceReportDTO> Data, List<WeeklyStudentSummaryDTO> StudentSummary, List<WeeklyDailySummaryDTO> DailySummary, WeeklyOverallSummaryDTO OverallSummary)> GetWeeklyAttendanceReportWithSummaryAsync(string academicYear, string term, string className, string? stream, DateTime dateInWeek)
        {
            var data = new List<WeeklyAttendanceReportDTO>();
            var studentSummary = new List<WeeklyStudentSummaryDTO>();
            var dailySummary = new List<WeeklyDailySummaryDTO>();
            var overallSummary = new WeeklyOverallSummaryDTO();

            using var conn = new SqlConnection(_connectionString);
            using var cmd = new SqlCommand("rpt_GetWeeklyAttendanceReport", conn);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandTimeout = 120;
            cmd.Parameters.AddWithValue("@AcademicYear", academicYear);
            cmd.Parameters.AddWithValue("@Term", term);
            cmd.Parameters.AddWithValue("@ClassName", className);
            cmd.Parameters.AddWithValue("@Stream", (object?)stream ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@DateInWeek", dateInWeek);

            await conn.OpenAsync();
            using var reader = await cmd.ExecuteReaderAsync();

            // Read first result set: Student attendance records
            while (await reader.ReadAsync())
            {
                data.Add(new WeeklyAttendanceReportDTO
                {
                    StudentNumber = reader["StudentNumber"]?.ToString() ?? "",
                    FirstName = reader["FirstName"]?.ToString() ?? "",
                    LastName = reader["LastName"]?.ToString() ?? "",
                    OtherName = reader["OtherName"]?.ToString() ?? "",
                    Stream = reader["Stream"]?.ToString() ?? "",
                    AttendanceDate = reader["AttendanceDate"] != DBNull.Value ? (DateTime)reader["AttendanceDate"] : DateTime.MinValue,
                    AttendanceStatus = reader["AttendanceStatus"]?.ToString() ?? ""
                });
            }

            // Read second result set: Student summary
            await reader.NextResultAsync();
            // Convert.ToInt32 accepts int, bigint or decimal count columns alike. NULL counts
            // become 0.
            while (await reader.ReadAsync())
            {
                studentSummary.Add(new WeeklyStudentSummaryDTO
                {
                    StudentNumber = reader["StudentNumber"]?.ToString() ?? "",
                    FirstName = reader["FirstName"]?.ToString() ?? "",
                    LastName = reader["LastName"]?.ToString() ?? "",
                    OtherName = reader["OtherName"]?.ToString() ?? "",
                    Stream = reader["Stream"]?.ToString() ?? "",
                    PresentCount = reader["PresentCount"] != DBNull.Value ? Convert.ToInt32(reader["PresentCount"]) : 0,
                    AbsentCount = reader["AbsentCount"] != DBNull.Value ? Convert.ToInt32(reader["AbsentCount"]) : 0,
                    HolidayCount = reader["HolidayCount"] != DBNull.Value ? Convert.ToInt32(reader["HolidayCount"]) : 0,
                    WeekendCount = reader["WeekendCount"] != DBNull.Value ? Convert.ToInt32(reader["WeekendCount"]) : 0,
                    TotalDays = reader["TotalDays"] != DBNull.Value ? Convert.ToInt32(reader["TotalDays"]) : 0
                });
            }

            // Read third result set: Daily summary
            await reader.NextResultAsync();
            // One row per date in the week. A missing date becomes DateTime.MinValue, and a
            // missing day name becomes an empty string.
            while (await reader.ReadAsync())
            {
                dailySummary.Add(new WeeklyDailySummaryDTO
                {
                    AttendanceDate = reader["AttendanceDate"] != DBNull.Value ? (DateTime)reader["AttendanceDate"] : DateTime.MinValue,
                    DayName = reader["DayName"]?.ToString() ?? "",
                    PresentCount = reader["PresentCount"] != DBNull.Value ? Convert.ToInt32(reader["PresentCount"]) : 0,
                    AbsentCount = reader["AbsentCount"] != DBNull.Value ? Convert.ToInt32(reader["AbsentCount"]) : 0,
                    HolidayCount = reader["HolidayCount"] != DBNull.Value ? Convert.ToInt32(reader["HolidayCount"]) : 0,
                    WeekendCount = reader["WeekendCount"] != DBNull.Value ? Convert.ToInt32(reader["WeekendCount"]) : 0,
                    TotalStudents = reader["TotalStudents"] != DBNull.Value ? Convert.ToInt32(reader["TotalStudents"]) : 0
                });
            }

            // Read fourth result set: Overall summary
            await reader.NextResultAsync();
            // Only the first row of the fourth set is used. If that set is empty, the default
            // WeeklyOverallSummaryDTO created earlier is returned.
            if (await reader.ReadAsync())
            {
                overallSummary = new WeeklyOverallSummaryDTO
                {
                    TotalStudents = reader["TotalStudents"] != DBNull.Value ? Convert.ToInt32(reader["TotalStudents"]) : 0,
                    TotalPresent = reader["TotalPresent"] != DBNull.Value ? Convert.ToInt32(reader["TotalPresent"]) : 0,
                    TotalAbsent = reader["TotalAbsent"] != DBNull.Value ? Convert.ToInt32(reader["TotalAbsent"]) : 0,
                    TotalHoliday = reader["TotalHoliday"] != DBNull.Value ? Convert.ToInt32(reader["TotalHoliday"]) : 0,
                    TotalWeekend = reader["TotalWeekend"] != DBNull.Value ? Convert.ToInt32(reader["TotalWeekend"]) : 0,
                    TotalRecords = reader["TotalRecords"] != DBNull.Value ? Convert.ToInt32(reader["TotalRecords"]) : 0,
                    TotalDays = reader["TotalDays"] != DBNull.Value ? Convert.ToInt32(reader["TotalDays"]) : 0
                };
            }

            return (data, studentSummary, dailySummary, overallSummary);
        }

        /// <summary>
        /// Returns rpt_GetMonthlyAttendanceReport's rows for the month that contains dateInMonth.
        /// Unlike the weekly reads, a NULL date stays null here and is not replaced with
        /// DateTime.MinValue.
        /// </summary>
        public async Task<List<MonthlyAttendanceReportDTO>> GetMonthlyAttendanceReportAsync(string academicYear, string term, string className, string? stream, DateTime dateInMonth)
        {
            var result = new List<MonthlyAttendanceReportDTO>();
            using var conn = new SqlConnection(_connectionString);
            using var cmd = new SqlCommand("rpt_GetMonthlyAttendanceReport", conn);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@AcademicYear", academicYear);
            cmd.Parameters.AddWithValue("@Term", term);
            cmd.Parameters.AddWithValue("@ClassName", className);
            cmd.Parameters.AddWithValue("@Stream", (object?)stream ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@DateInMonth", dateInMonth);

            await conn.OpenAsync();
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                result.Add(new MonthlyAttendanceReportDTO
                {
                    StudentNumber = reader["StudentNumber"]?.ToString() ?? "",
                    FirstName = reader["FirstName"]?.ToString() ?? "",
                    LastName = reader["LastName"]?.ToString() ?? "",
                    OtherName = reader["OtherName"]?.ToString() ?? "",
                    Stream = reader["Stream"]?.ToString() ?? "",
                    AttendanceDate = reader["AttendanceDate"] != DBNull.Value ? (DateTime?)reader["AttendanceDate"] : null,
                    AttendanceStatus = reader["AttendanceStatus"]?.ToString() ?? ""
                });
            }
            return result;
        }

        /// <summary>
        /// Reads one summary row per student from rpt_GetMonthlyAttendanceSummary. Each NULL day
        /// count becomes 0.
        /// </summary>
        public async Task<List<MonthlyAttendanceSummaryDTO>> GetMonthlyAttendanceSummaryAsync(string academicYear, string term, string className, string? stream, DateTime dateInMonth)
        {
            var result = new List<MonthlyAttendanceSummaryDTO>();
            using var conn = new SqlConnection(_connectionString);
            using var cmd = new SqlCommand("rpt_GetMonthlyAttendanceSummary", conn);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@AcademicYear", academicYear);
            cmd.Parameters.AddWithValue("@Term", term);
            cmd.Parameters.AddWithValue("@ClassName", className);
            cmd.Parameters.AddWithValue("@Stream", (object?)stream ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@DateInMonth", dateInMonth);

            await conn.OpenAsync();
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // AttendancePercentage is taken as computed by the procedure through
                // Convert.ToDecimal, and a NULL becomes 0. No figure is recalculated here.
                result.Add(new MonthlyAttendanceSummaryDTO
                {
                    StudentNumber = reader["StudentNumber"]?.ToString() ?? "",
                    FirstName = reader["FirstName"]?.ToString() ?? "",
                    LastName = reader["LastName"]?.ToString() ?? "",
                    OtherName = reader["OtherName"]?.ToString() ?? "",
                    Stream = reader["Stream"]?.ToString() ?? "",
                    PresentDays = reader["PresentDays"] != DBNull.Value ? Convert.ToInt32(reader["PresentDays"]) : 0,
                    AbsentDays = reader["AbsentDays"] != DBNull.Value ? Convert.ToInt32(reader["AbsentDays"]) : 0,
                    HolidayDays = reader["HolidayDays"] != DBNull.Value ? Convert.ToInt32(reader["HolidayDays"]) : 0,
                    WeekendDays = reader["WeekendDays"] != DBNull.Value ? Convert.ToInt32(reader["WeekendDays"]) : 0,
                    TotalDays = reader["TotalDays"] != DBNull.Value ? Convert.ToInt32(reader["TotalDays"]) : 0,
                    AttendancePercentage = reader["AttendancePercentage"] != DBNull.Value ? Convert.ToDecimal(reader["AttendancePercentage"]) : 0
                });
            }
            return result;
        }
    }
}
