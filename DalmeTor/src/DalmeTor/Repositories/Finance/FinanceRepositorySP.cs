/*
 * Runs SQL Server stored procedures to read and write fee structures, student fees, invoices,
 * payments, fee types, balance reports, carried-forward balances and discounts. Public methods
 * turn their arguments or DTO fields into SqlParameters, mapping blank optional strings to DBNull
 * or to defaults such as "ACTIVE". They then either pass them to the private helpers near the end
 * of the class, or open their own connection and copy reader columns into DTOs by name. The
 * helpers open a new connection per call from the connection string read in the constructor, and
 * MapReaderTo fills properties from columns with the same name. Some writes are followed by a read
 * that returns the stored row.
 */
using Microsoft.Data.SqlClient;
using DalmeTor.Data;
using DalmeTor.DTOs.Common;
using DalmeTor.DTOs.Finance;
using System.Data;

namespace DalmeTor.Repositories.Finance
{
    public class FinanceRepositorySP : IFinanceRepository
    {
        private readonly SchoolDbContext _context;
        private readonly ILogger<FinanceRepositorySP> _logger;
        /// <summary>
        /// Read once in the constructor. Every database call in this class opens its own
        /// SqlConnection from it, and ADO.NET connection pooling reuses physical connections behind
        /// those opens.
        /// </summary>
        private readonly string _connectionString;

        public FinanceRepositorySP(
            SchoolDbContext context,
            ILogger<FinanceRepositorySP> logger,
            IConfiguration configuration)
        {
            _context = context;
            _logger = logger;

            // A missing "LocalConnection" entry throws while the repository is being constructed,
            // so the error appears when it is resolved rather than on the first query.
            _connectionString = configuration.GetConnectionString("LocalConnection")
                ?? throw new Exception("Connection string not found");
        }

        // =========================
        // FEE STRUCTURE
        // =========================

        public async Task<IEnumerable<FeeStructureDTO>> GetAllFeeStructuresAsync()
        {
            // An empty parameter array runs the procedure with no arguments. Each row it returns
            // becomes a FeeStructureDTO through MapReaderTo.
            return await ExecuteStoredProcedureQueryAsync<FeeStructureDTO>(
                "spfin_GetAllFeeStructures",
                Array.Empty<SqlParameter>());
        }

		public async Task<PagedResultDTO<FeeStructureDTO>> GetAllFeeStructuresPagedAsync(int pageNo, int pageSize)
		{
			var pageRecords = (await ExecuteStoredProcedureQueryAsync<FeeStructureDTO>(
				"spfin_GetAllFeeStructures",
				new SqlParameter("@PageNo", pageNo),
				new SqlParameter("@PageSize", pageSize))).ToList();
						   
			 return new PagedResultDTO<FeeStructureDTO>
			 {
				 Items = pageRecords,
				 PageNo = pageNo,
				 PageSize = pageSize,
				 TotalCount = (await GetAllFeeStructuresAsync()).Count()
			 };
		}

        public async Task<FeeStructureDTO> GetFeeStructureByIdAsync(int feeStructureId)
        {
            var structures = await ExecuteStoredProcedureQueryAsync<FeeStructureDTO>(
                "spfin_GetFeeStructureById",
                new SqlParameter("@FeeStructureId", feeStructureId));

            // Returns null when no row matches the id, so callers must check before using the
            // result.
            return structures.FirstOrDefault();
        }

        public async Task<bool> DeleteFeeStructureAsync(int feeStructureId)
        {
            // ExecuteStoredProcedureAsync discards the affected-row count, so success is decided
            // by the read that follows.
            await ExecuteStoredProcedureAsync(
                "spfin_DeleteFeeStructure",
                new SqlParameter("@FeeStructureId", feeStructureId));

            // The result is true only when the follow-up lookup finds no row for the id, and false
            // if a row is still returned. An id that did not exist before the call also gives
            // true.
            var deleted = await GetFeeStructureByIdAsync(feeStructureId);
            return deleted == null;
        }

        public async Task<IEnumerable<FeeStructureDTO>> GetFeeStructuresByAcademicYearTermAsync(
            string academicYear,
            string term)
        {
            return await ExecuteStoredProcedureQueryAsync<FeeStructureDTO>(
                "spfin_GetFeeStructuresByAcademicYearTerm",
                new SqlParameter("@AcademicYear", academicYear),
                new SqlParameter("@Term", term));
        }

        public async Task<IEnumerable<FeeStructureDTO>> GetFeeStructuresByClassAsync(
            string academicYear,
            string term,
            string className)
        {
            return await ExecuteStoredProcedureQueryAsync<FeeStructureDTO>(
                "spfin_GetFeeStructuresByClass",
                new SqlParameter("@AcademicYear", academicYear),
                new SqlParameter("@Term", term),
                new SqlParameter("@Class", className));
        }

        public async Task<StudentFeeDTO> CreateStudentFeeAsync(StudentFeeCreateDTO dto)
        {
            const string proc = "dbo.spfin_CreateStudentFee";

            // Nulls are handled per field. A missing StudentTermId, a missing due date or a blank
            // description is sent as SQL NULL, and a null fee name as an empty string. @Username
            // is Environment.UserName, the account running the server process, not the user who
            // made the request.
            var parameters = new[]
            {
                new SqlParameter("@StudentTermId", dto.StudentTermId.HasValue ? dto.StudentTermId.Value : DBNull.Value),
                new SqlParameter("@FeeName", dto.FeeName ?? string.Empty),
                new SqlParameter("@Description",
                    string.IsNullOrWhiteSpace(dto.Description) ? (object)DBNull.Value : dto.Description),
                new SqlParameter("@Amount", dto.Amount),
                new SqlParameter("@Discount", dto.Discount),
                new SqlParameter("@DueDate",
                    dto.DueDate.HasValue ? dto.DueDate.Value : (object)DBNull.Value),
                new SqlParameter("@IsOptional", dto.IsOptional),
                new SqlParameter("@Username", Environment.UserName)
            };

            // The procedure has to return the new row as a result set, which MapReaderTo turns
            // into a StudentFeeDTO. Only the first row is used.
            var rows = await ExecuteStoredProcedureQueryAsync<StudentFeeDTO>(proc, parameters);

            var result = rows.FirstOrDefault();
            // A missing row is treated as failure and reaches the caller as a plain Exception
            // instead of a null return.
            if (result == null)
            {
                throw new Exception("Student fee was not created.");
            }

            return result;
        }

        public async Task<IEnumerable<StudentFeeDTO>> GetStudentFeesAsync(string studentNumber)
        {
            return await ExecuteStoredProcedureQueryAsync<StudentFeeDTO>(
                "spfin_GetStudentFees",
                new SqlParameter("@StudentNumber", studentNumber));
        }
        public async Task<StudentFeeDTO> UpdateStudentFeeAsync(int studentFeeId, StudentFeeCreateDTO dto)
        {
            const string proc = "dbo.spfin_UpdateStudentFee";

            // Uses the same null handling as CreateStudentFeeAsync. It adds the fee id as the key
            // and a local-time @ModifiedDate from DateTime.Now, and sends no @Username.
            var parameters = new[]
            {
                new SqlParameter("@StudentFeeId", studentFeeId),
                new SqlParameter("@StudentTermId", dto.StudentTermId.HasValue ? dto.StudentTermId.Value : DBNull.Value),
                new SqlParameter("@FeeName", dto.FeeName ?? string.Empty),
                new SqlParameter("@Description",
                    string.IsNullOrWhiteSpace(dto.Description) ? (object)DBNull.Value : dto.Description),
                new SqlParameter("@Amount", dto.Amount),
                new SqlParameter("@Discount", dto.Discount),
                new SqlParameter("@DueDate",
                    dto.DueDate.HasValue ? dto.DueDate.Value : (object)DBNull.Value),
                new SqlParameter("@IsOptional", dto.IsOptional),
                new SqlParameter("@ModifiedDate", DateTime.Now)
            };

            await ExecuteStoredProcedureAsync(proc, parameters);
            return null;
        }

        public async Task<FeeStructureDTO> CreateFeeStructureAsync(FeeStructureCreateDTO dto)
        {
            const string proc = "dbo.spfin_CreateFeeStructure";

            // A blank section becomes "ALL", a blank status "ACTIVE", and a blank username the
            // server process account. Academic year, term and class fall back to empty strings
            // rather than NULL, so the procedure receives "" for them.
            var parameters = new[]
            {
                new SqlParameter("@AcademicYear",  dto.AcademicYear ?? string.Empty),
                new SqlParameter("@Term",          dto.Term         ?? string.Empty),
                new SqlParameter("@Class",         dto.Class        ?? string.Empty),
                new SqlParameter("@Section",
                    string.IsNullOrWhiteSpace(dto.Section) ? "ALL" : dto.Section),
                new SqlParameter("@FeeTypeId",     dto.FeeTypeId),
                new SqlParameter("@Description",
                    string.IsNullOrWhiteSpace(dto.Description) ? (object)DBNull.Value : dto.Description),
                new SqlParameter("@Amount",        dto.Amount),
                new SqlParameter("@DueDate",
                    dto.DueDate.HasValue ? (object)dto.DueDate.Value : DBNull.Value),
                new SqlParameter("@IsOptional",    dto.IsOptional),
                new SqlParameter("@Status",
                    string.IsNullOrWhiteSpace(dto.Status) ? "ACTIVE" : dto.Status),
                new SqlParameter("@Username",
                    string.IsNullOrWhiteSpace(dto.Username) ? Environment.UserName : dto.Username)
            };

            // The procedure has to select back the saved structure. The first mapped row is what
            // the caller receives.
            var creationResult = await ExecuteStoredProcedureQueryAsync<FeeStructureDTO>(proc, parameters);

            var structure = creationResult.FirstOrDefault();
            // An empty result becomes an exception rather than null, so callers of the create path
            // get either a structure or an error.
            if (structure == null)
            {
                throw new Exception("Fee structure was saved but no row was returned by spfin_CreateFeeStructure.");
            }

            return structure;
        }

        public async Task<FeeStructureDTO> UpdateFeeStructureAsync(int feeStructureId, FeeStructureCreateDTO dto)
        {
            const string proc = "dbo.spfin_UpdateFeeStructure";
            // Uses the same field defaults as CreateFeeStructureAsync, so a blank section or
            // status in an update sends "ALL" or "ACTIVE" to the procedure rather than NULL.
            var parameters = new[]
            {
                new SqlParameter("@FeeStructureId", feeStructureId),
                new SqlParameter("@AcademicYear",   dto.AcademicYear  ?? string.Empty),
                new SqlParameter("@Term",           dto.Term          ?? string.Empty),
                new SqlParameter("@Class",          dto.Class         ?? string.Empty),
                new SqlParameter("@Section",
                    string.IsNullOrWhiteSpace(dto.Section) ? "ALL" : dto.Section),
                new SqlParameter("@FeeTypeId",      dto.FeeTypeId),
                new SqlParameter("@Description",
                    string.IsNullOrWhiteSpace(dto.Description) ? (object)DBNull.Value : dto.Description),
                new SqlParameter("@Amount",         dto.Amount),
                new SqlParameter("@DueDate",
                    dto.DueDate.HasValue ? (object)dto.DueDate.Value : DBNull.Value),
                new SqlParameter("@IsOptional",     dto.IsOptional),
                new SqlParameter("@Status",
                    string.IsNullOrWhiteSpace(dto.Status) ? "ACTIVE" : dto.Status),
                new SqlParameter("@Username",
                    string.IsNullOrWhiteSpace(dto.Username) ? Environment.UserName : dto.Username)
            };

            var result = await ExecuteStoredProcedureQueryAsync<FeeStructureDTO>(proc, parameters);

            // Returns null when the procedure returns no row, whereas the create path throws.
            return result.FirstOrDefault();
        }

        public async Task<bool> GenerateStudentFeesAsync(GenerateStudentFeesDTO dto)
        {
            // Only year, term and class are sent, and null values become empty strings.
            await ExecuteStoredProcedureAsync(
                "spfin_GenerateStudentFees",
                new SqlParameter("@AcademicYear", dto.AcademicYear ?? string.Empty),
                new SqlParameter("@Term", dto.Term ?? string.Empty),
                new SqlParameter("@Class", dto.Class ?? string.Empty));

            // Returns true whenever the procedure finishes. A SqlException from it propagates
            // instead of producing false.
            return true;
        }

        /// <summary>
        /// Opens its own connection and maps columns by hand rather than through MapReaderTo. The
        /// column names below must therefore match the procedure's result set exactly, and reading
        /// a name the result lacks throws IndexOutOfRangeException.
        /// </summary>
        public async Task<IEnumerable<StudentFeeGridDTO>> GetStudentFeesGridAsync(
            string  academicYear,
            string  term,
            string  className,
            string? paymentCode = null,
            string? searchTerm  = null,
            string  status      = "ACTIVE")
        {
            var result = new List<StudentFeeGridDTO>();
            // The using declarations dispose the reader, command and connection in reverse order
            // when the method returns, including when an exception is thrown.
            using var conn = new SqlConnection(_connectionString);
            using var cmd  = new SqlCommand("dbo.spfin_GetStudentFees", conn);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@AcademicYear", academicYear);
            cmd.Parameters.AddWithValue("@Term",         term);
            cmd.Parameters.AddWithValue("@Class",        className);
            // A blank payment code or search term is sent as SQL NULL rather than as an empty
            // string.
            cmd.Parameters.AddWithValue("@PaymentCode",
                string.IsNullOrWhiteSpace(paymentCode) ? DBNull.Value : paymentCode);
            cmd.Parameters.AddWithValue("@SearchTerm",
                string.IsNullOrWhiteSpace(searchTerm) ? DBNull.Value : searchTerm);
            // A blank status falls back to "ACTIVE", so passing "" behaves the same as leaving the
            // argument at its default.
            cmd.Parameters.AddWithValue("@Status",
                string.IsNullOrWhiteSpace(status) ? "ACTIVE" : status);

            await conn.OpenAsync();
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // NULL numeric columns become 0, and a NULL StudentTermId becomes null. Text
                // columns use ?.ToString(), but the indexer yields DBNull rather than null, and
                // DBNull.ToString() returns an empty string, so a NULL name arrives as "".
                // StudentFeeId is taken from the FeeStructureId column.
                result.Add(new StudentFeeGridDTO
                {
                    RowNum = reader["RowNum"] == DBNull.Value ? 0 : Convert.ToInt32(reader["RowNum"]),
                    StudentFeeId = reader["FeeStructureId"] == DBNull.Value ? 0 : Convert.ToInt32(reader["FeeStructureId"]),
                    StudentTermId = reader["StudentTermId"] == DBNull.Value ? null : Convert.ToInt32(reader["StudentTermId"]),
                    StudentNumber = reader["StudentNumber"]?.ToString() ?? "",
                    FirstName = reader["FirstName"]?.ToString(),
                    LastName = reader["LastName"]?.ToString(),
                    ClassName = reader["Class"]?.ToString(),
                    ExpectedFee = reader["ExpectedFee"] == DBNull.Value ? 0m : Convert.ToDecimal(reader["ExpectedFee"]),
                    PaidAmount = reader["PaidAmount"] == DBNull.Value ? 0m : Convert.ToDecimal(reader["PaidAmount"]),
                    OutstandingBalance = reader["OutstandingBalance"] == DBNull.Value ? 0m : Convert.ToDecimal(reader["OutstandingBalance"]),
                    PaymentStatus = reader["PaymentStatus"]?.ToString() ?? "",
                    LastPaymentDate = null // optional if SP doesn’t return it
                });
            }
            return result;
        }

        /// <summary>
        /// Follows the same hand-mapped pattern as the grid but reads the ledger procedure's own
        /// column names, such as StudentName and ClassName. A column missing from the result throws
        /// IndexOutOfRangeException when it is read.
        /// </summary>
        public async Task<IEnumerable<StudentFeeLedgerDTO>> GetStudentFeeLedgerAsync(
            string academicYear,
            string term,
            string className,
            string section,
            string? paymentCode = null,
            string? searchTerm = null,
            string status = "ACTIVE")
        {
            var result = new List<StudentFeeLedgerDTO>();

            using var conn = new SqlConnection(_connectionString);
            using var cmd = new SqlCommand("dbo.spfin_GetStudentFeeLedger", conn);

            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.AddWithValue("@AcademicYear", academicYear);
            cmd.Parameters.AddWithValue("@Term", term);
            cmd.Parameters.AddWithValue("@Class", className);
            // Section, payment code and search term are optional filters, and blank values are
            // sent as SQL NULL. Status again defaults to "ACTIVE".
            cmd.Parameters.AddWithValue(
                "@Section",
                string.IsNullOrWhiteSpace(section)
                    ? DBNull.Value
                    : section);

            cmd.Parameters.AddWithValue(
                "@PaymentCode",
                string.IsNullOrWhiteSpace(paymentCode)
                    ? DBNull.Value
                    : paymentCode);

            cmd.Parameters.AddWithValue(
                "@SearchTerm",
                string.IsNullOrWhiteSpace(searchTerm)
                    ? DBNull.Value
                    : searchTerm);

            cmd.Parameters.AddWithValue(
                "@Status",
                string.IsNullOrWhiteSpace(status)
                    ? "ACTIVE"
                    : status);

            await conn.OpenAsync();

            // await using disposes the reader asynchronously before the command and connection
            // declared above it.
            await using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                // Here a NULL StudentTermId maps to 0 rather than null, and every money column
                // defaults to 0m, so NULL amounts from the procedure display as zero. For example,
                // a NULL TotalExpected with a TotalPaid of 500 gives 0m and 500m.
                result.Add(new StudentFeeLedgerDTO
                {
                    RowNum = reader["RowNum"] == DBNull.Value
                        ? 0
                        : Convert.ToInt32(reader["RowNum"]),

                    StudentTermId = reader["StudentTermId"] == DBNull.Value
                        ? 0
                        : Convert.ToInt32(reader["StudentTermId"]),

                    StudentNumber = reader["StudentNumber"]?.ToString() ?? "",
                    StudentName = reader["StudentName"]?.ToString() ?? "",
                    ClassName = reader["ClassName"]?.ToString() ?? "",
                    Section = reader["Section"]?.ToString() ?? "",
                    PaymentCode = reader["PaymentCode"]?.ToString(),

                    TotalExpected = reader["TotalExpected"] == DBNull.Value
                        ? 0m
                        : Convert.ToDecimal(reader["TotalExpected"]),

                    TotalPaid = reader["TotalPaid"] == DBNull.Value
                        ? 0m
                        : Convert.ToDecimal(reader["TotalPaid"]),

                    OutstandingBalance = reader["OutstandingBalance"] == DBNull.Value
                        ? 0m
                        : Convert.ToDecimal(reader["OutstandingBalance"]),

                    CarriedForwardAmount = reader["CarriedForwardAmount"] == DBNull.Value
                        ? 0m
                        : Convert.ToDecimal(reader["CarriedForwardAmount"]),
                    DiscountAmount = reader["DiscountAmount"] == DBNull.Value
                        ? 0m
                        : Convert.ToDecimal(reader["DiscountAmount"]),

                    GrossOutstandingBalance = reader["GrossOutstandingBalance"] == DBNull.Value
                        ? 0m
                        : Convert.ToDecimal(reader["GrossOutstandingBalance"]),

                    PaymentStatus = reader["PaymentStatus"]?.ToString() ?? ""
                });
            }

            return result;
        }

        public async Task<IEnumerable<StudentFeeChargeDTO>> GetStudentFeeChargesAsync(
            string academicYear,
            string term,
            string className,
            string? section = null,
            int? studentTermId = null)
        {
            var result = new List<StudentFeeChargeDTO>();

            using var conn = new SqlConnection(_connectionString);
            using var cmd = new SqlCommand("dbo.spfin_GetStudentFeeCharges", conn);

            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.AddWithValue("@AcademicYear", academicYear);
            cmd.Parameters.AddWithValue("@Term", term);
            cmd.Parameters.AddWithValue("@Class", className);
            // Section and studentTermId are optional, and each is sent as SQL NULL when omitted.
            // Year, term and class are passed as given.
            cmd.Parameters.AddWithValue(
                "@Section",
                string.IsNullOrWhiteSpace(section)
                    ? DBNull.Value
                    : section);

            cmd.Parameters.AddWithValue(
                "@StudentTermId",
                studentTermId.HasValue
                    ? studentTermId.Value
                    : DBNull.Value);

            await conn.OpenAsync();

            await using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                // DueDate stays null when the column is NULL. IsOptional is false for NULL because
                // the && stops before Convert.ToBoolean is reached.
                result.Add(new StudentFeeChargeDTO
                {
                    FeeStructureId = reader["FeeStructureId"] == DBNull.Value
                        ? 0
                        : Convert.ToInt32(reader["FeeStructureId"]),

                    FeeName = reader["FeeName"]?.ToString() ?? "",
                    Description = reader["Description"]?.ToString(),
                    Section = reader["Section"]?.ToString(),

                    Amount = reader["Amount"] == DBNull.Value
                        ? 0m
                        : Convert.ToDecimal(reader["Amount"]),

                    DueDate = reader["DueDate"] == DBNull.Value
                        ? null
                        : Convert.ToDateTime(reader["DueDate"]),

                    IsOptional = reader["IsOptional"] != DBNull.Value
                                 && Convert.ToBoolean(reader["IsOptional"]),

                    ChargeSource = reader["ChargeSource"]?.ToString()
                });
            }

            return result;
        }

		/// <summary>
		/// Uses explicit using blocks instead of using declarations. Disposal order is the same:
		/// reader first, connection last.
		/// </summary>
		public async Task<IEnumerable<StudentPaymentLineDTO>> GetStudentPaymentsAsync(string academicYear,string term,string studentNumber)
		{
			var result = new List<StudentPaymentLineDTO>();
			using (SqlConnection con = new SqlConnection(_connectionString))
			{
				using (SqlCommand cmd = new SqlCommand("dbo.spfin_GetStudentPayments", con))
				{
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.AddWithValue("@AcademicYear", academicYear);
					cmd.Parameters.AddWithValue("@Term", term);
					cmd.Parameters.AddWithValue("@StudentNumber", studentNumber);
					await con.OpenAsync();
					using (var reader = await cmd.ExecuteReaderAsync())
					{
						while (await reader.ReadAsync())
						{
							// A NULL PaymentDate becomes DateTime.MinValue rather than null, so
							// callers see that value where the database had no date. NULL amounts
							// become 0m.
							result.Add(new StudentPaymentLineDTO
							{
								PaymentId = reader["PaymentId"] == DBNull.Value ? 0 : Convert.ToInt32(reader["PaymentId"]),
								ReceiptNumber = reader["ReceiptNumber"]?.ToString() ?? "",
								PaymentDate = reader["PaymentDate"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(reader["PaymentDate"]),
								PaymentMethod = reader["PaymentMethod"]?.ToString() ?? "",
								ReferenceNumber = reader["ReferenceNumber"]?.ToString(),
								Amount = reader["Amount"] == DBNull.Value ? 0m : Convert.ToDecimal(reader["Amount"]),
								PaymentType = reader["PaymentType"]?.ToString() ?? "",
								Remarks = reader["Remarks"]?.ToString()
							});
						}
					}
				}
			}
			return result;
		}

        /// <summary>
        /// Records a payment against a student term by calling dbo.spfin_CreatePayment with a
        /// StudentTermId. CreatePaymentAsync calls the same procedure name with year, term and
        /// student number instead, so changes to that procedure's parameters affect both callers.
        /// </summary>
        public async Task<PaymentResult> ProcessPaymentAsync(PaymentRequestDTO dto)
        {
            using var conn = new SqlConnection(_connectionString);
            using var cmd = new SqlCommand("dbo.spfin_CreatePayment", conn);

            cmd.CommandType = CommandType.StoredProcedure;

            // The receipt number is "RCPT-" followed by the local time down to the millisecond,
            // written as 17 digits from year through milliseconds.
            var receiptNumber = $"RCPT-{DateTime.Now:yyyyMMddHHmmssfff}";

            cmd.Parameters.AddWithValue("@ReceiptNumber", receiptNumber);
            cmd.Parameters.AddWithValue("@StudentTermId", dto.StudentTermId);

            // default(DateTime) is treated as "not supplied" and replaced with today's local date.
            // In both branches .Date drops the time of day, so a supplied 14:35 is stored as
            // midnight of that day.
            cmd.Parameters.AddWithValue(
                "@PaymentDate",
                dto.PaymentDate == default ? DateTime.Now.Date : dto.PaymentDate.Date);

            // A blank method defaults to "Cash". Blank reference and notes are sent as SQL NULL,
            // and the notes go to @Remarks.
            cmd.Parameters.AddWithValue(
                "@PaymentMethod",
                string.IsNullOrWhiteSpace(dto.PaymentMethod) ? "Cash" : dto.PaymentMethod);

            cmd.Parameters.AddWithValue(
                "@ReferenceNumber",
                string.IsNullOrWhiteSpace(dto.ReferenceNumber)
                    ? DBNull.Value
                    : dto.ReferenceNumber);

            cmd.Parameters.AddWithValue("@Amount", dto.Amount);

            // Payment type and status are fixed here: every payment from this method is "GENERAL"
            // and "POSTED".
            cmd.Parameters.AddWithValue("@PaymentType", "GENERAL");

            cmd.Parameters.AddWithValue(
                "@Remarks",
                string.IsNullOrWhiteSpace(dto.Notes)
                    ? DBNull.Value
                    : dto.Notes);

            cmd.Parameters.AddWithValue("@Status", "POSTED");
            // A blank ReceivedBy is recorded as "system".
            cmd.Parameters.AddWithValue("@Username", string.IsNullOrWhiteSpace(dto.ReceivedBy) ? "system" : dto.ReceivedBy);

            await conn.OpenAsync();

            // ExecuteScalarAsync reads the first column of the first row. Convert.ToInt32 turns a
            // null result (no rows) into 0, which the result below reports as a failure. A DBNull
            // value throws InvalidCastException instead.
            var newPaymentId = Convert.ToInt32(
                await cmd.ExecuteScalarAsync());

            // Success depends only on a positive id. An exception from the procedure propagates
            // rather than being captured in ErrorMessage.
            return new PaymentResult
            {
                Success = newPaymentId > 0,
                TransactionId = newPaymentId,
                ErrorMessage = newPaymentId > 0
                    ? ""
                    : "Payment was not saved."
            };
        }


        public async Task<List<LatestPaymentDto>> GetLatestPaymentsAsync(int top = 10)
        {
            var list = new List<LatestPaymentDto>();

            using var conn = new SqlConnection(_connectionString);
            using var cmd = new SqlCommand("dbo.spfin_GetLatestPayments", conn);
            cmd.CommandType = CommandType.StoredProcedure;
            // top is passed as given with no range check, so 0 or a negative value goes to the
            // procedure unchanged.
            cmd.Parameters.AddWithValue("@Top", top);

            await conn.OpenAsync();
            using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                // The amount comes from the AmountPaid column, and a NULL date becomes
                // DateTime.MinValue here as well.
                list.Add(new LatestPaymentDto
                {
                    ReceiptNumber = reader["ReceiptNumber"]?.ToString() ?? "",
                    PaymentDate = reader["PaymentDate"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(reader["PaymentDate"]),
                    StudentTermId = reader["StudentTermId"] == DBNull.Value ? 0 : Convert.ToInt32(reader["StudentTermId"]),
                    StudentNumber = reader["StudentNumber"]?.ToString() ?? "",
                    StudentName = reader["StudentName"]?.ToString() ?? "",
                    ClassName = reader["ClassName"]?.ToString() ?? "",
                    AmountPaid = reader["AmountPaid"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["AmountPaid"]),
                    PaymentMethod = reader["PaymentMethod"]?.ToString() ?? "",
                    ReceivedBy = reader["ReceivedBy"]?.ToString() ?? ""
                });
            }

            return list;
        }

        /// <summary>
        /// Reads only the first row, and a receipt number with no match gives null.
        /// </summary>
        public async Task<ReceiptDTO?> GetReceiptByNumberAsync(string receiptNumber)
        {
            using var conn = new SqlConnection(_connectionString);
            using var cmd = new SqlCommand("dbo.spfin_GetReceiptByNumber", conn);
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.AddWithValue("@ReceiptNumber", receiptNumber);

            await conn.OpenAsync();
            using var reader = await cmd.ExecuteReaderAsync();

            if (!await reader.ReadAsync())
                return null;

            // A NULL IssueDate is replaced with the current local time, so the receipt shows the
            // moment it was fetched. The nested Student is filled from the same row, with
            // StudentName taken from the StudentFullName column.
            return new ReceiptDTO
            {
                ReceiptNumber = reader["ReceiptNumber"]?.ToString() ?? "",
                IssueDate = reader["IssueDate"] == DBNull.Value ? DateTime.Now : Convert.ToDateTime(reader["IssueDate"]),
                AmountPaid = reader["AmountPaid"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["AmountPaid"]),
                PreviousBalance = reader["PreviousBalance"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["PreviousBalance"]),
                NewBalance = reader["NewBalance"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["NewBalance"]),
                PaymentMethod = reader["PaymentMethod"]?.ToString() ?? "",
                ReferenceNumber = reader["ReferenceNumber"]?.ToString() ?? "",
                ReceivedBy = reader["ReceivedBy"]?.ToString() ?? "",
                VerificationCode = reader["VerificationCode"]?.ToString() ?? "",

                Student = new StudentFeeDTO
                {
                    StudentNumber = reader["StudentNumber"]?.ToString() ?? "",
                    StudentName = reader["StudentFullName"]?.ToString() ?? "",
                    ClassName = reader["ClassName"]?.ToString() ?? "",
                    Stream = reader["Stream"]?.ToString() ?? "",
                    PaymentCode = reader["PaymentCode"]?.ToString() ?? ""
                }
            };
        }

        // =========================
        // INVOICES
        // =========================

        public async Task<IEnumerable<InvoiceDTO>> GetAllInvoicesAsync()
        {
            return await ExecuteStoredProcedureQueryAsync<InvoiceDTO>(
                "spfin_GetAllInvoices",
                Array.Empty<SqlParameter>());
        }

        public async Task<InvoiceDTO> GetInvoiceByIdAsync(int invoiceId)
        {
            var invoices = await ExecuteStoredProcedureQueryAsync<InvoiceDTO>(
                "spfin_GetInvoiceById",
                new SqlParameter("@InvoiceId", invoiceId));

            // Returns null when the procedure returns no row for the id.
            return invoices.FirstOrDefault();
        }

        /// <summary>
        /// Writes the header and then one detail row per line, each on its own connection and
        /// outside any transaction, and returns the invoice re-read by id. If a detail insert
        /// fails, the header and earlier details stay stored and the exception propagates.
        /// </summary>
        public async Task<InvoiceDTO> CreateInvoiceAsync(InvoiceCreateDTO dto)
        {
            // Generate invoice number
            var invoiceNumber = $"INV-{DateTime.UtcNow:yyyyMMdd}-{Guid.NewGuid().ToString().Substring(0, 8).ToUpper()}";
            // The subtotal is the sum of Amount × Quantity across the details, so lines of 150×2
            // and 50×1 give 350. An empty detail list gives 0, and a null list makes Sum throw
            // ArgumentNullException.
            var subTotal = dto.InvoiceDetails.Sum(x => x.Amount * x.Quantity);
            // The total equals the subtotal. In the header call below, a missing invoice date
            // becomes the current UTC time, and a missing due date becomes 30 days from now,
            // regardless of any supplied invoice date.
            var total = subTotal;

            // Create invoice header
            var invoiceIdResult = await ExecuteScalarStoredProcedureQueryAsync<int>(
                "spfin_CreateInvoice",
                new SqlParameter("@InvoiceNumber", invoiceNumber),
                new SqlParameter("@AcademicYear", dto.AcademicYear ?? string.Empty),
                new SqlParameter("@Term", dto.Term ?? string.Empty),
                new SqlParameter("@StudentNumber", dto.StudentNumber ?? string.Empty),
                new SqlParameter("@InvoiceDate", dto.InvoiceDate ?? DateTime.UtcNow),
                new SqlParameter("@DueDate", dto.DueDate ?? DateTime.UtcNow.AddDays(30)),
                new SqlParameter("@SubTotal", subTotal),
				new SqlParameter("@Discount", SqlDbType.BigInt),
                new SqlParameter("@Total", total),
                new SqlParameter("@Status", dto.Status ?? "ACTIVE"),
                new SqlParameter("@Remarks", dto.Remarks ?? string.Empty),
                new SqlParameter("@Username", dto.Username ?? string.Empty));

            // The header procedure must return the new id as its first column. First throws
            // InvalidOperationException when no row comes back or the only value is NULL, because
            // the scalar helper skips NULLs.
            var invoiceId = invoiceIdResult.First();

            // Create invoice details
            foreach (var detail in dto.InvoiceDetails)
            {
                // Each detail's line total is recomputed as Amount × Quantity, matching the sum
                // used for the header.
                await ExecuteStoredProcedureAsync(
                    "spfin_CreateInvoiceDetail",
                    new SqlParameter("@InvoiceId", invoiceId),
                    new SqlParameter("@FeeName", detail.FeeName ?? string.Empty),
                    new SqlParameter("@Description", detail.Description ?? string.Empty),
                    new SqlParameter("@Amount", detail.Amount),
                    new SqlParameter("@Quantity", detail.Quantity),
                    new SqlParameter("@Total", detail.Amount * detail.Quantity));
            }

            // Re-reads the invoice so the caller sees the stored values. The result is null if
            // that read finds nothing.
            return await GetInvoiceByIdAsync(invoiceId);
        }

        /// <summary>
        /// Recomputes the totals from the submitted details but updates only the header; this
        /// method does not write the detail rows.
        /// </summary>
        public async Task<InvoiceDTO> UpdateInvoiceAsync(int invoiceId, InvoiceCreateDTO dto)
        {
            var subTotal = dto.InvoiceDetails.Sum(x => x.Amount * x.Quantity);
            var total = subTotal;

            await ExecuteStoredProcedureAsync(
                "spfin_UpdateInvoice",
                new SqlParameter("@InvoiceId", invoiceId),
                new SqlParameter("@AcademicYear", dto.AcademicYear ?? string.Empty),
                new SqlParameter("@Term", dto.Term ?? string.Empty),
                new SqlParameter("@StudentNumber", dto.StudentNumber ?? string.Empty),
                new SqlParameter("@InvoiceDate", dto.InvoiceDate ?? DateTime.UtcNow),
                new SqlParameter("@DueDate", dto.DueDate ?? DateTime.UtcNow.AddDays(30)),
                new SqlParameter("@SubTotal", subTotal),
                new SqlParameter("@Total", total),
                new SqlParameter("@Status", dto.Status ?? "ACTIVE"),
                new SqlParameter("@Remarks", dto.Remarks ?? string.Empty),
                new SqlParameter("@ModifiedDate", DateTime.UtcNow));

            return await GetInvoiceByIdAsync(invoiceId);
        }

        public async Task<bool> DeleteInvoiceAsync(int invoiceId)
        {
            await ExecuteStoredProcedureAsync(
                "spfin_DeleteInvoice",
                new SqlParameter("@InvoiceId", invoiceId));

            // Returns true whenever the procedure completes, whether or not a matching row
            // existed.
            return true;
        }

        public async Task<IEnumerable<InvoiceDTO>> GetInvoicesByStudentAsync(string studentNumber)
        {
            return await ExecuteStoredProcedureQueryAsync<InvoiceDTO>(
                "spfin_GetInvoicesByStudent",
                new SqlParameter("@StudentNumber", studentNumber));
        }

        public async Task<IEnumerable<InvoiceDTO>> GetInvoicesByAcademicYearTermAsync(string academicYear, string term)
        {
            return await ExecuteStoredProcedureQueryAsync<InvoiceDTO>(
                "spfin_GetInvoicesByAcademicYearTerm",
                new SqlParameter("@AcademicYear", academicYear),
                new SqlParameter("@Term", term));
        }

        // =========================
        // PAYMENTS
        // =========================

        public async Task<IEnumerable<PaymentDTO>> GetAllPaymentsAsync()
        {
            return await ExecuteStoredProcedureQueryAsync<PaymentDTO>(
                "spfin_GetAllPayments",
                Array.Empty<SqlParameter>());
        }

        public async Task<PaymentDTO> GetPaymentByIdAsync(int paymentId)
        {
            var payments = await ExecuteStoredProcedureQueryAsync<PaymentDTO>(
                "spfin_GetPaymentById",
                new SqlParameter("@PaymentId", paymentId));

            return payments.FirstOrDefault();
        }

        /// <summary>
        /// The receipt number is "RCP-", the UTC date, and the first 8 hex digits of a new GUID in
        /// upper case, which differs from ProcessPaymentAsync's "RCPT-" timestamp format. A blank
        /// reference is sent here as an empty string, not NULL.
        /// </summary>
        public async Task<PaymentDTO> CreatePaymentAsync(PaymentCreateDTO dto)
        {
            // Generate receipt number
            var receiptNumber = $"RCP-{DateTime.UtcNow:yyyyMMdd}-{Guid.NewGuid().ToString().Substring(0, 8).ToUpper()}";

            var paymentIdResult = await ExecuteScalarStoredProcedureQueryAsync<int>(
                "spfin_CreatePayment",
                new SqlParameter("@ReceiptNumber", receiptNumber),
                new SqlParameter("@AcademicYear", dto.AcademicYear ?? string.Empty),
                new SqlParameter("@Term", dto.Term ?? string.Empty),
                new SqlParameter("@StudentNumber", dto.StudentNumber ?? string.Empty),
                new SqlParameter("@PaymentDate", dto.PaymentDate ?? DateTime.UtcNow),
                new SqlParameter("@PaymentMethod", dto.PaymentMethod ?? string.Empty),
                new SqlParameter("@ReferenceNumber", dto.ReferenceNumber ?? string.Empty),
                new SqlParameter("@Amount", dto.Amount),
                new SqlParameter("@PaymentType", dto.PaymentType ?? string.Empty),
                new SqlParameter("@Remarks", dto.Remarks ?? string.Empty),
                new SqlParameter("@Status", dto.Status ?? "ACTIVE"),
                new SqlParameter("@Username", dto.Username ?? string.Empty));

            // First throws InvalidOperationException if the procedure returns no non-NULL id.
            var paymentId = paymentIdResult.First();

            // Returns null if the re-read finds no payment for the returned id.
            return await GetPaymentByIdAsync(paymentId);
        }

        public async Task<PaymentDTO> UpdatePaymentAsync(int paymentId, PaymentCreateDTO dto)
        {
            // Handles fields the same way as CreatePaymentAsync, with a UTC @ModifiedDate and no
            // @Username. The result is the row re-read after the update.
            await ExecuteStoredProcedureAsync(
                "spfin_UpdatePayment",
                new SqlParameter("@PaymentId", paymentId),
                new SqlParameter("@AcademicYear", dto.AcademicYear ?? string.Empty),
                new SqlParameter("@Term", dto.Term ?? string.Empty),
                new SqlParameter("@StudentNumber", dto.StudentNumber ?? string.Empty),
                new SqlParameter("@PaymentDate", dto.PaymentDate ?? DateTime.UtcNow),
                new SqlParameter("@PaymentMethod", dto.PaymentMethod ?? string.Empty),
                new SqlParameter("@ReferenceNumber", dto.ReferenceNumber ?? string.Empty),
                new SqlParameter("@Amount", dto.Amount),
                new SqlParameter("@PaymentType", dto.PaymentType ?? string.Empty),
                new SqlParameter("@Remarks", dto.Remarks ?? string.Empty),
                new SqlParameter("@Status", dto.Status ?? "ACTIVE"),
                new SqlParameter("@ModifiedDate", DateTime.UtcNow));

            return await GetPaymentByIdAsync(paymentId);
        }

        public async Task<bool> DeletePaymentAsync(int paymentId)
        {
            await ExecuteStoredProcedureAsync(
                "spfin_DeletePayment",
                new SqlParameter("@PaymentId", paymentId));

            // Returns true whenever the procedure completes.
            return true;
        }

        public async Task<IEnumerable<PaymentDTO>> GetPaymentsByStudentAsync(string studentNumber)
        {
            return await ExecuteStoredProcedureQueryAsync<PaymentDTO>(
                "spfin_GetPaymentsByStudent",
                new SqlParameter("@StudentNumber", studentNumber));
        }

        public async Task<IEnumerable<PaymentDTO>> GetPaymentsByAcademicYearTermAsync(string academicYear, string term)
        {
            return await ExecuteStoredProcedureQueryAsync<PaymentDTO>(
                "spfin_GetPaymentsByAcademicYearTerm",
                new SqlParameter("@AcademicYear", academicYear),
                new SqlParameter("@Term", term));
        }

        // =========================
        // FINANCE REPORTS & BALANCES
        // =========================

        public async Task<FinanceSummaryDTO> GetFinanceSummaryAsync(string academicYear, string term)
        {
            var summaries = await ExecuteStoredProcedureQueryAsync<FinanceSummaryDTO>(
                "spfin_GetFinanceSummary",
                new SqlParameter("@AcademicYear", academicYear),
                new SqlParameter("@Term", term));

            // No row produces an empty FinanceSummaryDTO instead of null, so callers get an object
            // either way.
            return summaries.FirstOrDefault() ?? new FinanceSummaryDTO();
        }

        public async Task<StudentBalanceDTO> GetStudentBalanceAsync(string studentNumber)
        {
            var balances = await ExecuteStoredProcedureQueryAsync<StudentBalanceDTO>(
                "spfin_GetStudentBalance",
                new SqlParameter("@StudentNumber", studentNumber));

            // With no row, the fallback carries only the requested StudentNumber, and its other
            // properties stay at their defaults.
            return balances.FirstOrDefault() ?? new StudentBalanceDTO { StudentNumber = studentNumber };
        }

        public async Task<IEnumerable<StudentBalanceDTO>> GetStudentBalancesByClassAsync(
            string academicYear,
            string term,
            string className)
        {
            return await ExecuteStoredProcedureQueryAsync<StudentBalanceDTO>(
                "spfin_GetStudentBalancesByClass",
                new SqlParameter("@AcademicYear", academicYear),
                new SqlParameter("@Term", term),
                new SqlParameter("@Class", className));
        }

        public async Task<PaymentDTO> VerifyPaymentAsync(string receiptNumber)
        {
            var payments = await ExecuteStoredProcedureQueryAsync<PaymentDTO>(
                "spfin_VerifyPayment",
                new SqlParameter("@ReceiptNumber", receiptNumber));

            // Returns null when the procedure returns no row for that receipt number.
            return payments.FirstOrDefault();
        }

        // =========================
        // FEE TYPES
        // =========================

        public async Task<IEnumerable<FeeTypeDTO>> GetAllFeeTypesAsync()
        {
            return await ExecuteStoredProcedureQueryAsync<FeeTypeDTO>(
                "spfin_GetFeeTypes",
                Array.Empty<SqlParameter>());
        }

        public async Task<FeeTypeDTO> CreateFeeTypeAsync(FeeTypeDTO dto)
        {
            var result = await ExecuteStoredProcedureQueryAsync<FeeTypeDTO>(
                "spfin_CreateFeeType",
                new SqlParameter("@FeeTypeId", SqlDbType.BigInt),
                new SqlParameter("@FeeCode", dto.FeeCode ?? string.Empty),
                new SqlParameter("@FeeName", dto.FeeName ?? string.Empty),
                new SqlParameter("@Description", dto.Description ?? (object)DBNull.Value),
                new SqlParameter("@IsOptional", dto.IsOptional),
                new SqlParameter("@IsActive", dto.IsActive),
                new SqlParameter("@Username", dto.Username ?? string.Empty));

            // First throws InvalidOperationException when the procedure selects back no row.
            return result.First();
        }

        public async Task<FeeTypeDTO> UpdateFeeTypeAsync(FeeTypeDTO dto)
        {
            // Runs the same procedure as CreateFeeTypeAsync, differing only in sending the
            // existing FeeTypeId. Unlike create, a missing returned row gives null.
            var result = await ExecuteStoredProcedureQueryAsync<FeeTypeDTO>(
                "spfin_CreateFeeType",
                new SqlParameter("@FeeTypeId", dto.FeeTypeId),
                new SqlParameter("@FeeCode", dto.FeeCode ?? string.Empty),
                new SqlParameter("@FeeName", dto.FeeName ?? string.Empty),
                new SqlParameter("@Description", dto.Description ?? (object)DBNull.Value),
                new SqlParameter("@IsOptional", dto.IsOptional),
                new SqlParameter("@IsActive", dto.IsActive),
                new SqlParameter("@Username", dto.Username ?? string.Empty));

            return result.FirstOrDefault();
        }

        public async Task<bool> DeleteFeeTypeAsync(int feeTypeId)
        {
            await ExecuteStoredProcedureAsync(
                "spfin_DeleteFeeType",
                new SqlParameter("@FeeTypeId", feeTypeId));

            // Returns true whenever the procedure completes.
            return true;
        }

        // =========================
        // HELPER METHODS
        // =========================

        private async Task ExecuteStoredProcedureAsync(string procedureName, params SqlParameter[] parameters)
        {
            // Each helper call opens and disposes its own connection and command, so consecutive
            // calls in the same method share neither a connection nor a transaction.
            await using var conn = new SqlConnection(_connectionString);
            await using var cmd = new SqlCommand(procedureName, conn)
            {
                CommandType = CommandType.StoredProcedure
            };

            cmd.Parameters.AddRange(parameters);
            await conn.OpenAsync();
            // The affected-row count is discarded, so callers cannot tell whether any row changed.
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Runs a procedure and maps each row of its first result set to T with MapReaderTo. An
        /// empty result set gives an empty list, not null.
        /// </summary>
        private async Task<IEnumerable<T>> ExecuteStoredProcedureQueryAsync<T>(
            string procedureName,
            params SqlParameter[] parameters)
        {
            await using var conn = new SqlConnection(_connectionString);
            await using var cmd = new SqlCommand(procedureName, conn)
            {
                CommandType = CommandType.StoredProcedure
            };

            cmd.Parameters.AddRange(parameters);
            await conn.OpenAsync();

            await using var reader = await cmd.ExecuteReaderAsync();

            var results = new List<T>();
            while (await reader.ReadAsync())
            {
                // Rows are mapped one by one while the reader is open. The connection closes when
                // the method returns, after the whole list is built.
                results.Add(MapReaderTo<T>(reader));
            }

            return results;
        }

        /// <summary>
        /// Collects the first column of every row as T. The invoice and payment create methods use
        /// it to pick up the new id their procedures return.
        /// </summary>
        private async Task<IEnumerable<T>> ExecuteScalarStoredProcedureQueryAsync<T>(
            string procedureName,
            params SqlParameter[] parameters)
        {
            await using var conn = new SqlConnection(_connectionString);
            await using var cmd = new SqlCommand(procedureName, conn)
            {
                CommandType = CommandType.StoredProcedure
            };

            cmd.Parameters.AddRange(parameters);
            await conn.OpenAsync();

            await using var reader = await cmd.ExecuteReaderAsync();

            var results = new List<T>();
            while (await reader.ReadAsync())
            {
                // Rows whose first column is NULL are skipped, so the list can be shorter than the
                // row count.
                if (!reader.IsDBNull(0))
                {
                    // A nullable T is unwrapped so ChangeType targets the base type. For T = int,
                    // a decimal 42 from the database converts to 42.
                    var underlyingType = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                    results.Add((T)Convert.ChangeType(reader.GetValue(0), underlyingType));
                }
            }

            return results;
        }

        /// <summary>
        /// Copies each non-NULL column into the property whose name matches it, ignoring case.
        /// Properties with no matching column, or whose column is NULL, keep whatever value the
        /// DTO's constructor or initializers gave them.
        /// </summary>
        private static T MapReaderTo<T>(SqlDataReader reader)
        {
            // Activator.CreateInstance<T> needs a public parameterless constructor, and a DTO
            // without one throws MissingMethodException.
            var obj = Activator.CreateInstance<T>();
            var props = typeof(T).GetProperties();

            // The set is rebuilt on every call, which means once per row, because the query helper
            // calls this method for each row.
            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                columns.Add(reader.GetName(i));
            }

            foreach (var prop in props)
            {
                // Finds the column name exactly as the reader reports it, since it may differ in
                // case from the property name. That way GetOrdinal below receives an existing
                // name.
                var col = columns.FirstOrDefault(c => c.Equals(prop.Name, StringComparison.OrdinalIgnoreCase));
                if (col == null) continue;

                var ordinal = reader.GetOrdinal(col);
                if (reader.IsDBNull(ordinal)) continue;

                var value = reader.GetValue(ordinal);
                // Nullable properties such as int? are converted to their underlying type, because
                // Convert.ChangeType cannot target Nullable<T> directly.
                var targetType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;

                // Booleans go through Convert.ToBoolean, so a bit column or an integer 0/1 maps to
                // false/true.
                if (targetType == typeof(bool))
                {
                    prop.SetValue(obj, Convert.ToBoolean(value));
                }
                else
                {
                    // The target type has to be reachable through IConvertible. A non-numeric
                    // string into an int property throws FormatException, and an enum property
                    // throws InvalidCastException. A property without a setter throws when a
                    // column matches its name.
                    prop.SetValue(obj, Convert.ChangeType(value, targetType));
                }
            }

            return obj;
        }

        public async Task<List<PreviousTermBalanceDto>> GetPreviousTermBalancesAsync(
			string academicYear,
			string fromTerm,
			string toTerm,
			string className,
			string status,
			string searchTerm)
        {
            var list = new List<PreviousTermBalanceDto>();

            using var con = new SqlConnection(_connectionString);
            using var cmd = new SqlCommand("dbo.spfin_GetPreviousTermBalances", con);
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.AddWithValue("@AcademicYear", academicYear);
            cmd.Parameters.AddWithValue("@FromTerm", fromTerm);
            cmd.Parameters.AddWithValue("@ToTerm", toTerm);
            cmd.Parameters.AddWithValue("@Class", className);
            // A blank status or search term is sent as SQL NULL, whereas the ledger methods
            // default status to "ACTIVE".
            cmd.Parameters.AddWithValue("@Status", string.IsNullOrWhiteSpace(status) ? (object)DBNull.Value : status);
            cmd.Parameters.AddWithValue("@SearchTerm", string.IsNullOrWhiteSpace(searchTerm) ? (object)DBNull.Value : searchTerm);

            await con.OpenAsync();
            using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                // RowNum, FromStudentTermId and the three amount columns are converted without a
                // NULL check, so they must be non-NULL in the result; a NULL there makes Convert
                // throw InvalidCastException. A NULL ActionStatus reads as "PENDING".
                list.Add(new PreviousTermBalanceDto
                {
                    RowNum = Convert.ToInt32(reader["RowNum"]),
                    FromStudentTermId = Convert.ToInt32(reader["FromStudentTermId"]),
                    ToStudentTermId = reader["ToStudentTermId"] == DBNull.Value ? null : Convert.ToInt32(reader["ToStudentTermId"]),
                    StudentNumber = reader["StudentNumber"]?.ToString() ?? "",
                    StudentName = reader["StudentName"]?.ToString() ?? "",
                    ClassName = reader["ClassName"]?.ToString() ?? "",
                    Section = reader["Section"]?.ToString() ?? "",
                    Stream = reader["Stream"]?.ToString() ?? "",
                    CurrentStatus = reader["CurrentStatus"]?.ToString() ?? "",
                    ExpectedAmount = Convert.ToDecimal(reader["ExpectedAmount"]),
                    PaidAmount = Convert.ToDecimal(reader["PaidAmount"]),
                    PreviousBalance = Convert.ToDecimal(reader["PreviousBalance"]),
                    ActionStatus = reader["ActionStatus"] == DBNull.Value ? "PENDING" : reader["ActionStatus"].ToString()
                });
            }

            return list;
        }

        /// <summary>
        /// Saves the same action code, reason and approver for every listed student, with one
        /// procedure call each on a single shared connection. There is no transaction, so an
        /// exception stops the loop and leaves earlier students' actions saved and later ones
        /// unsaved. An empty list opens the connection and makes no calls, and a null list throws
        /// NullReferenceException.
        /// </summary>
        public async Task SavePreviousTermBalanceActionAsync(PreviousTermBalanceActionRequestDto request)
        {
            using var con = new SqlConnection(_connectionString);
            await con.OpenAsync();

            foreach (var student in request.Students)
            {
                // A new command is created for each student so parameter collections stay
                // separate, while the connection opened above is reused.
                using var cmd = new SqlCommand("dbo.spfin_SavePreviousTermBalanceAction", con);
                cmd.CommandType = CommandType.StoredProcedure;

                cmd.Parameters.AddWithValue("@StudentNumber", student.StudentNumber);
                cmd.Parameters.AddWithValue("@FromStudentTermId", student.FromStudentTermId);
                cmd.Parameters.AddWithValue("@ToStudentTermId", student.ToStudentTermId ?? (object)DBNull.Value);
                // Year, terms, action code, reason and approver come from the request rather than
                // the student item, so one call applies a single action to the whole list.
                cmd.Parameters.AddWithValue("@AcademicYear", request.AcademicYear);
                cmd.Parameters.AddWithValue("@FromTerm", request.FromTerm);
                cmd.Parameters.AddWithValue("@ToTerm", request.ToTerm);
                cmd.Parameters.AddWithValue("@Class", student.ClassName);
                cmd.Parameters.AddWithValue("@Section", student.Section);
                cmd.Parameters.AddWithValue("@Stream", string.IsNullOrWhiteSpace(student.Stream) ? (object)DBNull.Value : student.Stream);
                cmd.Parameters.AddWithValue("@PreviousBalance", student.PreviousBalance);
                cmd.Parameters.AddWithValue("@ActionCode", request.ActionCode);
                cmd.Parameters.AddWithValue("@Reason", string.IsNullOrWhiteSpace(request.Reason) ? (object)DBNull.Value : request.Reason);
                cmd.Parameters.AddWithValue("@ApprovedBy", string.IsNullOrWhiteSpace(request.ApprovedBy) ? (object)DBNull.Value : request.ApprovedBy);

                await cmd.ExecuteNonQueryAsync();
            }
        }
        public async Task<bool>
            PostPreviousTermBalancesToNewTermAsync(
                PostPreviousTermBalancesRequestDTO dto)
        {
            using var conn =
                new SqlConnection(_connectionString);

            using var cmd =
                new SqlCommand(
                    "dbo.spfin_PostPreviousTermBalancesToNewTerm",
                    conn);

            cmd.CommandType =
                CommandType.StoredProcedure;

            cmd.Parameters.AddWithValue(
                "@AcademicYear",
                dto.AcademicYear);

            cmd.Parameters.AddWithValue(
                "@FromTerm",
                dto.FromTerm);

            cmd.Parameters.AddWithValue(
                "@ToTerm",
                dto.ToTerm);

            cmd.Parameters.AddWithValue(
                "@Class",
                dto.Class);

            // Section and approver are optional and sent as SQL NULL when blank. Year, terms and
            // class are passed as given.
            cmd.Parameters.AddWithValue(
                "@Section",
                string.IsNullOrWhiteSpace(dto.Section)
                    ? DBNull.Value
                    : dto.Section);

            cmd.Parameters.AddWithValue(
                "@ApprovedBy",
                string.IsNullOrWhiteSpace(dto.ApprovedBy)
                    ? DBNull.Value
                    : dto.ApprovedBy);

            await conn.OpenAsync();

            await cmd.ExecuteNonQueryAsync();

            // Returns true once the procedure completes. A failure surfaces as an exception, not
            // as false.
            return true;
        }

        public async Task<IEnumerable<StudentDiscountLedgerDTO>> GetStudentDiscountLedgerAsync(
            string academicYear,
            string term,
            string className,
            string section,
            string searchTerm,
            string status)
        {
            var list = new List<StudentDiscountLedgerDTO>();

            await using var conn = new SqlConnection(_connectionString);
            await using var cmd = new SqlCommand("dbo.spfin_GetStudentDiscountLedger", conn);
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.AddWithValue("@AcademicYear", academicYear);
            cmd.Parameters.AddWithValue("@Term", term);
            cmd.Parameters.AddWithValue("@Class", className);
            // A blank section or search term is sent as SQL NULL, and a blank status as "ACTIVE".
            cmd.Parameters.AddWithValue("@Section", string.IsNullOrWhiteSpace(section) ? DBNull.Value : section);
            cmd.Parameters.AddWithValue("@SearchTerm", string.IsNullOrWhiteSpace(searchTerm) ? DBNull.Value : searchTerm);
            cmd.Parameters.AddWithValue("@Status", string.IsNullOrWhiteSpace(status) ? "ACTIVE" : status);

            await conn.OpenAsync();

            await using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                // NULL ids and amounts become 0, and NULL text becomes "" through
                // DBNull.ToString().
                list.Add(new StudentDiscountLedgerDTO
                {
                    RowNum = reader["RowNum"] == DBNull.Value ? 0 : Convert.ToInt32(reader["RowNum"]),
                    StudentTermId = reader["StudentTermId"] == DBNull.Value ? 0 : Convert.ToInt32(reader["StudentTermId"]),
                    StudentId = reader["StudentId"] == DBNull.Value ? 0 : Convert.ToInt32(reader["StudentId"]),
                    StudentNumber = reader["StudentNumber"]?.ToString() ?? "",
                    StudentName = reader["StudentName"]?.ToString() ?? "",
                    ClassName = reader["ClassName"]?.ToString() ?? "",
                    Section = reader["Section"]?.ToString() ?? "",
                    Reason = reader["Reason"]?.ToString() ?? "",
                    AllocatedFee = reader["AllocatedFee"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["AllocatedFee"]),
                    DiscountAmount = reader["DiscountAmount"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["DiscountAmount"]),
                    ExpectedFee = reader["ExpectedFee"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["ExpectedFee"])
                });
            }

            return list;
        }

        public async Task<bool> SaveStudentFeeDiscountAsync(StudentFeeDiscountRequestDTO dto)
        {
            await using var conn = new SqlConnection(_connectionString);
            await using var cmd = new SqlCommand("dbo.spfin_SaveStudentFeeDiscount", conn);

            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.AddWithValue("@StudentTermId", dto.StudentTermId);
            cmd.Parameters.AddWithValue("@StudentNumber", dto.StudentNumber);
            cmd.Parameters.AddWithValue("@AcademicYear", dto.AcademicYear);
            cmd.Parameters.AddWithValue("@Term", dto.Term);
            cmd.Parameters.AddWithValue("@Class", dto.Class);
            cmd.Parameters.AddWithValue("@Section", string.IsNullOrWhiteSpace(dto.Section)
                ? DBNull.Value
                : dto.Section);
            cmd.Parameters.AddWithValue("@Amount", dto.Amount);
            cmd.Parameters.AddWithValue("@Reason", string.IsNullOrWhiteSpace(dto.Reason)
                ? DBNull.Value
                : dto.Reason);
            // A blank reason or username is sent as SQL NULL. The remaining fields are passed as
            // given.
            cmd.Parameters.AddWithValue("@Username", string.IsNullOrWhiteSpace(dto.Username)
                ? DBNull.Value
                : dto.Username);

            await conn.OpenAsync();

            // The first column of the first row decides the result. No row gives false, and a
            // nonzero number or bit 1 gives true. A DBNull value makes Convert.ToBoolean throw
            // InvalidCastException.
            var result = await cmd.ExecuteScalarAsync();
            return result != null && Convert.ToBoolean(result);
        }
    }
}
