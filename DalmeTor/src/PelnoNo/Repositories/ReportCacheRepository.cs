/*
 * Reads, refreshes and deletes rows of dbo.ReportCardCache_Lower with ADO.NET commands run on the
 * connection taken from the injected SchoolDbContext. Each method opens that connection only if it
 * is not already open, and does not close it afterwards. Refreshing is done by a stored procedure
 * whose single result row is mapped by column position. The statistics, summary and count methods
 * run fixed SELECT statements, and clearing deletes the rows that match whichever filters are not
 * null. Except in CacheExistsAsync, failures are thrown again as plain exceptions whose message
 * starts with a prefix naming the method.
 */
using Microsoft.EntityFrameworkCore;
using PelnoNo.Data;
using System.Data;
using System.Data.Common;

namespace PelnoNo.Repositories
{
    public class ReportCacheRepository : IReportCacheRepository
    {
        /// <summary>
        /// Its underlying DbConnection is reused by every method, so all commands run on the same
        /// connection.
        /// </summary>
        private readonly SchoolDbContext _context;

        public ReportCacheRepository(SchoolDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Returns true only when the table holds at least one row. Any exception, for example a
        /// failed open or a missing table, is reported as false instead of being thrown.
        /// </summary>
        public async Task<bool> CacheExistsAsync()
        {
            try
            {
                var connection = _context.Database.GetDbConnection();
                if (connection.State != ConnectionState.Open)
                    await connection.OpenAsync();

                using var command = connection.CreateCommand();
                command.CommandText = "SELECT COUNT(*) FROM dbo.ReportCardCache_Lower";

                var count = Convert.ToInt32(await command.ExecuteScalarAsync());
                return count > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The procedure's first result row is read by column position: 0 is rows affected, 1 is
        /// the duration in seconds, 2 is the message and 3 is the status. An empty filter can be
        /// sent with refreshAll when the whole cache is rebuilt.
        /// </summary>
        public async Task<DTOs.Assessment.ReportCache.CacheRefreshResultDto> RefreshCacheAsync(
            string academicYear, string term, string className, string stream, bool refreshAll = false)
        {
            try
            {
                var connection = _context.Database.GetDbConnection();
                if (connection.State != ConnectionState.Open)
                    await connection.OpenAsync();

                using var command = connection.CreateCommand();
                command.CommandText = "dbo.sp_Refresh_ReportCardCache_Lower";
                command.CommandType = CommandType.StoredProcedure;
                // The timeout is in seconds, so 600 allows ten minutes, compared with the
                // 30-second default of ADO.NET commands.
                command.CommandTimeout = 600;

                // Each string parameter gets a size limit: 20 for year and term, and 50 for class
                // and stream. A null value becomes SQL NULL. refreshAll goes through the bool
                // overload, which sets no size.
                AddParameter(command, "@AcademicYear", DbType.String, 20, academicYear);
                AddParameter(command, "@Term", DbType.String, 20, term);
                AddParameter(command, "@Class", DbType.String, 50, className);
                AddParameter(command, "@Stream", DbType.String, 50, stream);
                AddParameter(command, "@RefreshAll", DbType.Boolean, refreshAll);

                using var reader = await command.ExecuteReaderAsync();
                // RefreshDate is filled from the local clock when the row is read; it is not a
                // value returned by the procedure.
                if (await reader.ReadAsync())
                {
                    return new DTOs.Assessment.ReportCache.CacheRefreshResultDto
                    {
                        RowsAffected = reader.GetInt32(0),
                        DurationSeconds = reader.GetInt32(1),
                        Message = reader.GetString(2),
                        Status = reader.GetString(3),
                        RefreshDate = DateTime.Now
                    };
                }
            }
            catch (Exception ex)
            {
                // The new exception carries only the text of the original message.
                throw new Exception($"Error refreshing cache: {ex.Message}");
            }

            // Reached only when the procedure returned no row. In that case the caller gets a
            // FAILED status instead of an exception.
            return new DTOs.Assessment.ReportCache.CacheRefreshResultDto
            {
                Status = "FAILED",
                Message = "No result returned from stored procedure",
                RefreshDate = DateTime.Now
            };
        }

        /// <summary>
        /// Produces one aggregate row that summarises the whole cache.
        /// </summary>
        public async Task<DTOs.Assessment.ReportCache.CacheStatisticsDto> GetCacheStatisticsAsync()
        {
            try
            {
                var connection = _context.Database.GetDbConnection();
                if (connection.State != ConnectionState.Open)
                    await connection.OpenAsync();

                using var command = connection.CreateCommand();
                // Rows with a null CacheDate are excluded. Without a GROUP BY, the aggregate
                // always returns exactly one row, even when no rows match: the counts are then 0
                // and MIN and MAX are NULL. ClassCombinations counts the distinct concatenations
                // of year, term and class, and ignores stream.
                command.CommandText = @"
                        SELECT 
                            COUNT(DISTINCT StudentTermId) AS StudentCount,
                            COUNT(*) AS TotalRows,
                            COUNT(DISTINCT AcademicYear + Term + Class) AS ClassCombinations,
                            MIN(CacheDate) AS CacheCreated,
                            DATEDIFF(MINUTE, MIN(CacheDate), GETDATE()) AS CacheAgeMinutes,
                            MAX(CacheDate) AS LastRefreshed,
                            CASE WHEN COUNT(*) > 0 THEN 1 ELSE 0 END AS IsCacheReady
                        FROM dbo.ReportCardCache_Lower
                        WHERE CacheDate IS NOT NULL";

                using var reader = await command.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    // On an empty cache this gives counts of 0, CacheCreated null, an age of 0,
                    // IsCacheReady false and a LastRefreshed set to the current local time. The
                    // null checks on columns 3 to 5 exist for that case.
                    return new DTOs.Assessment.ReportCache.CacheStatisticsDto
                    {
                        StudentCount = reader.GetInt32(0),
                        TotalRows = reader.GetInt32(1),
                        ClassCombinations = reader.GetInt32(2),
                        CacheCreated = reader.IsDBNull(3) ? null : reader.GetDateTime(3),
                        CacheAgeMinutes = reader.IsDBNull(4) ? 0 : reader.GetInt32(4),
                        LastRefreshed = reader.IsDBNull(5) ? DateTime.Now : reader.GetDateTime(5),
                        IsCacheReady = reader.GetInt32(6) == 1
                    };
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error getting cache statistics: {ex.Message}");
            }

            // All-zero fallback, used only if the reader produced no row.
            return new DTOs.Assessment.ReportCache.CacheStatisticsDto
            {
                StudentCount = 0,
                TotalRows = 0,
                ClassCombinations = 0,
                IsCacheReady = false
            };
        }

        /// <summary>
        /// Returns one entry per year, term, class and stream group, in that sort order. The list
        /// is empty when the table has no rows.
        /// </summary>
        public async Task<List<DTOs.Assessment.ReportCache.CacheSummaryDto>> GetCacheSummaryAsync()
        {
            var summaries = new List<DTOs.Assessment.ReportCache.CacheSummaryDto>();

            try
            {
                var connection = _context.Database.GetDbConnection();
                if (connection.State != ConnectionState.Open)
                    await connection.OpenAsync();

                using var command = connection.CreateCommand();
                // CacheAgeMinutes measures from the newest row in each group. For example, if the
                // newest row is at 09:00 and the server time is 10:30, the age is 90. DATEDIFF
                // counts the minute boundaries crossed, not elapsed seconds divided by 60.
                command.CommandText = @"
                        SELECT 
                            AcademicYear,
                            Term,
                            Class,
                            Stream,
                            COUNT(DISTINCT StudentTermId) AS StudentCount,
                            COUNT(*) AS SubjectRecords,
                            MAX(CacheDate) AS CacheDate,
                            DATEDIFF(MINUTE, MAX(CacheDate), GETDATE()) AS CacheAgeMinutes
                        FROM dbo.ReportCardCache_Lower
                        GROUP BY AcademicYear, Term, Class, Stream
                        ORDER BY AcademicYear, Term, Class, Stream";

                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // Stream is the only column checked for NULL here. A NULL in any other column
                    // would make its typed getter throw, and the exception would be wrapped below.
                    summaries.Add(new DTOs.Assessment.ReportCache.CacheSummaryDto
                    {
                        AcademicYear = reader.GetString(0),
                        Term = reader.GetString(1),
                        Class = reader.GetString(2),
                        Stream = reader.IsDBNull(3) ? null : reader.GetString(3),
                        StudentCount = reader.GetInt32(4),
                        SubjectRecords = reader.GetInt32(5),
                        CacheDate = reader.GetDateTime(6),
                        CacheAgeMinutes = reader.GetInt32(7)
                    });
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error getting cache summary: {ex.Message}");
            }

            return summaries;
        }

        /// <summary>
        /// Counts the distinct students cached for one year, term and class. A null stream matches
        /// every stream of that class.
        /// </summary>
        public async Task<int> GetCachedStudentCountAsync(string academicYear, string term, string className, string? stream = null)
        {
            try
            {
                var connection = _context.Database.GetDbConnection();
                if (connection.State != ConnectionState.Open)
                    await connection.OpenAsync();

                using var command = connection.CreateCommand();
                // The "@Stream IS NULL OR" condition makes the stream filter optional, because a
                // null argument is sent as SQL NULL.
                command.CommandText = @"
                        SELECT COUNT(DISTINCT StudentTermId)
                        FROM dbo.ReportCardCache_Lower
                        WHERE AcademicYear = @AcademicYear
                          AND Term = @Term
                          AND Class = @Class
                          AND (@Stream IS NULL OR Stream = @Stream)";

                AddParameter(command, "@AcademicYear", DbType.String, 20, academicYear);
                AddParameter(command, "@Term", DbType.String, 20, term);
                AddParameter(command, "@Class", DbType.String, 50, className);
                AddParameter(command, "@Stream", DbType.String, 50, stream);

                // COUNT always returns a row, so the scalar result is an integer, 0 when nothing
                // matches.
                return Convert.ToInt32(await command.ExecuteScalarAsync());
            }
            catch (Exception ex)
            {
                throw new Exception($"Error getting cached student count: {ex.Message}");
            }
        }

        /// <summary>
        /// The cache counts as valid when at least one student is cached for the filters. Any
        /// exception from the count reaches the caller.
        /// </summary>
        public async Task<bool> IsCacheValidForFiltersAsync(string academicYear, string term, string className, string? stream = null)
        {
            var count = await GetCachedStudentCountAsync(academicYear, term, className, stream);
            return count > 0;
        }

        /// <summary>
        /// Each null filter removes its condition, so a call with all four filters null deletes
        /// every row. Returns true only when at least one row was removed.
        /// </summary>
        public async Task<bool> ClearCacheAsync(string? academicYear = null, string? term = null,
                                                string? className = null, string? stream = null)
        {
            try
            {
                var connection = _context.Database.GetDbConnection();
                if (connection.State != ConnectionState.Open)
                    await connection.OpenAsync();

                using var command = connection.CreateCommand();
                command.CommandText = @"
                        DELETE FROM dbo.ReportCardCache_Lower
                        WHERE (@AcademicYear IS NULL OR AcademicYear = @AcademicYear)
                          AND (@Term IS NULL OR Term = @Term)
                          AND (@Class IS NULL OR Class = @Class)
                          AND (@Stream IS NULL OR Stream = @Stream)";

                AddParameter(command, "@AcademicYear", DbType.String, 20, academicYear);
                AddParameter(command, "@Term", DbType.String, 20, term);
                AddParameter(command, "@Class", DbType.String, 50, className);
                AddParameter(command, "@Stream", DbType.String, 50, stream);

                var rowsAffected = await command.ExecuteNonQueryAsync();
                return rowsAffected > 0;
            }
            catch (Exception ex)
            {
                throw new Exception($"Error clearing cache: {ex.Message}");
            }
        }

        /// <summary>
        /// Sets the name and type without a size. A null value is sent as DBNull.Value, which the
        /// provider passes as SQL NULL.
        /// </summary>
        private void AddParameter(DbCommand command, string name, DbType type, object? value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = type;
            if (value == null)
                parameter.Value = DBNull.Value;
            else
                parameter.Value = value;
            command.Parameters.Add(parameter);
        }

        private void AddParameter(DbCommand command, string name, DbType type, int size, object? value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = type;
            // The size is applied only when it is positive, so a size of 0 leaves the length to
            // the provider.
            if (size > 0)
                parameter.Size = size;
            if (value == null)
                parameter.Value = DBNull.Value;
            else
                parameter.Value = value;
            command.Parameters.Add(parameter);
        }

        /// <summary>
        /// For a bool argument, the compiler picks this overload over the object? overloads,
        /// because an exact match beats boxing. The value can never be null.
        /// </summary>
        private void AddParameter(DbCommand command, string name, DbType type, bool value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = type;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }
    }
}
