/*
 * Reads and writes biometric attendance data through SQL Server stored procedures, opening a new
 * connection from the "DefaultConnection" connection string inside each public method and
 * disposing it when that method ends. Device and raw-log reads map result columns onto DTOs one
 * row at a time. Single and batch raw-log saves both go through one private helper that needs an
 * already open connection. Processing and the raw-log query take a date range that is cut to whole
 * days before it is sent.
 */
using Microsoft.Data.SqlClient;
using PelnoNo.DTOs.Attendance;
using System.Data;

namespace PelnoNo.Repositories.Attendance
{
    public class AttendanceAutoRepositorySP : IAttendanceAutoRepository
    {
        private readonly IConfiguration _configuration;

        public AttendanceAutoRepositorySP(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// The connection is returned closed; each caller opens it itself, and the private save
        /// helper expects it open.
        /// </summary>
        private SqlConnection CreateConnection()
            => new(_configuration.GetConnectionString("DefaultConnection"));

        public async Task<IEnumerable<BiometricDeviceDTO>> GetDevicesAsync()
        {
            var list = new List<BiometricDeviceDTO>();
            await using var conn = CreateConnection();
            await using var cmd = new SqlCommand("dbo.spasst_GetBiometricDevices", conn)
            { CommandType = CommandType.StoredProcedure };

            await conn.OpenAsync();
            await using var reader = await cmd.ExecuteReaderAsync();
            // A NULL in a text column becomes an empty string, because DBNull converts to empty
            // text, while a NULL in Port, MachineNo, CommKey, IsActive or ModifiedDate makes the
            // Convert call throw.
            while (await reader.ReadAsync())
            {
                list.Add(new BiometricDeviceDTO
                {
                    DeviceId = reader.GetInt32(reader.GetOrdinal("DeviceId")),
                    DeviceName = reader["DeviceName"]?.ToString() ?? "",
                    DeviceModel = reader["DeviceModel"]?.ToString(),
                    IPAddress = reader["IPAddress"]?.ToString() ?? "",
                    Port = Convert.ToInt32(reader["Port"]),
                    MachineNo = Convert.ToInt32(reader["MachineNo"]),
                    CommKey = Convert.ToInt32(reader["CommKey"]),
                    Location = reader["Location"]?.ToString(),
                    IsActive = Convert.ToBoolean(reader["IsActive"]),
                    ModifiedDate = Convert.ToDateTime(reader["ModifiedDate"])
                });
            }
            return list;
        }

        public async Task<bool> UpsertStudentBiometricMapAsync(StudentBiometricMapRequestDTO dto)
        {
            await using var conn = CreateConnection();
            await using var cmd = new SqlCommand("dbo.spasst_UpsertStudentBiometricMap", conn)
            { CommandType = CommandType.StoredProcedure };

            cmd.Parameters.AddWithValue("@StudentNumber", dto.StudentNumber);
            // The cast to object lets a null value fall back to DBNull.Value, so the procedure
            // receives SQL NULL instead of treating the parameter as not supplied.
            cmd.Parameters.AddWithValue("@DeviceUserId", (object)dto.DeviceUserId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@RFIDUID", (object)dto.RFIDUID ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@IsActive", dto.IsActive);

            await conn.OpenAsync();
            await cmd.ExecuteNonQueryAsync();
            // True only means the call finished; a failing procedure raises an exception instead
            // of returning false.
            return true;
        }

        public async Task<bool> SaveRawLogAsync(BiometricRawLogCreateDTO dto)
        {
            await using var conn = CreateConnection();
            await conn.OpenAsync();
            await SaveRawLogInternalAsync(conn, dto);
            return true;
        }

        /// <summary>
        /// One connection is opened for the whole batch and each row is a separate procedure call.
        /// No transaction is used here, so if a row throws, rows sent before it have already run
        /// and the count is never returned. An empty sequence opens the connection and returns 0.
        /// </summary>
        public async Task<int> SaveRawLogsAsync(IEnumerable<BiometricRawLogCreateDTO> rows)
        {
            var count = 0;
            await using var conn = CreateConnection();
            await conn.OpenAsync();
            foreach (var row in rows)
            {
                await SaveRawLogInternalAsync(conn, row);
                count++;
            }
            return count;
        }

        /// <summary>
        /// The caller owns the connection and must open it first; only the command is created and
        /// disposed here.
        /// </summary>
        private static async Task SaveRawLogInternalAsync(
            SqlConnection conn, BiometricRawLogCreateDTO dto)
        {
            await using var cmd = new SqlCommand(
                "dbo.spasst_SaveBiometricRawLog", conn)
            { CommandType = CommandType.StoredProcedure };

            cmd.Parameters.AddWithValue("@DeviceId", dto.DeviceId);
            cmd.Parameters.AddWithValue("@MachineNo", dto.MachineNo);
            cmd.Parameters.AddWithValue("@DeviceUserId", (object)dto.DeviceUserId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@RFIDUID", (object)dto.RFIDUID ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ScanDateTime", dto.ScanDateTime);
            cmd.Parameters.AddWithValue("@VerifyMode", (object)dto.VerifyMode ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@InOutMode", (object)dto.InOutMode ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@WorkCode", (object)dto.WorkCode ?? DBNull.Value);

            await cmd.ExecuteNonQueryAsync();
        }

        public async Task<IEnumerable<BiometricRawLogDTO>> GetRawLogsAsync(
            DateTime fromDate, DateTime toDate)
        {
            var list = new List<BiometricRawLogDTO>();
            await using var conn = CreateConnection();
            await using var cmd = new SqlCommand("dbo.spasst_GetBiometricRawLogs", conn)
            { CommandType = CommandType.StoredProcedure };

            // Only the date part is sent, so a from value of 14:30 on some day becomes midnight of
            // that day. Whether rows on the to day are included depends on the procedure.
            cmd.Parameters.AddWithValue("@FromDate", fromDate.Date);
            cmd.Parameters.AddWithValue("@ToDate", toDate.Date);

            await conn.OpenAsync();
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                list.Add(new BiometricRawLogDTO
                {
                    RawLogId = Convert.ToInt64(reader["RawLogId"]),
                    DeviceId = Convert.ToInt32(reader["DeviceId"]),
                    DeviceName = reader["DeviceName"]?.ToString() ?? "",
                    MachineNo = Convert.ToInt32(reader["MachineNo"]),
                    DeviceUserId = reader["DeviceUserId"]?.ToString(),
                    RFIDUID = reader["RFIDUID"]?.ToString(),
                    StudentNumber = reader["StudentNumber"]?.ToString(),
                    ScanDateTime = Convert.ToDateTime(reader["ScanDateTime"]),
                    VerifyMode = reader["VerifyMode"] != DBNull.Value ? Convert.ToInt32(reader["VerifyMode"]) : null,
                    InOutMode = reader["InOutMode"] != DBNull.Value ? Convert.ToInt32(reader["InOutMode"]) : null,
                    WorkCode = reader["WorkCode"] != DBNull.Value ? Convert.ToInt32(reader["WorkCode"]) : null,
                    AttendanceSource = reader["AttendanceSource"]?.ToString() ?? "",
                    IsProcessed = Convert.ToBoolean(reader["IsProcessed"]),
                    ProcessedDate = reader["ProcessedDate"] != DBNull.Value ? Convert.ToDateTime(reader["ProcessedDate"]) : null,
                    CreatedAt = Convert.ToDateTime(reader["CreatedAt"])
                });
            }
            return list;
        }

        /// <summary>
        /// The dates are cut to whole days, the same as in GetRawLogsAsync. True is returned
        /// whenever the procedure runs without an exception.
        /// </summary>
        public async Task<bool> ProcessAttendanceAsync(
            DateTime fromDate, DateTime toDate)
        {
            await using var conn = CreateConnection();
            await using var cmd = new SqlCommand(
                "dbo.spasst_ProcessBiometricAttendance", conn)
            { CommandType = CommandType.StoredProcedure };

            cmd.Parameters.AddWithValue("@FromDate", fromDate.Date);
            cmd.Parameters.AddWithValue("@ToDate", toDate.Date);

            await conn.OpenAsync();
            await cmd.ExecuteNonQueryAsync();
            return true;
        }
    }
}
