/*
 * Reads and writes the admin area's data through one SchoolDbContext, by two routes. User
 * accounts, holidays and the dashboard counts go through Entity Framework Core entity sets, LINQ
 * projections and SaveChangesAsync. Grade descriptors and their remarks, grade scales, subjects,
 * comments and term settings go through ADO.NET commands run on the context's own connection,
 * nearly all of them stored procedures. Each of those methods opens that connection, builds typed
 * parameters and, for reads, maps result columns into DTOs by position or by name. On any error it
 * rethrows a plain Exception whose message names the operation, and three private helpers build
 * the parameters that the descriptor and remark writes share.
 */
using Microsoft.EntityFrameworkCore;
using PelnoNo.Data;
using PelnoNo.DTOs.Admin;
using PelnoNo.Models.Admin;
using PelnoNo.Models.Assessment;
using DalmeTor.Models.Finance;
using DalmeTor.Models.Information;
using System.Data;
using System.Text.Json;
using System.Data.Common;

namespace PelnoNo.Repositories.Admin
{
    /// <summary>
    /// One instance answers both interfaces, so the grade-scale methods and the other admin methods
    /// run on the same injected context, and with it the same database connection and change
    /// tracker.
    /// </summary>
    public class AdminRepository : IAdminRepository, IGradeScaleRepository
    {
        /// <summary>
        /// The only state the class holds. EF queries, SaveChangesAsync calls and raw commands all
        /// go through it. An entity loaded by FindAsync in one call stays tracked for later calls
        /// on the same context, and FindAsync then returns that tracked copy without querying
        /// again.
        /// </summary>
        private readonly SchoolDbContext _context;

        /// <summary>
        /// Stores the context as given, with no null check, so a null context only shows up as an
        /// exception on the first member call.
        /// </summary>
        public AdminRepository(SchoolDbContext context)
        {
            _context = context;
        }


        // ==================== USER ACCOUNTS ====================

        public async Task<List<UserAccountDTO>> GetUsersAsync(UserFilterDTO filter)
        {
            // Starts from the whole Users set. Each non-blank filter below adds another Where, so
            // the filters combine with AND, and nothing runs against the database until
            // ToListAsync at the end.
            var query = _context.Users.AsQueryable();

            // Apply filters
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                // The term and each searched column are lowercased inside the query, so matching
                // ignores case. A null column becomes an empty string and simply fails to match.
                // Example: a term of 'ANN' becomes 'ann' and matches a FullName of 'Joanne' or an
                // Email starting 'anna', because Contains matches anywhere in the value.
                var search = filter.SearchTerm.ToLower();
                query = query.Where(x =>
                    (x.Username ?? "").ToLower().Contains(search) ||
                    (x.FullName ?? "").ToLower().Contains(search) ||
                    (x.Email ?? "").ToLower().Contains(search));
            }

            // Role, Department and Status use plain equality with the filter text. A blank or
            // whitespace-only filter skips the condition entirely rather than matching empty
            // columns.
            if (!string.IsNullOrWhiteSpace(filter.Role))
            {
                query = query.Where(x => x.Role == filter.Role);
            }

            if (!string.IsNullOrWhiteSpace(filter.Department))
            {
                query = query.Where(x => x.Department == filter.Department);
            }

            if (!string.IsNullOrWhiteSpace(filter.Status))
            {
                query = query.Where(x => x.Status == filter.Status);
            }

            // The projection is part of the SQL, so only the DTO's columns are fetched, and null
            // text columns come back as empty strings. Sorting by Id descending lists the highest
            // ids first.
            return await query
                .Select(x => new UserAccountDTO
                {
                    Id = x.Id,
                    Username = x.Username ?? string.Empty,
                    FullName = x.FullName ?? string.Empty,
                    Email = x.Email ?? string.Empty,
                    Role = x.Role ?? string.Empty,
                    Department = x.Department ?? string.Empty,
                    Status = x.Status ?? string.Empty,
                    LastLogin = x.LastLogin
                })
                .OrderByDescending(x => x.Id)
                .ToListAsync();
        }

        /// <summary>
        /// Returns null for an unknown id. Otherwise it applies the same null-to-empty mapping as
        /// GetUsersAsync, but built in memory from the loaded entity.
        /// </summary>
        public async Task<UserAccountDTO?> GetUserByIdAsync(int id)
        {
            var user = await _context.Users.FindAsync(id);
            if (user == null) return null;

            return new UserAccountDTO
            {
                Id = user.Id,
                Username = user.Username ?? string.Empty,
                FullName = user.FullName ?? string.Empty,
                Email = user.Email ?? string.Empty,
                Role = user.Role ?? string.Empty,
                Department = user.Department ?? string.Empty,
                Status = user.Status ?? string.Empty,
                LastLogin = user.LastLogin
            };
        }

        /// <summary>
        /// Inserts one user with whatever values it is given. Uniqueness of username or email is
        /// not checked here; UserExistsAsync is the query for that.
        /// </summary>
        public async Task<bool> CreateUserAsync(CreateUserDTO dto)
        {
            // Only the BCrypt hash of dto.Password is stored; the plain password never reaches the
            // entity. A new account gets Status PENDING but IsActive true. The two flags are
            // separate: ApproveUserAsync changes only Status, and the dashboard counts look at
            // IsActive, so pending accounts are already counted there.
            var user = new User
            {
                Username = dto.Username,
                FullName = dto.FullName,
                Email = dto.Email,
                PasswordHash = BCrypt.Net.BCrypt.HashPassword(dto.Password),
                Role = dto.Role,
                Department = dto.Department,
                Status = "PENDING", // New accounts wait for approval
                IsActive = true,
                CreatedAt = DateTime.UtcNow
            };

            await _context.Users.AddAsync(user);
            var result = await _context.SaveChangesAsync();
            // SaveChangesAsync returns the number of rows written. A single insert gives 1, hence
            // true. A database error throws rather than returning false.
            return result > 0;
        }

        /// <summary>
        /// Looks up the user by dto.Id and returns false, writing nothing, when no such user
        /// exists.
        /// </summary>
        public async Task<bool> UpdateUserAsync(UpdateUserDTO dto)
        {
            var user = await _context.Users.FindAsync(dto.Id);
            if (user == null) return false;

            // Only FullName, Email, Role, Department and Status are copied. Username,
            // PasswordHash, IsActive and CreatedAt keep their stored values, and a null in the DTO
            // overwrites its column with null.
            user.FullName = dto.FullName;
            user.Email = dto.Email;
            user.Role = dto.Role;
            user.Department = dto.Department;
            user.Status = dto.Status;
            user.UpdatedAt = DateTime.UtcNow;

            // The entity is already tracked from FindAsync. Update marks every property modified,
            // so all columns are written, and SaveChangesAsync reports one row even when none of
            // the values actually changed.
            _context.Users.Update(user);
            var result = await _context.SaveChangesAsync();
            return result > 0;
        }

        /// <summary>
        /// Removes the row outright. Returns false when the id is unknown.
        /// </summary>
        public async Task<bool> DeleteUserAsync(int id)
        {
            var user = await _context.Users.FindAsync(id);
            if (user == null) return false;

            _context.Users.Remove(user);
            var result = await _context.SaveChangesAsync();
            return result > 0;
        }

        /// <summary>
        /// Sets Status to ACTIVE whatever it was before, so approving an already active account
        /// also writes the row and returns true.
        /// </summary>
        public async Task<bool> ApproveUserAsync(int userId)
        {
            var user = await _context.Users.FindAsync(userId);
            if (user == null) return false;

            // IsActive is left as it is; only the status text changes, together with UpdatedAt.
            user.Status = "ACTIVE";
            user.UpdatedAt = DateTime.UtcNow;

            _context.Users.Update(user);
            var result = await _context.SaveChangesAsync();
            return result > 0;
        }

        /// <summary>
        /// True when any user already has this username or this email; either match is enough.
        /// These are equality tests run in the database, so whether letter case matters follows the
        /// column collation.
        /// </summary>
        public async Task<bool> UserExistsAsync(string username, string email)
        {
            return await _context.Users.AnyAsync(u => u.Username == username || u.Email == email);
        }

        // ==================== GRADE DESCRIPTORS ====================

        public async Task<List<GradeDescriptorDTO>> GetDescriptorsAsync()
        {
            // Builds the full descriptor list with each descriptor's remarks nested inside it. An
            // empty result set gives an empty list.
            var descriptors = new List<GradeDescriptorDTO>();

            try
            {
                // Uses the context's own connection rather than a new one. It is not wrapped in a
                // using, so it is not disposed here and stays owned by the context.
                var connection = _context.Database.GetDbConnection();
                {
                    // Opening through the context, rather than on the connection object, lets EF
                    // Core know the connection is open. Every ADO.NET method below repeats this
                    // call.
                    await _context.Database.OpenConnectionAsync();

                    using (var command = connection.CreateCommand())
                    {
                        // The stored procedure takes no parameters
                        command.CommandText = "asstsp_GetGradeDescriptors";
                        command.CommandType = CommandType.StoredProcedure;

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            // Each row carries descriptor fields in columns 0 to 7 and at most one
                            // remark in columns 8 to 12, so a descriptor with three remarks
                            // arrives as three rows. The dictionary, keyed by DescriptorId, folds
                            // those rows into one DTO and gathers the remarks.
                            var descriptorDict = new Dictionary<int, GradeDescriptorDTO>();

                            while (await reader.ReadAsync())
                            {
                                var descriptorId = reader.GetInt32(0);
                                // Only the first row seen for an id fills the descriptor fields;
                                // later rows for that id only add their remark. Null text becomes
                                // empty and null numbers become 0. A null IsActive counts as
                                // active, because IsDBNull makes the OR true before GetBoolean is
                                // called.
                                if (!descriptorDict.ContainsKey(descriptorId))
                                {
                                    descriptorDict[descriptorId] = new GradeDescriptorDTO
                                    {
                                        DescriptorId = descriptorId,
                                        Grade = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                                        DescriptorName = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                                        GradeLevel = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                                        MinMark = reader.IsDBNull(4) ? 0 : reader.GetDecimal(4),
                                        MaxMark = reader.IsDBNull(5) ? 0 : reader.GetDecimal(5),
                                        SortOrder = reader.IsDBNull(6) ? 0 : reader.GetInt32(6),
                                        IsActive = reader.IsDBNull(7) || reader.GetBoolean(7),
                                        Remarks = new List<GradeRemarkDTO>()
                                    };
                                }

                                // A null remark id means that row has no remark to add. A
                                // descriptor whose rows all have null there ends up with an empty
                                // Remarks list rather than being left out.
                                if (!reader.IsDBNull(8)) // RemarkId
                                {
                                    var remark = new GradeRemarkDTO
                                    {
                                        RemarkId = reader.GetInt32(8),
                                        DescriptorId = descriptorId,
                                        MinMark = reader.IsDBNull(9) ? 0 : reader.GetDecimal(9),
                                        MaxMark = reader.IsDBNull(10) ? 0 : reader.GetDecimal(10),
                                        RemarkText = reader.IsDBNull(11) ? string.Empty : reader.GetString(11),
                                        IsActive = reader.IsDBNull(12) || reader.GetBoolean(12)
                                    };
                                    descriptorDict[descriptorId].Remarks.Add(remark);
                                }
                            }

                            // Dictionary order is not relied on: descriptors are sorted by
                            // SortOrder and each one's remarks by MinMark. Example: remarks with
                            // MinMark 50, 0 and 75 come out as 0, 50, 75. Ties keep their arrival
                            // order, since OrderBy is stable.
                            descriptors = descriptorDict.Values
                                .OrderBy(d => d.SortOrder)
                                .Select(d =>
                                {
                                    d.Remarks = d.Remarks.OrderBy(r => r.MinMark).ToList();
                                    return d;
                                })
                                .ToList();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a cast error from an unexpected column type, is rethrown
                // as a plain Exception carrying only the original message text, without the
                // original as InnerException. Callers therefore catch Exception and can tell
                // failures apart only by message. Every ADO.NET method here ends with this same
                // pattern.
                throw new Exception($"Error getting descriptors: {ex.Message}");
            }

            return descriptors;
        }

        /// <summary>
        /// Fetches one descriptor and its remarks in the same row shape as GetDescriptorsAsync,
        /// passing the id as an Int32 parameter.
        /// </summary>
        public async Task<GradeDescriptorDTO?> GetDescriptorByIdAsync(int descriptorId)
        {
            // This default instance is what gets returned when the procedure yields no rows. An
            // unknown id therefore comes back as a DTO with default field values rather than as
            // null.
            var descriptor = new GradeDescriptorDTO();

            try
            {
                var connection = _context.Database.GetDbConnection();
                {
                    await _context.Database.OpenConnectionAsync();

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "asstsp_GetDescriptorById";
                        command.CommandType = CommandType.StoredProcedure;

                        var param = command.CreateParameter();
                        param.ParameterName = "@DescriptorId";
                        param.DbType = DbType.Int32;
                        param.Value = descriptorId;
                        command.Parameters.Add(param);

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            // The first row fills the descriptor fields. Every row, the first one
                            // included, may add a remark: the same folding as the list method, but
                            // for a single id.
                            bool descriptorLoaded = false;

                            while (await reader.ReadAsync())
                            {
                                if (!descriptorLoaded)
                                {
                                    descriptor = new GradeDescriptorDTO
                                    {
                                        DescriptorId = reader.GetInt32(0),
                                        Grade = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                                        DescriptorName = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                                        GradeLevel = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                                        MinMark = reader.IsDBNull(4) ? 0 : reader.GetDecimal(4),
                                        MaxMark = reader.IsDBNull(5) ? 0 : reader.GetDecimal(5),
                                        SortOrder = reader.IsDBNull(6) ? 0 : reader.GetInt32(6),
                                        IsActive = reader.IsDBNull(7) || reader.GetBoolean(7),
                                        Remarks = new List<GradeRemarkDTO>()
                                    };
                                    descriptorLoaded = true;
                                }

                                if (!reader.IsDBNull(8)) // RemarkId
                                {
                                    // The remark's DescriptorId comes from the method argument,
                                    // not from column 0.
                                    var remark = new GradeRemarkDTO
                                    {
                                        RemarkId = reader.GetInt32(8),
                                        DescriptorId = descriptorId,
                                        MinMark = reader.IsDBNull(9) ? 0 : reader.GetDecimal(9),
                                        MaxMark = reader.IsDBNull(10) ? 0 : reader.GetDecimal(10),
                                        RemarkText = reader.IsDBNull(11) ? string.Empty : reader.GetString(11),
                                        IsActive = reader.IsDBNull(12) || reader.GetBoolean(12)
                                    };
                                    // Remarks keep the order in which the rows arrive; no MinMark
                                    // sort is applied here.
                                    descriptor.Remarks.Add(remark);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error getting descriptor by ID: {ex.Message}");
            }

            return descriptor;
        }

        /// <summary>
        /// Reports success from the procedure's scalar result rather than from a row count.
        /// ExecuteScalarAsync returns the first column of the first row, or null when there is no
        /// row.
        /// </summary>
        public async Task<bool> DeleteDescriptorAsync(int descriptorId)
        {
            try
            {
                var connection = _context.Database.GetDbConnection();
                {
                    await _context.Database.OpenConnectionAsync();

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "asstsp_DeleteDescriptor";
                        command.CommandType = CommandType.StoredProcedure;

                        var param = command.CreateParameter();
                        param.ParameterName = "@DescriptorId";
                        param.DbType = DbType.Int32;
                        param.Value = descriptorId;
                        command.Parameters.Add(param);

                        var result = await command.ExecuteScalarAsync();
                        // True only for a non-null value that converts to a positive int, such as
                        // 1. A result of 0, or a null scalar, gives false. A DBNull scalar makes
                        // Convert.ToInt32 throw, and the catch below rewraps that.
                        return result != null && Convert.ToInt32(result) > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error deleting descriptor: {ex.Message}");
            }
        }

        /// <summary>
        /// Lists only the active remarks of one descriptor, ascending by MinMark. It uses inline
        /// SQL with a bound parameter rather than a procedure, so the id never becomes part of the
        /// SQL text.
        /// </summary>
        public async Task<List<GradeRemarkDTO>> GetRemarksByDescriptorAsync(int descriptorId)
        {
            var remarks = new List<GradeRemarkDTO>();

            try
            {
                var connection = _context.Database.GetDbConnection();
                {
                    await _context.Database.OpenConnectionAsync();

                    using (var command = connection.CreateCommand())
                    {
                        // SELECT * means the columns are read by position below. The mapping
                        // assumes the table's column order: id, descriptor id, min mark, max mark,
                        // remark text, active flag.
                        command.CommandText = "SELECT * FROM sch_GradeRemark WHERE DescriptorId = @DescriptorId AND IsActive = 1 ORDER BY MinMark";
                        command.CommandType = CommandType.Text;

                        var param = command.CreateParameter();
                        param.ParameterName = "@DescriptorId";
                        param.DbType = DbType.Int32;
                        param.Value = descriptorId;
                        command.Parameters.Add(param);

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                // Only RemarkText is null-checked. A null in any other column
                                // makes its typed getter throw, and the catch turns that into the
                                // wrapped error.
                                remarks.Add(new GradeRemarkDTO
                                {
                                    RemarkId = reader.GetInt32(0),
                                    DescriptorId = reader.GetInt32(1),
                                    MinMark = reader.GetDecimal(2),
                                    MaxMark = reader.GetDecimal(3),
                                    RemarkText = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                                    IsActive = reader.GetBoolean(5)
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error getting remarks: {ex.Message}");
            }

            return remarks;
        }

        /// <summary>
        /// Uses the same scalar success rule as DeleteDescriptorAsync, keyed by the remark id.
        /// </summary>
        public async Task<bool> DeleteRemarkAsync(int remarkId)
        {
            try
            {
                var connection = _context.Database.GetDbConnection();
                {
                    await _context.Database.OpenConnectionAsync();

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "asstsp_DeleteRemark";
                        command.CommandType = CommandType.StoredProcedure;

                        var param = command.CreateParameter();
                        param.ParameterName = "@RemarkId";
                        param.DbType = DbType.Int32;
                        param.Value = remarkId;
                        command.Parameters.Add(param);

                        var result = await command.ExecuteScalarAsync();
                        return result != null && Convert.ToInt32(result) > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error deleting remark: {ex.Message}");
            }
        }

        /// <summary>
        /// Inserts a descriptor without its remarks. DescriptorId, IsActive and Remarks are not
        /// sent, so remarks are written separately, through InsertRemarkAsync or SaveRemarkAsync,
        /// once the new id is known.
        /// </summary>
        public async Task<int> InsertDescriptorAsync(GradeDescriptorDTO descriptor)
        {
            try
            {
                var connection = _context.Database.GetDbConnection();
                {
                    await _context.Database.OpenConnectionAsync();

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "asstsp_InsertDescriptor";
                        command.CommandType = CommandType.StoredProcedure;

                        // String values go through the sized helper, which sends DBNull for a null
                        // value. The widths 5, 50 and 50 are the parameter sizes declared to the
                        // provider.
                        AddParameter(command, "@Grade", DbType.String, 5, descriptor.Grade);
                        AddParameter(command, "@DescriptorName", DbType.String, 50, descriptor.DescriptorName);
                        AddParameter(command, "@GradeLevel", DbType.String, 50, descriptor.GradeLevel);
                        AddDecimalParameter(command, "@MinMark", descriptor.MinMark);
                        AddDecimalParameter(command, "@MaxMark", descriptor.MaxMark);
                        AddParameter(command, "@SortOrder", DbType.Int32, descriptor.SortOrder);

                        var result = await command.ExecuteScalarAsync();
                        // The scalar is taken as the new descriptor's id. Convert.ToInt32 turns a
                        // null scalar into 0, so 0 means no id came back.
                        return Convert.ToInt32(result);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error inserting descriptor: {ex.Message}");
            }
        }

        /// <summary>
        /// Sends the whole descriptor, IsActive included, keyed by DescriptorId. Its remarks are
        /// not touched.
        /// </summary>
        public async Task<bool> UpdateDescriptorAsync(GradeDescriptorDTO descriptor)
        {
            try
            {
                var connection = _context.Database.GetDbConnection();
                {
                    await _context.Database.OpenConnectionAsync();

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "asstsp_UpdateDescriptor";
                        command.CommandType = CommandType.StoredProcedure;

                        AddParameter(command, "@DescriptorId", DbType.Int32, descriptor.DescriptorId);
                        AddParameter(command, "@Grade", DbType.String, 5, descriptor.Grade);
                        AddParameter(command, "@DescriptorName", DbType.String, 50, descriptor.DescriptorName);
                        AddParameter(command, "@GradeLevel", DbType.String, 50, descriptor.GradeLevel);
                        AddDecimalParameter(command, "@MinMark", descriptor.MinMark);
                        AddDecimalParameter(command, "@MaxMark", descriptor.MaxMark);
                        AddParameter(command, "@SortOrder", DbType.Int32, descriptor.SortOrder);
                        AddParameter(command, "@IsActive", DbType.Boolean, descriptor.IsActive);

                        var result = await command.ExecuteScalarAsync();
                        // There is no null test before the conversion, but Convert.ToInt32 maps
                        // null to 0, so a missing scalar still yields false.
                        return Convert.ToInt32(result) > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error updating descriptor: {ex.Message}");
            }
        }

        /// <summary>
        /// Adds one remark under remark.DescriptorId and returns the scalar as the new remark id,
        /// or 0 when the scalar is null.
        /// </summary>
        public async Task<int> InsertRemarkAsync(GradeRemarkDTO remark)
        {
            try
            {
                var connection = _context.Database.GetDbConnection();
                {
                    await _context.Database.OpenConnectionAsync();

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "asstsp_InsertRemark";
                        command.CommandType = CommandType.StoredProcedure;

                        AddParameter(command, "@DescriptorId", DbType.Int32, remark.DescriptorId);
                        AddDecimalParameter(command, "@MinMark", remark.MinMark);
                        AddDecimalParameter(command, "@MaxMark", remark.MaxMark);
                        AddParameter(command, "@RemarkText", DbType.String, 200, remark.RemarkText);
                        AddParameter(command, "@IsActive", DbType.Boolean, remark.IsActive);

                        var result = await command.ExecuteScalarAsync();
                        return Convert.ToInt32(result);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error inserting remark: {ex.Message}");
            }
        }

        /// <summary>
        /// Rewrites one remark, keyed by RemarkId, sending all five other values. Success means a
        /// positive scalar, as in UpdateDescriptorAsync.
        /// </summary>
        public async Task<bool> UpdateRemarkAsync(GradeRemarkDTO remark)
        {
            try
            {
                var connection = _context.Database.GetDbConnection();
                {
                    await _context.Database.OpenConnectionAsync();

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "asstsp_UpdateRemark";
                        command.CommandType = CommandType.StoredProcedure;

                        AddParameter(command, "@RemarkId", DbType.Int32, remark.RemarkId);
                        AddParameter(command, "@DescriptorId", DbType.Int32, remark.DescriptorId);
                        AddDecimalParameter(command, "@MinMark", remark.MinMark);
                        AddDecimalParameter(command, "@MaxMark", remark.MaxMark);
                        AddParameter(command, "@RemarkText", DbType.String, 200, remark.RemarkText);
                        AddParameter(command, "@IsActive", DbType.Boolean, remark.IsActive);

                        var result = await command.ExecuteScalarAsync();
                        return Convert.ToInt32(result) > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error updating remark: {ex.Message}");
            }
        }

        // ==================== GRADE SCALE ====================

        public async Task<List<AdminGradeScaleDTO>> GetGradeScalesAsync(GradeScaleFilterDTO? filter)
        {
            // Runs the grade-scale query with up to three optional filters. A null filter object
            // means no filtering at all.
            var results = new List<AdminGradeScaleDTO>();

            try
            {
                var connection = _context.Database.GetDbConnection();
                {
                    await _context.Database.OpenConnectionAsync();

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "asstsp_GetGradeScales";
                        command.CommandType = CommandType.StoredProcedure;

                        // The stored procedure expects exactly 3 parameters
                        // @GradeLevel, @LevelType, @Grade

                        // Parameter 1: @GradeLevel
                        var gradeLevelParam = command.CreateParameter();
                        gradeLevelParam.ParameterName = "@GradeLevel";
                        gradeLevelParam.DbType = DbType.String;
                        gradeLevelParam.Size = 50;
                        // Whitespace-only values are sent as DBNull, the same as missing ones; the
                        // check rules out a null filter before filter.GradeLevel is read.
                        gradeLevelParam.Value = !string.IsNullOrWhiteSpace(filter?.GradeLevel)
                            ? (object)filter.GradeLevel
                            : DBNull.Value;
                        command.Parameters.Add(gradeLevelParam);

                        // Parameter 2: @LevelType
                        var levelTypeParam = command.CreateParameter();
                        levelTypeParam.ParameterName = "@LevelType";
                        levelTypeParam.DbType = DbType.String;
                        levelTypeParam.Size = 50;
                        levelTypeParam.Value = !string.IsNullOrWhiteSpace(filter?.LevelType)
                            ? (object)filter.LevelType
                            : DBNull.Value;
                        command.Parameters.Add(levelTypeParam);

                        // Parameter 3: @Grade
                        var gradeParam = command.CreateParameter();
                        gradeParam.ParameterName = "@Grade";
                        gradeParam.DbType = DbType.String;
                        // Grade is sized to one character here and in the grade-scale insert and
                        // update, while the descriptor writes size their Grade parameter at 5.
                        gradeParam.Size = 1;
                        gradeParam.Value = !string.IsNullOrWhiteSpace(filter?.Grade)
                            ? (object)filter.Grade
                            : DBNull.Value;
                        command.Parameters.Add(gradeParam);

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                // Columns 0 to 5 are read by position. The Remark column is not
                                // read here and keeps the DTO's default; only
                                // GetGradeScaleByIdAsync fills it, from column 6.
                                results.Add(new AdminGradeScaleDTO
                                {
                                    GradeId = reader.GetInt32(0),
                                    Grade = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                                    MinMark = reader.IsDBNull(2) ? 0 : reader.GetDecimal(2),
                                    MaxMark = reader.IsDBNull(3) ? 0 : reader.GetDecimal(3),
                                    GradeLevel = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                                    Descriptor = reader.IsDBNull(5) ? string.Empty : reader.GetString(5)
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error executing asstsp_GetGradeScales: {ex.Message}");
            }

            return results;
        }

        /// <summary>
        /// Returns the first row mapped to a DTO, Remark from column 6 included, or null when the
        /// procedure returns no row. Any further rows are ignored.
        /// </summary>
        public async Task<AdminGradeScaleDTO?> GetGradeScaleByIdAsync(int id)
        {
            try
            {
                var connection = _context.Database.GetDbConnection();
                {
                    await _context.Database.OpenConnectionAsync();

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "asstsp_GetGradeScaleById";
                        command.CommandType = CommandType.StoredProcedure;

                        var param = command.CreateParameter();
                        param.ParameterName = "@GradeId";
                        param.DbType = DbType.Int32;
                        param.Value = id;
                        command.Parameters.Add(param);

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            if (await reader.ReadAsync())
                            {
                                // Returning from inside the using blocks still disposes the reader
                                // and the command before the method completes.
                                return new AdminGradeScaleDTO
                                {
                                    GradeId = reader.GetInt32(0),
                                    Grade = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                                    MinMark = reader.IsDBNull(2) ? 0 : reader.GetDecimal(2),
                                    MaxMark = reader.IsDBNull(3) ? 0 : reader.GetDecimal(3),
                                    GradeLevel = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                                    Descriptor = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                                    Remark = reader.IsDBNull(6) ? string.Empty : reader.GetString(6)
                                };
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error executing asstsp_GetGradeScaleById: {ex.Message}");
            }

            // Reached only when the reader had no row.
            return null;
        }

        public async Task<int> CreateGradeScaleAsync(CreateAdminGradeScaleDTO dto)
        {
            try
            {
                var connection = _context.Database.GetDbConnection();
                {
                    await _context.Database.OpenConnectionAsync();

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "asstsp_InsertGradeScale";
                        command.CommandType = CommandType.StoredProcedure;

                        // All 7 parameters, in the procedure's order
                        // First, the OUTPUT parameter (TARGET_GRADE_ID)
                        var outputParam = command.CreateParameter();
                        outputParam.ParameterName = "@GradeId";
                        outputParam.DbType = DbType.Int32;
                        // Output only, so no value is sent. The provider fills Value once
                        // execution completes, which is why it is read only after
                        // ExecuteNonQueryAsync.
                        outputParam.Direction = ParameterDirection.Output;
                        command.Parameters.Add(outputParam);

                        // Parameter 2: Grade (ValueNew)
                        var gradeParam = command.CreateParameter();
                        gradeParam.ParameterName = "@Grade";
                        gradeParam.DbType = DbType.String;
                        gradeParam.Size = 1;
                        gradeParam.Value = dto.Grade;
                        command.Parameters.Add(gradeParam);

                        // Parameter 3: MinMark
                        var minMarkParam = command.CreateParameter();
                        minMarkParam.ParameterName = "@MinMark";
                        minMarkParam.DbType = DbType.Decimal;
                        // Precision 5 with scale 2 allows values up to 999.99 with two decimal
                        // places; a mark of 87.5 is sent as 87.50. AddDecimalParameter and every
                        // other MinMark and MaxMark parameter in this class use the same shape.
                        minMarkParam.Precision = 5;
                        minMarkParam.Scale = 2;
                        minMarkParam.Value = dto.MinMark;
                        command.Parameters.Add(minMarkParam);

                        // Parameter 4: MaxMark
                        var maxMarkParam = command.CreateParameter();
                        maxMarkParam.ParameterName = "@MaxMark";
                        maxMarkParam.DbType = DbType.Decimal;
                        maxMarkParam.Precision = 5;
                        maxMarkParam.Scale = 2;
                        maxMarkParam.Value = dto.MaxMark;
                        command.Parameters.Add(maxMarkParam);

                        // Parameter 5: GradeLevel
                        var gradeLevelParam = command.CreateParameter();
                        gradeLevelParam.ParameterName = "@GradeLevel";
                        gradeLevelParam.DbType = DbType.String;
                        gradeLevelParam.Size = 50;
                        gradeLevelParam.Value = dto.GradeLevel;
                        command.Parameters.Add(gradeLevelParam);

                        // Parameter 6: Descriptor
                        var descriptorParam = command.CreateParameter();
                        descriptorParam.ParameterName = "@Descriptor";
                        descriptorParam.DbType = DbType.String;
                        descriptorParam.Size = 50;
                        descriptorParam.Value = dto.Descriptor;
                        command.Parameters.Add(descriptorParam);

                        // Parameter 7: Remark
                        var remarkParam = command.CreateParameter();
                        remarkParam.ParameterName = "@Remark";
                        remarkParam.DbType = DbType.String;
                        remarkParam.Size = 200;
                        remarkParam.Value = dto.Remark;
                        command.Parameters.Add(remarkParam);

                        // Execute the command
                        await command.ExecuteNonQueryAsync();

                        // Get the output parameter value
                        if (outputParam.Value != DBNull.Value)
                            return Convert.ToInt32(outputParam.Value);

                        // Reached when the output came back as DBNull, so callers see 0 instead of
                        // an id.
                        return 0;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error executing asstsp_InsertGradeScale: {ex.Message}");
            }
        }

        /// <summary>
        /// Rewrites every field of one grade scale, keyed by GradeId, with the same parameter
        /// shapes as CreateGradeScaleAsync. Success means a non-null, positive scalar.
        /// </summary>
        public async Task<bool> UpdateGradeScaleAsync(UpdateAdminGradeScaleDTO dto)
        {
            try
            {
                var connection = _context.Database.GetDbConnection();
                {
                    await _context.Database.OpenConnectionAsync();

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "asstsp_UpdateGradeScale";
                        command.CommandType = CommandType.StoredProcedure;

                        // All 7 parameters
                        // Parameter 1: GradeId
                        var gradeIdParam = command.CreateParameter();
                        gradeIdParam.ParameterName = "@GradeId";
                        gradeIdParam.DbType = DbType.Int32;
                        gradeIdParam.Value = dto.GradeId;
                        command.Parameters.Add(gradeIdParam);

                        // Parameter 2: Grade
                        var gradeParam = command.CreateParameter();
                        gradeParam.ParameterName = "@Grade";
                        gradeParam.DbType = DbType.String;
                        gradeParam.Size = 1;
                        gradeParam.Value = dto.Grade;
                        command.Parameters.Add(gradeParam);

                        // Parameter 3: MinMark
                        var minMarkParam = command.CreateParameter();
                        minMarkParam.ParameterName = "@MinMark";
                        minMarkParam.DbType = DbType.Decimal;
                        minMarkParam.Precision = 5;
                        minMarkParam.Scale = 2;
                        minMarkParam.Value = dto.MinMark;
                        command.Parameters.Add(minMarkParam);

                        // Parameter 4: MaxMark
                        var maxMarkParam = command.CreateParameter();
                        maxMarkParam.ParameterName = "@MaxMark";
                        maxMarkParam.DbType = DbType.Decimal;
                        maxMarkParam.Precision = 5;
                        maxMarkParam.Scale = 2;
                        maxMarkParam.Value = dto.MaxMark;
                        command.Parameters.Add(maxMarkParam);

                        // Parameter 5: GradeLevel
                        var gradeLevelParam = command.CreateParameter();
                        gradeLevelParam.ParameterName = "@GradeLevel";
                        gradeLevelParam.DbType = DbType.String;
                        gradeLevelParam.Size = 50;
                        gradeLevelParam.Value = dto.GradeLevel;
                        command.Parameters.Add(gradeLevelParam);

                        // Parameter 6: Descriptor
                        var descriptorParam = command.CreateParameter();
                        descriptorParam.ParameterName = "@Descriptor";
                        descriptorParam.DbType = DbType.String;
                        descriptorParam.Size = 50;
                        descriptorParam.Value = dto.Descriptor;
                        command.Parameters.Add(descriptorParam);

                        // Parameter 7: Remark
                        var remarkParam = command.CreateParameter();
                        remarkParam.ParameterName = "@Remark";
                        remarkParam.DbType = DbType.String;
                        remarkParam.Size = 200;
                        remarkParam.Value = dto.Remark;
                        command.Parameters.Add(remarkParam);

                        var result = await command.ExecuteScalarAsync();
                        return result != null && Convert.ToInt32(result) > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error executing asstsp_UpdateGradeScale: {ex.Message}");
            }
        }

        /// <summary>
        /// Deletes by GradeId, using the same scalar success rule as the other deletes.
        /// </summary>
        public async Task<bool> DeleteGradeScaleAsync(int id)
        {
            try
            {
                var connection = _context.Database.GetDbConnection();
                {
                    await _context.Database.OpenConnectionAsync();

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "asstsp_DeleteGradeScale";
                        command.CommandType = CommandType.StoredProcedure;

                        var param = command.CreateParameter();
                        param.ParameterName = "@GradeId";
                        param.DbType = DbType.Int32;
                        param.Value = id;
                        command.Parameters.Add(param);

                        var result = await command.ExecuteScalarAsync();
                        return result != null && Convert.ToInt32(result) > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error executing asstsp_DeleteGradeScale: {ex.Message}");
            }
        }

        /// <summary>
        /// Collects the distinct values for the grade-scale filter lists from one result set whose
        /// rows are tagged by category.
        /// </summary>
        public async Task<Dictionary<string, List<string>>> GetFilterOptionsAsync()
        {
            // All three keys exist from the start, so callers can index them even when the
            // procedure returns nothing; each list then holds just "All".
            var options = new Dictionary<string, List<string>>
            {
                ["GradeLevels"] = new List<string>(),
                ["LevelTypes"] = new List<string>(),
                ["Grades"] = new List<string>()
            };

            try
            {
                var connection = _context.Database.GetDbConnection();
                {
                    await _context.Database.OpenConnectionAsync();

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "asstsp_GetFilterOptions";
                        command.CommandType = CommandType.StoredProcedure;

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            // The stored procedure returns a table with Value and Category columns
                            // Column 0 = Value, Column 1 = Category
                            while (await reader.ReadAsync())
                            {
                                // Nulls become empty strings so that the check below drops them
                                // along with values that really are empty.
                                var value = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                                var category = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);

                                if (!string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(category))
                                {
                                    // Only the categories GradeLevel, LevelType and Grade are
                                    // kept, matched exactly and case-sensitively; rows with any
                                    // other category are ignored. Contains skips repeats, so two
                                    // rows with value B in category Grade add B once.
                                    if (category == "GradeLevel" && !options["GradeLevels"].Contains(value))
                                    {
                                        options["GradeLevels"].Add(value);
                                    }
                                    else if (category == "LevelType" && !options["LevelTypes"].Contains(value))
                                    {
                                        options["LevelTypes"].Add(value);
                                    }
                                    else if (category == "Grade" && !options["Grades"].Contains(value))
                                    {
                                        options["Grades"].Add(value);
                                    }
                                }
                            }
                        }
                    }
                }

                // Sort the lists
                options["GradeLevels"].Sort();
                // Sorting uses the default string comparer, so the order is alphabetical, not
                // numeric: the values 10, 9 and 11 become 10, 11, 9.
                options["LevelTypes"].Sort();
                options["Grades"].Sort();

                // Add "All" as first option for each filter
                options["GradeLevels"].Insert(0, "All");
                // "All" is inserted after sorting, so it always lands at index 0. It is a display
                // label, not a stored value. Passed back unchanged to GetGradeScalesAsync it is
                // non-blank and would be sent as a real filter, so it has to be mapped to an empty
                // value before filtering.
                options["LevelTypes"].Insert(0, "All");
                options["Grades"].Insert(0, "All");

                return options;
            }
            catch (Exception ex)
            {
                throw new Exception($"Error executing asstsp_GetFilterOptions: {ex.Message}");
            }
        }

        public async Task<int> SaveRemarkAsync(GradeRemarkDTO remark)
        {
            try
            {
                var connection = _context.Database.GetDbConnection();
                {
                    await _context.Database.OpenConnectionAsync();

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "asstsp_InsertRemark";
                        command.CommandType = CommandType.StoredProcedure;

                        // All 5 parameters
                        // Parameter 1: DescriptorId
                        var descriptorIdParam = command.CreateParameter();
                        descriptorIdParam.ParameterName = "@DescriptorId";
                        descriptorIdParam.DbType = DbType.Int32;
                        descriptorIdParam.Value = remark.DescriptorId;
                        command.Parameters.Add(descriptorIdParam);

                        // Parameter 2: MinMark
                        AddDecimalParameter(command, "@MinMark", remark.MinMark);

                        // Parameter 3: MaxMark
                        AddDecimalParameter(command, "@MaxMark", remark.MaxMark);

                        // Parameter 4: RemarkText
                        AddParameter(command, "@RemarkText", DbType.String, 200, remark.RemarkText);

                        // Parameter 5: IsActive
                        AddParameter(command, "@IsActive", DbType.Boolean, remark.IsActive);

                        // Execute
                        var result = await command.ExecuteScalarAsync();
                        // Returns the scalar as the new remark id; a null scalar becomes 0.
                        return Convert.ToInt32(result);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error executing asstsp_InsertRemark: {ex.Message}");
            }
        }

        // Helper methods for parameters
        private void AddParameter(DbCommand command, string name, DbType type, int size, object value)
        {
            // This sized overload sets Size, so the provider knows the declared width, and maps a
            // null value to DBNull, which is how ADO.NET represents SQL NULL.
            var param = command.CreateParameter();
            param.ParameterName = name;
            param.DbType = type;
            param.Size = size;
            param.Value = value ?? DBNull.Value;
            command.Parameters.Add(param);
        }

        /// <summary>
        /// This unsized overload is used in this class only for int and bool values. It sets no
        /// Size and does no null mapping, so it suits only values that cannot be null.
        /// </summary>
        private void AddParameter(DbCommand command, string name, DbType type, object value)
        {
            var param = command.CreateParameter();
            param.ParameterName = name;
            param.DbType = type;
            param.Value = value;
            command.Parameters.Add(param);
        }

        /// <summary>
        /// Every decimal sent through this helper is declared with precision 5 and scale 2; the
        /// worked example in CreateGradeScaleAsync applies here too.
        /// </summary>
        private void AddDecimalParameter(DbCommand command, string name, decimal value)
        {
            var param = command.CreateParameter();
            param.ParameterName = name;
            param.DbType = DbType.Decimal;
            param.Precision = 5;
            param.Scale = 2;
            param.Value = value;
            command.Parameters.Add(param);
        }


        // ==================== SUBJECTS ====================


        public async Task<List<SubjectCategoryDTO>> GetSubjectsAsync()
        {
            // Maps three columns by position. Column 0 must be a non-null int, while a null code
            // or name becomes an empty string. An empty result gives an empty list.
            var subjects = new List<SubjectCategoryDTO>();

            try
            {
                var connection = _context.Database.GetDbConnection();
                {
                    await _context.Database.OpenConnectionAsync();

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "asstsp_GetSubjects";
                        command.CommandType = CommandType.StoredProcedure;
                        // No parameters needed for GetSubjects

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                subjects.Add(new SubjectCategoryDTO
                                {
                                    SubjectId = reader.GetInt32(0),
                                    SubjectCode = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                                    SubjectName = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                                    Level = "N/A", // Stored procedure doesn't return Level
                                    IsCompulsory = false, // Stored procedure doesn't return IsCompulsory
                                    IsActive = true // Assuming all returned results are active
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error executing asstsp_GetSubjects: {ex.Message}");
            }

            return subjects;
        }

        /// <summary>
        /// Looks up one subject. Returns null when the procedure returns no row.
        /// </summary>
        public async Task<SubjectCategoryDTO?> GetSubjectByIdAsync(int subjectId)
        {
            try
            {
                var connection = _context.Database.GetDbConnection();
                {
                    await _context.Database.OpenConnectionAsync();

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "asstsp_GetSubjectById";
                        command.CommandType = CommandType.StoredProcedure;

                        // The parameter name must match the stored procedure's
                        var param = command.CreateParameter();
                        param.ParameterName = "@SubjectId";
                        // No DbType is set, so the provider infers the type from the boxed int
                        // value.
                        param.Value = subjectId;
                        command.Parameters.Add(param);

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            if (await reader.ReadAsync())
                            {
                                return new SubjectCategoryDTO
                                {
                                    SubjectId = reader.GetInt32(0),
                                    SubjectCode = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                                    SubjectName = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                                    Level = "N/A", // Not returned by this SP
                                    IsCompulsory = false, // Not returned by this SP
                                    IsActive = true // Assuming it's active if returned
                                };
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error executing asstsp_GetSubjectById: {ex.Message}");
            }

            return null;
        }
        /// <summary>
        /// Inserts or updates a subject in one call through an input/output id, and writes the
        /// resulting id back into the caller's DTO.
        /// </summary>
        public async Task<bool> SaveSubjectAsync(SubjectCategoryDTO dto)
        {
            try
            {
                var connection = _context.Database.GetDbConnection();
                {
                    await _context.Database.OpenConnectionAsync();

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "asstsp_SaveSubject";
                        command.CommandType = CommandType.StoredProcedure;

                        // Input/output parameter: the subject's id, assigned on insert
                        var outputParam = command.CreateParameter();
                        outputParam.ParameterName = "@SubjectId";
                        outputParam.DbType = DbType.Int32;
                        // InputOutput sends the current id in and reads the procedure's id back
                        // out after execution.
                        outputParam.Direction = ParameterDirection.InputOutput;
                        outputParam.Value = dto.SubjectId; // Pass current value
                        command.Parameters.Add(outputParam);

                        // Add Subject Code parameter
                        var codeParam = command.CreateParameter();
                        codeParam.ParameterName = "@SubjectCode";
                        codeParam.DbType = DbType.String;
                        codeParam.Size = 20;
                        // A null code or name is sent as DBNull. The cast to object is needed so
                        // that both operands of ?? share a type.
                        codeParam.Value = dto.SubjectCode ?? (object)DBNull.Value;
                        command.Parameters.Add(codeParam);

                        // Add Subject Name parameter
                        var nameParam = command.CreateParameter();
                        nameParam.ParameterName = "@SubjectName";
                        nameParam.DbType = DbType.String;
                        nameParam.Size = 100;
                        nameParam.Value = dto.SubjectName ?? (object)DBNull.Value;
                        command.Parameters.Add(nameParam);

                        // Execute the command
                        await command.ExecuteNonQueryAsync();

                        // Get the output parameter value if it's an insert
                        if (outputParam.Value != DBNull.Value)
                        {
                            // The caller's DTO is changed here. Example: SubjectId 0 goes in, the
                            // procedure sets 42, dto.SubjectId becomes 42 and the method returns
                            // true. If the value comes back DBNull, the DTO keeps its input id: an
                            // update of id 7 still returns true, and a new subject sent with 0
                            // returns false.
                            dto.SubjectId = Convert.ToInt32(outputParam.Value);
                        }

                        // Return true if successful (SubjectId > 0)
                        return dto.SubjectId > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error executing asstsp_SaveSubject: {ex.Message}");
            }
        }

        /// <summary>
        /// Deletes by SubjectId, using the shared scalar success rule.
        /// </summary>
        public async Task<bool> DeleteSubjectAsync(int subjectId)
        {
            try
            {
                var connection = _context.Database.GetDbConnection();
                {
                    await _context.Database.OpenConnectionAsync();

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "asstsp_DeleteSubject";
                        command.CommandType = CommandType.StoredProcedure;

                        var param = command.CreateParameter();
                        param.ParameterName = "@SubjectId";
                        param.DbType = DbType.Int32;
                        param.Value = subjectId;
                        command.Parameters.Add(param);

                        var result = await command.ExecuteScalarAsync();
                        return result != null && Convert.ToInt32(result) > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error executing asstsp_DeleteSubject: {ex.Message}");
            }
        }

        // ==================== HOLIDAYS ====================

        /// <summary>
        /// Uses Entity Framework Core with projection to DTOs containing non-null strings
        /// </summary>
        public async Task<List<HolidayDTO>> GetHolidaysAsync()
        {
            // Projects inside the query, so only these columns are fetched, and sorts by StartDate
            // ascending, earliest holiday first. Inactive holidays are included.
            return await _context.Holidays
                .Select(h => new HolidayDTO
                {
                    Id = h.Id,
                    Title = h.Title ?? string.Empty,                  // Ensure non-null
                    Description = h.Description ?? string.Empty,      // Ensure non-null
                    StartDate = h.StartDate,
                    EndDate = h.EndDate,
                    Type = h.Type ?? string.Empty,                    // Ensure non-null
                    IsActive = h.IsActive
                })
                .OrderBy(h => h.StartDate)
                .ToListAsync();
        }

        /// <summary>
        /// Uses Entity Framework Core with projection to DTO containing non-null strings
        /// </summary>
        public async Task<HolidayDTO?> GetHolidayByIdAsync(int holidayId)
        {
            // FindAsync returns the tracked entity when the context already has one loaded, and
            // otherwise queries by key. An unknown id gives null.
            var holiday = await _context.Holidays.FindAsync(holidayId);

            if (holiday == null)
                return null;

            return new HolidayDTO
            {
                Id = holiday.Id,
                Title = holiday.Title ?? string.Empty,                  // Ensure non-null
                Description = holiday.Description ?? string.Empty,      // Ensure non-null
                StartDate = holiday.StartDate,
                EndDate = holiday.EndDate,
                Type = holiday.Type ?? string.Empty,                    // Ensure non-null
                IsActive = holiday.IsActive
            };
        }

        /// <summary>
        /// Uses Entity Framework Core directly (ORM approach)
        /// </summary>
        public async Task<bool> SaveHolidayAsync(HolidayDTO dto)
        {
            // An Id of 0 means a new holiday. Any other Id must already exist, or the method
            // returns false without writing anything.
            if (dto.Id == 0)
            {
                // Create new holiday
                var holiday = new Holiday
                {
                    Title = dto.Title,
                    Description = dto.Description,
                    StartDate = dto.StartDate,
                    EndDate = dto.EndDate,
                    Type = dto.Type,
                    IsActive = dto.IsActive,
                    CreatedAt = DateTime.UtcNow
                };

                // AddAsync only stages the insert; the shared SaveChangesAsync below writes the
                // row.
                await _context.Holidays.AddAsync(holiday);
            }
            else
            {
                // Update existing holiday
                var holiday = await _context.Holidays.FindAsync(dto.Id);
                if (holiday == null)
                    return false;

                // The found entity is tracked, so plain property assignment is enough for change
                // detection. No Update call is made, so only the changed columns are written.
                // UpdatedAt gets a new time on each call, which makes SaveChangesAsync report a
                // row even when the other fields are unchanged.
                holiday.Title = dto.Title;
                holiday.Description = dto.Description;
                holiday.StartDate = dto.StartDate;
                holiday.EndDate = dto.EndDate;
                holiday.Type = dto.Type;
                holiday.IsActive = dto.IsActive;
                holiday.UpdatedAt = DateTime.UtcNow;
            }

            // One save covers both branches; writing one row for either an insert or an update
            // gives true.
            var result = await _context.SaveChangesAsync();
            return result > 0;
        }

        /// <summary>
        /// Removes the holiday row. Returns false when the id is unknown.
        /// </summary>
        public async Task<bool> DeleteHolidayAsync(int holidayId)
        {
            var holiday = await _context.Holidays.FindAsync(holidayId);
            if (holiday == null) return false;

            _context.Holidays.Remove(holiday);
            var result = await _context.SaveChangesAsync();
            return result > 0;
        }

        // ==================== COMMENTS ====================

        public async Task<List<AdminCommentDTO>> GetCommentsAsync(string? academicYear = null, string? term = null)
        {
            // Lists comments, optionally narrowed by academic year and term. Blank filters are
            // sent as DBNull.
            var comments = new List<AdminCommentDTO>();

            try
            {
                var connection = _context.Database.GetDbConnection();
                {
                    await _context.Database.OpenConnectionAsync();

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "asstsp_GetComments";
                        command.CommandType = CommandType.StoredProcedure;

                        // This stored procedure expects both @AcademicYear and @Term
                        // Parameter 1: @AcademicYear
                        var academicYearParam = command.CreateParameter();
                        academicYearParam.ParameterName = "@AcademicYear";
                        academicYearParam.DbType = DbType.String;
                        academicYearParam.Size = 20;
                        academicYearParam.Value = !string.IsNullOrWhiteSpace(academicYear)
                            ? (object)academicYear
                            : DBNull.Value;
                        command.Parameters.Add(academicYearParam);

                        // Parameter 2: @Term
                        var termParam = command.CreateParameter();
                        termParam.ParameterName = "@Term";
                        termParam.DbType = DbType.String;
                        termParam.Size = 50;
                        termParam.Value = !string.IsNullOrWhiteSpace(term)
                            ? (object)term
                            : DBNull.Value;
                        command.Parameters.Add(termParam);

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                var comment = new AdminCommentDTO();

                                // Map columns based on the SQL output
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    // Columns are matched by name, so their order in the result
                                    // does not matter. Unknown columns are skipped, and a missing
                                    // column leaves that DTO property at its default.
                                    var columnName = reader.GetName(i);
                                    var value = reader.GetValue(i);

                                    switch (columnName)
                                    {
                                        case "CommentId":
                                            // Convert accepts any numeric column type for the id
                                            // and the marks, such as a decimal 45.00 or a
                                            // smallint, where a typed getter would need the exact
                                            // type.
                                            comment.CommentId = value != DBNull.Value ? Convert.ToInt32(value) : 0;
                                            break;
                                        case "AcademicYear":
                                            comment.AcademicYear = value != DBNull.Value ? value.ToString() : string.Empty;
                                            break;
                                        case "Term":
                                            comment.Term = value != DBNull.Value ? value.ToString() : string.Empty;
                                            break;
                                        case "Class":
                                            comment.Class = value != DBNull.Value ? value.ToString() : string.Empty;
                                            break;
                                        case "CommentType":
                                            comment.CommentType = value != DBNull.Value ? value.ToString() : string.Empty;
                                            break;
                                        case "MinMark":
                                            comment.MinMark = value != DBNull.Value ? Convert.ToDecimal(value) : 0;
                                            break;
                                        case "MaxMark":
                                            comment.MaxMark = value != DBNull.Value ? Convert.ToDecimal(value) : 0;
                                            break;
                                        case "CommentText":
                                            comment.CommentText = value != DBNull.Value ? value.ToString() : string.Empty;
                                            break;
                                        case "IsActive":
                                            // A null IsActive reads as false here.
                                            comment.IsActive = value != DBNull.Value && Convert.ToBoolean(value);
                                            break;
                                    }
                                }

                                comments.Add(comment);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error executing asstsp_GetComments: {ex.Message}");
            }

            return comments;
        }

        /// <summary>
        /// Reads one comment by position, columns 0 to 8. Typed getters are used, so text columns
        /// must be strings and the marks decimals. A null IsActive reads as true. Returns null when
        /// no row comes back.
        /// </summary>
        public async Task<AdminCommentDTO?> GetCommentByIdAsync(int commentId)
        {
            try
            {
                var connection = _context.Database.GetDbConnection();
                {
                    await _context.Database.OpenConnectionAsync();

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "asstsp_GetCommentById";
                        command.CommandType = CommandType.StoredProcedure;

                        // Add parameter
                        var param = command.CreateParameter();
                        param.ParameterName = "@CommentId";
                        param.DbType = DbType.Int32;
                        param.Value = commentId;
                        command.Parameters.Add(param);

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            if (await reader.ReadAsync())
                            {
                                return new AdminCommentDTO
                                {
                                    CommentId = reader.GetInt32(0),
                                    AcademicYear = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                                    Term = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                                    Class = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                                    CommentType = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                                    MinMark = reader.IsDBNull(5) ? 0 : reader.GetDecimal(5),
                                    MaxMark = reader.IsDBNull(6) ? 0 : reader.GetDecimal(6),
                                    CommentText = reader.IsDBNull(7) ? string.Empty : reader.GetString(7),
                                    IsActive = reader.IsDBNull(8) || reader.GetBoolean(8)
                                };
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error executing asstsp_GetCommentById: {ex.Message}");
            }

            return null;
        }

        public async Task<int> SaveCommentAsync(AdminCommentDTO comment)
        {
            try
            {
                var connection = _context.Database.GetDbConnection();
                {
                    await _context.Database.OpenConnectionAsync();

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "asstsp_SaveComment";
                        command.CommandType = CommandType.StoredProcedure;

                        // The @CommentId input/output parameter comes first
                        var outputParam = command.CreateParameter();
                        outputParam.ParameterName = "@CommentId";
                        outputParam.DbType = DbType.Int32;
                        // Sending the current id lets one procedure handle both cases; for a new
                        // comment the value passed in is the DTO's id, typically 0.
                        outputParam.Direction = ParameterDirection.InputOutput;
                        outputParam.Value = comment.CommentId; // Pass current value
                        command.Parameters.Add(outputParam);

                        // Parameter 1: @AcademicYear (NOT NULL per schema)
                        var academicYearParam = command.CreateParameter();
                        academicYearParam.ParameterName = "@AcademicYear";
                        academicYearParam.DbType = DbType.String;
                        academicYearParam.Size = 20;
                        // Blank or whitespace-only text fields reach the procedure as NULL, not as
                        // empty strings.
                        academicYearParam.Value = !string.IsNullOrWhiteSpace(comment.AcademicYear)
                            ? (object)comment.AcademicYear
                            : DBNull.Value;
                        command.Parameters.Add(academicYearParam);

                        // Parameter 2: @Term (NOT NULL per schema)
                        var termParam = command.CreateParameter();
                        termParam.ParameterName = "@Term";
                        termParam.DbType = DbType.String;
                        termParam.Size = 50;
                        termParam.Value = !string.IsNullOrWhiteSpace(comment.Term)
                            ? (object)comment.Term
                            : DBNull.Value;
                        command.Parameters.Add(termParam);

                        // Parameter 3: @Class (can be NULL)
                        var classParam = command.CreateParameter();
                        classParam.ParameterName = "@Class";
                        classParam.DbType = DbType.String;
                        classParam.Size = 50;
                        classParam.Value = !string.IsNullOrWhiteSpace(comment.Class)
                            ? (object)comment.Class
                            : DBNull.Value;
                        command.Parameters.Add(classParam);

                        // Parameter 4: @CommentType (NOT NULL per schema)
                        var commentTypeParam = command.CreateParameter();
                        commentTypeParam.ParameterName = "@CommentType";
                        commentTypeParam.DbType = DbType.String;
                        commentTypeParam.Size = 50;
                        commentTypeParam.Value = !string.IsNullOrWhiteSpace(comment.CommentType)
                            ? (object)comment.CommentType
                            : DBNull.Value;
                        command.Parameters.Add(commentTypeParam);

                        // Parameter 5: @MinMark (NOT NULL per schema)
                        var minMarkParam = command.CreateParameter();
                        minMarkParam.ParameterName = "@MinMark";
                        minMarkParam.DbType = DbType.Decimal;
                        minMarkParam.Precision = 5;
                        minMarkParam.Scale = 2;
                        minMarkParam.Value = comment.MinMark;
                        command.Parameters.Add(minMarkParam);

                        // Parameter 6: @MaxMark (NOT NULL per schema)
                        var maxMarkParam = command.CreateParameter();
                        maxMarkParam.ParameterName = "@MaxMark";
                        maxMarkParam.DbType = DbType.Decimal;
                        maxMarkParam.Precision = 5;
                        maxMarkParam.Scale = 2;
                        maxMarkParam.Value = comment.MaxMark;
                        command.Parameters.Add(maxMarkParam);

                        // Parameter 7: @CommentText (NOT NULL VARCHAR(500) per schema)
                        var commentTextParam = command.CreateParameter();
                        commentTextParam.ParameterName = "@CommentText";
                        commentTextParam.DbType = DbType.String;
                        commentTextParam.Size = 500;
                        // Only the comment text is trimmed: '  Good effort  ' is sent as 'Good
                        // effort', and text made only of spaces is sent as NULL.
                        commentTextParam.Value = !string.IsNullOrWhiteSpace(comment.CommentText)
                            ? (object)comment.CommentText.Trim()
                            : DBNull.Value;
                        command.Parameters.Add(commentTextParam);

                        // Parameter 8: @IsActive (BIT per schema)
                        var isActiveParam = command.CreateParameter();
                        isActiveParam.ParameterName = "@IsActive";
                        isActiveParam.DbType = DbType.Boolean;
                        isActiveParam.Value = comment.IsActive;
                        command.Parameters.Add(isActiveParam);

                        // Execute
                        await command.ExecuteNonQueryAsync();

                        // Get the output parameter value
                        int resultId = 0;
                        // Example: a new comment passed in with id 0 and returned as 15 gives 15.
                        // An update of id 9 whose output comes back NULL gives 9, and a new
                        // comment whose output is NULL gives 0.
                        if (outputParam.Value != DBNull.Value && outputParam.Value != null)
                        {
                            resultId = Convert.ToInt32(outputParam.Value);
                        }

                        // Return the comment ID
                        return resultId > 0 ? resultId : comment.CommentId;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error saving comment: {ex.Message}");
            }
        }

        /// <summary>
        /// Deletes by CommentId, using the shared scalar success rule.
        /// </summary>
        public async Task<bool> DeleteCommentAsync(int commentId)
        {
            try
            {
                var connection = _context.Database.GetDbConnection();
                {
                    await _context.Database.OpenConnectionAsync();

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "asstsp_DeleteComment";
                        command.CommandType = CommandType.StoredProcedure;

                        var param = command.CreateParameter();
                        param.ParameterName = "@CommentId";
                        param.DbType = DbType.Int32;
                        param.Value = commentId;
                        command.Parameters.Add(param);

                        var result = await command.ExecuteScalarAsync();
                        return result != null && Convert.ToInt32(result) > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error executing asstsp_DeleteComment: {ex.Message}");
            }
        }

        /// <summary>
        /// Saves a whole list in one procedure call by sending it as a JSON array, so the list
        /// needs only one round trip.
        /// </summary>
        public async Task<bool> SaveCommentsRangeAsync(List<AdminCommentDTO> comments)
        {
            try
            {
                var connection = _context.Database.GetDbConnection();
                {
                    await _context.Database.OpenConnectionAsync();

                    // The batch stored procedure asstsp_SaveCommentsBatch accepts
                    // the comments as a JSON string.

                    using (var command = connection.CreateCommand())
                    {
                        // The anonymous type fixes the JSON property names in camelCase. @class is
                        // the C# escape for the keyword, and the property comes out as "class".
                        // One comment serializes as
                        // [{"commentId":0,"academicYear":"…","isActive":true}] with the other
                        // fields in between, and an empty list as []. Text is neither trimmed nor
                        // turned into null when blank.
                        command.CommandText = "asstsp_SaveCommentsBatch";
                        command.CommandType = CommandType.StoredProcedure;

                        // Convert list to JSON - serialize it as a string
                        var jsonArray = JsonSerializer.Serialize(comments.Select(c => new
                        {
                            commentId = c.CommentId,
                            academicYear = c.AcademicYear,
                            term = c.Term,
                            @class = c.Class,
                            commentType = c.CommentType,
                            minMark = c.MinMark,
                            maxMark = c.MaxMark,
                            commentText = c.CommentText,
                            isActive = c.IsActive
                        }));

                        // Add the JSON parameter
                        var param = command.CreateParameter();
                        param.ParameterName = "@Comments";
                        param.DbType = DbType.String;
                        param.Size = -1; // NVARCHAR(MAX)
                        param.Value = jsonArray;
                        command.Parameters.Add(param);

                        // Success means a positive scalar, as with the single-row writes; the
                        // scalar is not compared with the number of comments in the list.
                        var result = await command.ExecuteScalarAsync();
                        return result != null && Convert.ToInt32(result) > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error executing asstsp_SaveCommentsBatch: {ex.Message}");
            }
        }

        // ==================== TERM SETTINGS ====================

        public async Task<List<AdminTermSettingsDTO>> GetTermsAsync()
        {
            // Maps terms by column name and derives IsActive from the current local time.
            var terms = new List<AdminTermSettingsDTO>();

            try
            {
                var connection = _context.Database.GetDbConnection();
                {
                    await _context.Database.OpenConnectionAsync();

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "asstsp_GetTerms";
                        command.CommandType = CommandType.StoredProcedure;

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            // Columns are read by name, through a dictionary of column names
                            var schema = reader.GetSchemaTable();
                            // Schema row i describes column ordinal i, so the dictionary maps each
                            // column name to its ordinal, and a repeated name keeps the last
                            // ordinal. A missing column is simply an absent key, checked before
                            // each read.
                            var columnIndexes = new Dictionary<string, int>();

                            if (schema != null)
                            {
                                for (int i = 0; i < schema.Rows.Count; i++)
                                {
                                    var row = schema.Rows[i];
                                    var columnName = row["ColumnName"].ToString();
                                    columnIndexes[columnName] = i;
                                }
                            }

                            while (await reader.ReadAsync())
                            {
                                // Get values using column names with null checks
                                string academicYear = string.Empty;
                                string term = string.Empty;
                                // These defaults stay when a column is missing: empty strings and
                                // DateTime.MinValue. A term with no TermBegin or TermEnd column
                                // therefore never counts as active, since now cannot be on or
                                // before MinValue.
                                DateTime startDate = DateTime.MinValue;
                                DateTime endDate = DateTime.MinValue;
                                DateTime closingDate = DateTime.MinValue;

                                if (columnIndexes.ContainsKey("AcademicYear"))
                                {
                                    academicYear = reader.IsDBNull(columnIndexes["AcademicYear"])
                                        ? string.Empty
                                        : reader.GetString(columnIndexes["AcademicYear"]);
                                }

                                if (columnIndexes.ContainsKey("Term"))
                                {
                                    term = reader.IsDBNull(columnIndexes["Term"])
                                        ? string.Empty
                                        : reader.GetString(columnIndexes["Term"]);
                                }

                                if (columnIndexes.ContainsKey("TermBegin"))
                                {
                                    // Date columns must be non-null: GetDateTime on NULL throws,
                                    // and the catch then fails the whole call.
                                    startDate = reader.GetDateTime(columnIndexes["TermBegin"]);
                                }

                                if (columnIndexes.ContainsKey("TermEnd"))
                                {
                                    endDate = reader.GetDateTime(columnIndexes["TermEnd"]);
                                }

                                if (columnIndexes.ContainsKey("NextTermBegin"))
                                {
                                    // ClosingDate is filled from the NextTermBegin column, and
                                    // SaveTermAsync writes it back to @NextTermBegin.
                                    closingDate = reader.GetDateTime(columnIndexes["NextTermBegin"]);
                                }

                                // Uses local server time, compared inclusively with both ends.
                                // Because the dates carry a time of day, a term whose end is
                                // stored as midnight at the start of its last day is already
                                // inactive later that same day.
                                var now = DateTime.Now;

                                terms.Add(new AdminTermSettingsDTO
                                {
                                    AcademicYear = academicYear,
                                    Term = term,
                                    StartDate = startDate,
                                    EndDate = endDate,
                                    ClosingDate = closingDate,
                                    IsActive = now >= startDate && now <= endDate
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error executing asstsp_GetTerms: {ex.Message}");
            }

            return terms;
        }

        /// <summary>
        /// Looks up one term by its academic year and term name. That pair serves as the key here,
        /// in SaveTermAsync and in DeleteTermAsync.
        /// </summary>
        public async Task<AdminTermSettingsDTO?> GetTermByIdAsync(string academicYear, string term)
        {
            try
            {
                var connection = _context.Database.GetDbConnection();
                {
                    await _context.Database.OpenConnectionAsync();

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "asstsp_GetTermById";
                        command.CommandType = CommandType.StoredProcedure;

                        // Add parameters
                        var yearParam = command.CreateParameter();
                        yearParam.ParameterName = "@AcademicYear";
                        yearParam.DbType = DbType.String;
                        yearParam.Size = 20;
                        yearParam.Value = academicYear;
                        command.Parameters.Add(yearParam);

                        var termParam = command.CreateParameter();
                        termParam.ParameterName = "@Term";
                        termParam.DbType = DbType.String;
                        termParam.Size = 50;
                        termParam.Value = term;
                        command.Parameters.Add(termParam);

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            if (await reader.ReadAsync())
                            {
                                // Reads by position: column 0 is skipped, 1 and 2 are the year and
                                // term, and 3 to 5 are the begin, end and next-term dates, which
                                // must be non-null. Returns null when no row comes back.
                                var startDate = reader.GetDateTime(3);
                                var endDate = reader.GetDateTime(4);
                                var closingDate = reader.GetDateTime(5);
                                // IsActive uses the same inclusive local-time test as
                                // GetTermsAsync.
                                var now = DateTime.Now;

                                return new AdminTermSettingsDTO
                                {
                                    AcademicYear = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                                    Term = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                                    StartDate = startDate,
                                    EndDate = endDate,
                                    ClosingDate = closingDate,
                                    IsActive = now >= startDate && now <= endDate
                                };
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error executing asstsp_GetTermById: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Finds the current term by loading every term and taking the first whose range contains
        /// now. Returns null when none does; when ranges overlap, the first row in the procedure's
        /// order wins.
        /// </summary>
        public async Task<AdminTermSettingsDTO?> GetActiveTermAsync()
        {
            try
            {
                var terms = await GetTermsAsync();
                return terms.FirstOrDefault(t => t.IsActive);
            }
            catch (Exception ex)
            {
                // Errors from GetTermsAsync are wrapped a second time, so the message reads 'Error
                // getting active term: Error executing asstsp_GetTerms: ' followed by the original
                // text.
                throw new Exception($"Error getting active term: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes one term's three dates under its year and term. Success means a positive scalar.
        /// </summary>
        public async Task<bool> SaveTermAsync(AdminTermSettingsDTO dto)
        {
            try
            {
                var connection = _context.Database.GetDbConnection();
                {
                    await _context.Database.OpenConnectionAsync();

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "asstsp_SaveTerm";
                        command.CommandType = CommandType.StoredProcedure;

                        // This stored procedure expects exactly 5 parameters
                        // Parameter 1: @AcademicYear
                        var yearParam = command.CreateParameter();
                        yearParam.ParameterName = "@AcademicYear";
                        yearParam.DbType = DbType.String;
                        yearParam.Size = 20;
                        yearParam.Value = dto.AcademicYear;
                        command.Parameters.Add(yearParam);

                        // Parameter 2: @Term
                        var termParam = command.CreateParameter();
                        termParam.ParameterName = "@Term";
                        termParam.DbType = DbType.String;
                        termParam.Size = 50;
                        termParam.Value = dto.Term;
                        command.Parameters.Add(termParam);

                        // Parameter 3: @TermBegin
                        var beginParam = command.CreateParameter();
                        beginParam.ParameterName = "@TermBegin";
                        // All three dates are sent as DbType.DateTime, so any time of day in the
                        // DTO dates is sent along with them.
                        beginParam.DbType = DbType.DateTime;
                        beginParam.Value = dto.StartDate;
                        command.Parameters.Add(beginParam);

                        // Parameter 4: @TermEnd
                        var endParam = command.CreateParameter();
                        endParam.ParameterName = "@TermEnd";
                        endParam.DbType = DbType.DateTime;
                        endParam.Value = dto.EndDate;
                        command.Parameters.Add(endParam);

                        // Parameter 5: @NextTermBegin
                        var closingParam = command.CreateParameter();
                        closingParam.ParameterName = "@NextTermBegin";
                        closingParam.DbType = DbType.DateTime;
                        closingParam.Value = dto.ClosingDate;
                        command.Parameters.Add(closingParam);

                        // Execute
                        var result = await command.ExecuteScalarAsync();
                        return result != null && Convert.ToInt32(result) > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error executing asstsp_SaveTerm: {ex.Message}");
            }
        }

        /// <summary>
        /// Deletes a term by its year and term pair, using the shared scalar success rule.
        /// </summary>
        public async Task<bool> DeleteTermAsync(string academicYear, string term)
        {
            try
            {
                var connection = _context.Database.GetDbConnection();
                {
                    await _context.Database.OpenConnectionAsync();

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "asstsp_DeleteTerm";
                        command.CommandType = CommandType.StoredProcedure;

                        // Add parameters
                        var yearParam = command.CreateParameter();
                        yearParam.ParameterName = "@AcademicYear";
                        yearParam.DbType = DbType.String;
                        yearParam.Size = 20;
                        yearParam.Value = academicYear;
                        command.Parameters.Add(yearParam);

                        var termParam = command.CreateParameter();
                        termParam.ParameterName = "@Term";
                        termParam.DbType = DbType.String;
                        termParam.Size = 50;
                        termParam.Value = term;
                        command.Parameters.Add(termParam);

                        var result = await command.ExecuteScalarAsync();
                        return result != null && Convert.ToInt32(result) > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error executing asstsp_DeleteTerm: {ex.Message}");
            }
        }

        // ==================== DASHBOARD STATISTICS ====================
        public async Task<DashboardStatisticsDTO> GetDashboardStatisticsAsync()
        {
            // The four counts run one after another, because each await completes before the next
            // initializer starts, and EF Core does not allow overlapping operations on one
            // context. Students and teachers are matched by the exact role strings and by
            // IsActive, not by Status, so PENDING accounts are included. TotalTransactions counts
            // every row in FinInvoices, with no filter.
            return new DashboardStatisticsDTO
            {
                TotalStudents = await _context.Users.CountAsync(u => u.Role == "Student" && u.IsActive),
                TotalTeachers = await _context.Users.CountAsync(u => u.Role == "Teacher" && u.IsActive),
                TotalPapers = await _context.AsstPaperComponents.CountAsync(p => p.IsActive),
                TotalTransactions = await _context.FinInvoices.CountAsync()
            };
        }
    }
}
