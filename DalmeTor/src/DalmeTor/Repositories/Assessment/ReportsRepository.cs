/*
 * Stores, reads, updates and deletes report comment rules and term date records in SQL Server
 * through stored procedures, handing typed DTOs back and forth between callers and the database.
 * Each method opens its own connection and command from the one stored connection string, and the
 * using declarations dispose both when the method returns. No state other than that string is
 * shared, so the methods can be called in any order. Read methods map every row by column name,
 * turning database NULLs into C# nulls only for the columns that are allowed to be absent.
 */
using Microsoft.Data.SqlClient;
using DalmeTor.DTOs.Assessment;
using System.Data;

namespace DalmeTor.Repositories.Assessment
{
    public class ReportsRepository : IReportsRepository
    {
        /// <summary>
        /// Set once in the constructor and read by every method to build a fresh SqlConnection per
        /// call.
        /// </summary>
        private readonly string _connectionString;

        public ReportsRepository(IConfiguration config)
        {
            // Reads the connection string named "LocalConnection"; if the configuration lacks it
            // the value is null and the failure appears only when a method first opens a
            // connection.
            _connectionString = config.GetConnectionString("LocalConnection");
        }

        /// <summary>
        /// Inserts one comment rule by passing every field of the DTO to rpt_SaveReportComment;
        /// nothing is returned to the caller.
        /// </summary>
        public async Task SaveReportCommentAsync(SaveReportCommentDto comment)
        {
            using var connection = new SqlConnection(_connectionString);
            using var command = new SqlCommand("rpt_SaveReportComment", connection);
            command.CommandType = CommandType.StoredProcedure;

            command.Parameters.AddWithValue("@AcademicYear", comment.AcademicYear);
            command.Parameters.AddWithValue("@Term", comment.Term);
            command.Parameters.AddWithValue("@Class", comment.Class);
            command.Parameters.AddWithValue("@Stream", comment.Stream);
            command.Parameters.AddWithValue("@CommentType", comment.CommentType);
            command.Parameters.AddWithValue("@MinMark", comment.MinMark);
            command.Parameters.AddWithValue("@MaxMark", comment.MaxMark);
            // AddWithValue rejects a plain C# null, so the optional condition fields are swapped
            // for DBNull.Value; the cast to object lets the ?? operator mix a string with DBNull.
            command.Parameters.AddWithValue("@ConditionType", comment.ConditionType ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@ConditionValue", comment.ConditionValue ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@CommentText", comment.CommentText);

            // The connection is opened only after all parameters are attached, keeping it open
            // just for the single execution.
            await connection.OpenAsync();
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Returns every comment row the procedure yields for one academic year, term and class; an
        /// empty list, not null, comes back when nothing matches.
        /// </summary>
        public async Task<IEnumerable<ReportCommentDTO>> GetReportCommentsAsync(GetReportCommentsDto filter)
        {
            var comments = new List<ReportCommentDTO>();
            using var connection = new SqlConnection(_connectionString);
            using var command = new SqlCommand("rpt_GetReportComments", connection);
            command.CommandType = CommandType.StoredProcedure;

            // Only these three values filter the query, so comments for every stream of the class
            // are returned together.
            command.Parameters.AddWithValue("@AcademicYear", filter.AcademicYear);
            command.Parameters.AddWithValue("@Term", filter.Term);
            command.Parameters.AddWithValue("@Class", filter.Class);

            await connection.OpenAsync();
            using var reader = await command.ExecuteReaderAsync();

            // Column ordinals are looked up by name for each row, so the procedure's column order
            // does not matter but the column names must match exactly.
            while (await reader.ReadAsync())
            {
                // Only MinMark, MaxMark, ConditionType and ConditionValue are checked with
                // IsDBNull; the other columns must never be NULL, because GetString, GetInt32 and
                // GetBoolean throw on a NULL value.
                comments.Add(new ReportCommentDTO
                {
                    CommentId = reader.GetInt32(reader.GetOrdinal("CommentId")),
                    AcademicYear = reader.GetString(reader.GetOrdinal("AcademicYear")),
                    Term = reader.GetString(reader.GetOrdinal("Term")),
                    Class = reader.GetString(reader.GetOrdinal("Class")),
                    Stream = reader.GetString(reader.GetOrdinal("Stream")),
                    CommentType = reader.GetString(reader.GetOrdinal("CommentType")),
                    MinMark = reader.IsDBNull(reader.GetOrdinal("MinMark")) ? null : reader.GetDecimal(reader.GetOrdinal("MinMark")),
                    MaxMark = reader.IsDBNull(reader.GetOrdinal("MaxMark")) ? null : reader.GetDecimal(reader.GetOrdinal("MaxMark")),
                    ConditionType = reader.IsDBNull(reader.GetOrdinal("ConditionType")) ? null : reader.GetString(reader.GetOrdinal("ConditionType")),
                    ConditionValue = reader.IsDBNull(reader.GetOrdinal("ConditionValue")) ? null : reader.GetString(reader.GetOrdinal("ConditionValue")),
                    CommentText = reader.GetString(reader.GetOrdinal("CommentText")),
                    IsActive = reader.GetBoolean(reader.GetOrdinal("IsActive"))
                });
            }

            // The list is fully built before returning, so the reader and connection are already
            // done with when the caller enumerates it.
            return comments;
        }

        /// <summary>
        /// Removes the comment with the given id; an id that matches nothing is not reported back,
        /// since the affected row count is ignored.
        /// </summary>
        public async Task DeleteReportCommentAsync(int commentId)
        {
            using var connection = new SqlConnection(_connectionString);
            using var command = new SqlCommand("rpt_DeleteReportComments", connection);
            command.CommandType = CommandType.StoredProcedure;

            command.Parameters.AddWithValue("@CommentId", commentId);

            await connection.OpenAsync();
            await command.ExecuteNonQueryAsync();
        }

        public async Task<ReportCommentDTO?> GetReportCommentByIdAsync(int commentId)
        {
            using var connection = new SqlConnection(_connectionString);
            using var command = new SqlCommand("rpt_GetReportComments", connection);
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.AddWithValue("@CommentId", commentId);

            await connection.OpenAsync();

            using var reader = await command.ExecuteReaderAsync();
            // Only the first row is read; any further rows in the result are ignored.
            if (await reader.ReadAsync())
            {
                return new ReportCommentDTO
                {
                    CommentId = reader.GetInt32(reader.GetOrdinal("CommentId")),
                    AcademicYear = reader.GetString(reader.GetOrdinal("AcademicYear")),
                    Term = reader.GetString(reader.GetOrdinal("Term")),
                    Class = reader.GetString(reader.GetOrdinal("Class")),
                    Stream = reader.GetString(reader.GetOrdinal("Stream")),
                    CommentType = reader.GetString(reader.GetOrdinal("CommentType")),
                    MinMark = reader.IsDBNull(reader.GetOrdinal("MinMark")) ? null : reader.GetDecimal(reader.GetOrdinal("MinMark")),
                    MaxMark = reader.IsDBNull(reader.GetOrdinal("MaxMark")) ? null : reader.GetDecimal(reader.GetOrdinal("MaxMark")),
                    ConditionType = reader.IsDBNull(reader.GetOrdinal("ConditionType")) ? null : reader.GetString(reader.GetOrdinal("ConditionType")),
                    ConditionValue = reader.IsDBNull(reader.GetOrdinal("ConditionValue")) ? null : reader.GetString(reader.GetOrdinal("ConditionValue")),
                    CommentText = reader.GetString(reader.GetOrdinal("CommentText")),
                    IsActive = reader.GetBoolean(reader.GetOrdinal("IsActive"))
                };
            }

            // Null signals that no row matched the id, letting the caller distinguish a missing
            // comment from a failure, which surfaces as an exception.
            return null;
        }

        /// <summary>
        /// Sends the same fields as the save method plus the id of the row to change, so both
        /// methods share the SaveReportCommentDto shape.
        /// </summary>
        public async Task UpdateReportCommentAsync(int commentId, SaveReportCommentDto comment)
        {
            using var connection = new SqlConnection(_connectionString);
            using var command = new SqlCommand("rpt_UpdateReportComments", connection);
            command.CommandType = CommandType.StoredProcedure;

            // The id is passed separately from the DTO, so the DTO itself does not need to carry
            // it.
            command.Parameters.AddWithValue("@CommentId", commentId);
            command.Parameters.AddWithValue("@AcademicYear", comment.AcademicYear);
            command.Parameters.AddWithValue("@Term", comment.Term);
            command.Parameters.AddWithValue("@Class", comment.Class);
            command.Parameters.AddWithValue("@Stream", comment.Stream);
            command.Parameters.AddWithValue("@CommentType", comment.CommentType);
            command.Parameters.AddWithValue("@MinMark", comment.MinMark);
            command.Parameters.AddWithValue("@MaxMark", comment.MaxMark);
            command.Parameters.AddWithValue("@ConditionType", comment.ConditionType ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@ConditionValue", comment.ConditionValue ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@CommentText", comment.CommentText);

            await connection.OpenAsync();
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Writes the begin, end and next-begin dates for one academic year and term through
        /// sch_SetTermDates.
        /// </summary>
        public async Task SetTermDatesAsync(SetTermDatesDto termDates)
        {
            using var connection = new SqlConnection(_connectionString);
            using var command = new SqlCommand("sch_SetTermDates", connection);
            command.CommandType = CommandType.StoredProcedure;

            command.Parameters.AddWithValue("@AcademicYear", termDates.AcademicYear);
            command.Parameters.AddWithValue("@Term", termDates.Term);
            // The dates are passed as the DTO holds them, with no check here that TermBegin
            // precedes TermEnd or NextTermBegin.
            command.Parameters.AddWithValue("@TermBegin", termDates.TermBegin);
            command.Parameters.AddWithValue("@TermEnd", termDates.TermEnd);
            command.Parameters.AddWithValue("@NextTermBegin", termDates.NextTermBegin);

            await connection.OpenAsync();
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Looks up the dates stored for one academic year and term and maps the first row into a
        /// TermSetupDto.
        /// </summary>
        public async Task<TermSetupDto> GetTermSetupAsync(string academicYear, string term)
        {
            using var connection = new SqlConnection(_connectionString);
            using var command = new SqlCommand("sch_GetTermDates", connection);
            command.CommandType = CommandType.StoredProcedure;

            command.Parameters.AddWithValue("@AcademicYear", academicYear);
            command.Parameters.AddWithValue("@Term", term);

            await connection.OpenAsync();
            using var reader = await command.ExecuteReaderAsync();

            // Any of the three dates may be NULL in the database and becomes a null DateTime in
            // the DTO, for example a term whose end is not yet set.
            if (await reader.ReadAsync())
            {
                    return new TermSetupDto
                    {
                    AcademicYear = reader.GetString(reader.GetOrdinal("AcademicYear")),
                    Term = reader.GetString(reader.GetOrdinal("Term")),
                    TermBegin = reader.IsDBNull(reader.GetOrdinal("TermBegin")) ? null : reader.GetDateTime(reader.GetOrdinal("TermBegin")),
                    TermEnd = reader.IsDBNull(reader.GetOrdinal("TermEnd")) ? null : reader.GetDateTime(reader.GetOrdinal("TermEnd")),
                    NextTermBegin = reader.IsDBNull(reader.GetOrdinal("NextTermBegin")) ? null : reader.GetDateTime(reader.GetOrdinal("NextTermBegin"))
                    };
            }

            // Reached when the procedure returns no row for the given year and term.
            return null;
        }

        /// <summary>
        /// Lists term setups, either for every year or, when a year is given, for that year only.
        /// </summary>
        public async Task<IEnumerable<TermSetupDto>> GetAllTermSetupsAsync(string? academicYear = null)
        {
            var termSetups = new List<TermSetupDto>();
            using var connection = new SqlConnection(_connectionString);
            using var command = new SqlCommand("sp_TermSetup", connection);
            command.CommandType = CommandType.StoredProcedure;

            // A null or empty year leaves @AcademicYear off the command entirely rather than
            // sending an empty string, so the procedure sees no filter value at all.
            if (!string.IsNullOrEmpty(academicYear))
            {
                command.Parameters.AddWithValue("@AcademicYear", academicYear);
            }

            await connection.OpenAsync();
            using var reader = await command.ExecuteReaderAsync();

            // Each row is mapped the same way as in the single-term lookup, with nullable date
            // columns guarded by IsDBNull.
            while (await reader.ReadAsync())
            {
                termSetups.Add(new TermSetupDto
                {
                    AcademicYear = reader.GetString(reader.GetOrdinal("AcademicYear")),
                    Term = reader.GetString(reader.GetOrdinal("Term")),
                    TermBegin = reader.IsDBNull(reader.GetOrdinal("TermBegin")) ? null : reader.GetDateTime(reader.GetOrdinal("TermBegin")),
                    TermEnd = reader.IsDBNull(reader.GetOrdinal("TermEnd")) ? null : reader.GetDateTime(reader.GetOrdinal("TermEnd")),
                    NextTermBegin = reader.IsDBNull(reader.GetOrdinal("NextTermBegin")) ? null : reader.GetDateTime(reader.GetOrdinal("NextTermBegin"))
                });
            }

            // An empty list is returned when no term setups exist for the filter.
            return termSetups;
        }

    }
}
