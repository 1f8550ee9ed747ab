/*
 * Exposes admin operations (users, subject categories, holidays, academic term settings and
 * dashboard figures) by handing each one to a single repository and wrapping the outcome in an
 * ApiResponseDTO. Every public method follows the same path: optional input checks, then one or
 * two awaited repository calls, then Ok with the data or Error with a message. Any exception
 * thrown inside a method, including one caused by a null argument, is caught and turned into an
 * Error. Its text is a fixed prefix plus the exception message, so callers get a failed response
 * instead of an exception. The only state is the injected repository, which every method reads and
 * none replaces.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using PelnoNo.DTOs.Admin;
using PelnoNo.Repositories.Admin;

namespace PelnoNo.Services.Admin
{
    /// <summary>
    /// Methods read only their arguments and the repository field, so this class itself puts no
    /// order on calls.
    /// </summary>
    public class AdminService : IAdminService
    {
        /// <summary>
        /// Set once in the constructor and read by every method; the class has no other field.
        /// </summary>
        private readonly IAdminRepository _repository;

        /// <summary>
        /// The repository is stored as given, with no null check. A null here would surface later
        /// as an exception inside each method's try block, returned as an Error response.
        /// </summary>
        public AdminService(IAdminRepository repository)
        {
            _repository = repository;
        }

        // ================================================
        // 1. USER MANAGEMENT
        // ================================================
        public async Task<ApiResponseDTO<List<UserAccountDTO>>> GetUsersAsync(UserFilterDTO filter)
        {
            // The try wraps the repository call so that any failure below becomes an Error
            // response instead of reaching the caller as an exception.
            try
            {
                var users = await _repository.GetUsersAsync(filter);
                // There is no emptiness check, so an empty list comes back as a successful
                // response, not as "not found".
                return ApiResponseDTO<List<UserAccountDTO>>.Ok(users);
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<List<UserAccountDTO>>.Error("Error retrieving users: " + ex.Message);
            }
        }

        public async Task<ApiResponseDTO<UserAccountDTO>> GetUserByIdAsync(int id)
        {
            try
            {
                var user = await _repository.GetUserByIdAsync(id);
                // For single lookups, a null from the repository is the only not-found signal; it
                // becomes an Error with a fixed message rather than an Ok carrying null.
                if (user == null)
                {
                    return ApiResponseDTO<UserAccountDTO>.Error("User not found");
                }
                return ApiResponseDTO<UserAccountDTO>.Ok(user);
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<UserAccountDTO>.Error("Error retrieving user: " + ex.Message);
            }
        }

        /// <summary>
        /// Checks run in a fixed order: blank fields are rejected first, then the duplicate check
        /// runs, then the insert. For example, a username of "  " fails at the first step, so
        /// neither UserExistsAsync nor CreateUserAsync is called.
        /// </summary>
        public async Task<ApiResponseDTO<bool>> CreateUserAsync(CreateUserDTO dto)
        {
            try
            {
                // Validate required fields
                if (string.IsNullOrWhiteSpace(dto.Username) || string.IsNullOrWhiteSpace(dto.Email))
                {
                    // IsNullOrWhiteSpace treats null, empty and all-space values alike. If dto
                    // itself is null, reading dto.Username throws, and the catch returns "Error
                    // creating user: " followed by the exception text.
                    return ApiResponseDTO<bool>.Error("Username and Email are required");
                }

                // Check if user already exists
                var exists = await _repository.UserExistsAsync(dto.Username, dto.Email);
                // Whatever the repository counts as existing for this username and email pair
                // stops creation here, before the insert is attempted.
                if (exists)
                {
                    return ApiResponseDTO<bool>.Error("Username or Email already exists");
                }

                var success = await _repository.CreateUserAsync(dto);
                // A false result from the insert is reported as a generic failure, not as a
                // duplicate, because duplicates were already turned away by the check above.
                return success
                    ? ApiResponseDTO<bool>.Ok(true, "User created successfully")
                    : ApiResponseDTO<bool>.Error("Failed to create user");
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<bool>.Error("Error creating user: " + ex.Message);
            }
        }

        public async Task<ApiResponseDTO<bool>> UpdateUserAsync(UpdateUserDTO dto)
        {
            try
            {
                var success = await _repository.UpdateUserAsync(dto);
                // The input is not checked here. A false result from the repository is reported as
                // the user not being found, and delete and approve below map false the same way.
                return success
                    ? ApiResponseDTO<bool>.Ok(true, "User updated successfully")
                    : ApiResponseDTO<bool>.Error("User not found");
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<bool>.Error("Error updating user: " + ex.Message);
            }
        }

        public async Task<ApiResponseDTO<bool>> DeleteUserAsync(int id)
        {
            try
            {
                var success = await _repository.DeleteUserAsync(id);
                return success
                    ? ApiResponseDTO<bool>.Ok(true, "User deleted successfully")
                    : ApiResponseDTO<bool>.Error("User not found");
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<bool>.Error("Error deleting user: " + ex.Message);
            }
        }

        /// <summary>
        /// Approval goes straight to the repository with the given id; the service adds only the
        /// success and not-found messages.
        /// </summary>
        public async Task<ApiResponseDTO<bool>> ApproveUserAsync(int userId)
        {
            try
            {
                var success = await _repository.ApproveUserAsync(userId);
                return success
                    ? ApiResponseDTO<bool>.Ok(true, "User approved successfully")
                    : ApiResponseDTO<bool>.Error("User not found");
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<bool>.Error("Error approving user: " + ex.Message);
            }
        }

        // ================================================
        // 2. SUBJECT CATEGORIES
        // ================================================
        public async Task<ApiResponseDTO<List<SubjectCategoryDTO>>> GetSubjectsAsync()
        {
            try
            {
                var subjects = await _repository.GetSubjectsAsync();
                return ApiResponseDTO<List<SubjectCategoryDTO>>.Ok(subjects);
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<List<SubjectCategoryDTO>>.Error("Error retrieving subjects: " + ex.Message);
            }
        }

        /// <summary>
        /// Same lookup pattern as for users: a null from the repository becomes "Subject not
        /// found", and an exception becomes an Error with the retrieval prefix.
        /// </summary>
        public async Task<ApiResponseDTO<SubjectCategoryDTO>> GetSubjectByIdAsync(int subjectId)
        {
            try
            {
                var subject = await _repository.GetSubjectByIdAsync(subjectId);
                if (subject == null)
                {
                    return ApiResponseDTO<SubjectCategoryDTO>.Error("Subject not found");
                }
                return ApiResponseDTO<SubjectCategoryDTO>.Ok(subject);
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<SubjectCategoryDTO>.Error("Error retrieving subject: " + ex.Message);
            }
        }

        /// <summary>
        /// Only SubjectCode and SubjectName are required; unlike CreateUserAsync, no existence
        /// check is made before the repository call.
        /// </summary>
        public async Task<ApiResponseDTO<bool>> SaveSubjectAsync(SubjectCategoryDTO dto)
        {
            try
            {
                // Validate required fields
                if (string.IsNullOrWhiteSpace(dto.SubjectCode) || string.IsNullOrWhiteSpace(dto.SubjectName))
                {
                    return ApiResponseDTO<bool>.Error("Subject code and name are required");
                }

                // Any false from the repository becomes the generic "Failed to save subject"
                // message.
                var success = await _repository.SaveSubjectAsync(dto);
                return success
                    ? ApiResponseDTO<bool>.Ok(true, "Subject saved successfully")
                    : ApiResponseDTO<bool>.Error("Failed to save subject");
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<bool>.Error("Error saving subject: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletion passes the id through unchecked, and a false result is reported as the subject
        /// not being found.
        /// </summary>
        public async Task<ApiResponseDTO<bool>> DeleteSubjectAsync(int subjectId)
        {
            try
            {
                var success = await _repository.DeleteSubjectAsync(subjectId);
                return success
                    ? ApiResponseDTO<bool>.Ok(true, "Subject deleted successfully")
                    : ApiResponseDTO<bool>.Error("Subject not found");
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<bool>.Error("Error deleting subject: " + ex.Message);
            }
        }

        // ================================================
        // 3. HOLIDAYS
        // ================================================
        public async Task<ApiResponseDTO<List<HolidayDTO>>> GetHolidaysAsync()
        {
            // The holiday list follows the user list pattern and is passed through as a success,
            // with no filtering or sorting here.
            try
            {
                var holidays = await _repository.GetHolidaysAsync();
                return ApiResponseDTO<List<HolidayDTO>>.Ok(holidays);
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<List<HolidayDTO>>.Error("Error retrieving holidays: " + ex.Message);
            }
        }

        public async Task<ApiResponseDTO<HolidayDTO>> GetHolidayByIdAsync(int holidayId)
        {
            try
            {
                var holiday = await _repository.GetHolidayByIdAsync(holidayId);
                if (holiday == null)
                {
                    return ApiResponseDTO<HolidayDTO>.Error("Holiday not found");
                }
                return ApiResponseDTO<HolidayDTO>.Ok(holiday);
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<HolidayDTO>.Error("Error retrieving holiday: " + ex.Message);
            }
        }

        /// <summary>
        /// The holiday check is inclusive. A start equal to the end passes, so a one-day holiday
        /// with the same start and end date is accepted, while a start one day after the end is
        /// rejected.
        /// </summary>
        public async Task<ApiResponseDTO<bool>> SaveHolidayAsync(HolidayDTO dto)
        {
            try
            {
                // Validate dates
                if (dto.StartDate > dto.EndDate)
                {
                    return ApiResponseDTO<bool>.Error("Start date must be before end date");
                }

                // The repository is reached only once the date order holds; other holiday fields
                // are not checked here.
                var success = await _repository.SaveHolidayAsync(dto);
                return success
                    ? ApiResponseDTO<bool>.Ok(true, "Holiday saved successfully")
                    : ApiResponseDTO<bool>.Error("Failed to save holiday");
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<bool>.Error("Error saving holiday: " + ex.Message);
            }
        }

        public async Task<ApiResponseDTO<bool>> DeleteHolidayAsync(int holidayId)
        {
            try
            {
                var success = await _repository.DeleteHolidayAsync(holidayId);
                return success
                    ? ApiResponseDTO<bool>.Ok(true, "Holiday deleted successfully")
                    : ApiResponseDTO<bool>.Error("Holiday not found");
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<bool>.Error("Error deleting holiday: " + ex.Message);
            }
        }

        // ================================================
        // 4. ACADEMIC TERM SETTINGS
        // ================================================
        public async Task<ApiResponseDTO<List<AdminTermSettingsDTO>>> GetTermsAsync()
        {
            // Term settings are listed as the repository returns them, and an empty list still
            // counts as success.
            try
            {
                var terms = await _repository.GetTermsAsync();
                return ApiResponseDTO<List<AdminTermSettingsDTO>>.Ok(terms);
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<List<AdminTermSettingsDTO>>.Error("Error retrieving terms: " + ex.Message);
            }
        }

        /// <summary>
        /// Term settings are keyed by the academic year and term strings together rather than by a
        /// numeric id; both are passed through unchecked.
        /// </summary>
        public async Task<ApiResponseDTO<AdminTermSettingsDTO>> GetTermByIdAsync(string academicYear, string term)
        {
            try
            {
                var termSetting = await _repository.GetTermByIdAsync(academicYear, term);
                if (termSetting == null)
                {
                    return ApiResponseDTO<AdminTermSettingsDTO>.Error("Term setting not found");
                }
                return ApiResponseDTO<AdminTermSettingsDTO>.Ok(termSetting);
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<AdminTermSettingsDTO>.Error("Error retrieving term: " + ex.Message);
            }
        }

        public async Task<ApiResponseDTO<AdminTermSettingsDTO>> GetActiveTermAsync()
        {
            try
            {
                // "Active" is whatever the repository returns here. A null means there is none and
                // is reported as an Error rather than as an empty success.
                var activeTerm = await _repository.GetActiveTermAsync();
                if (activeTerm == null)
                {
                    return ApiResponseDTO<AdminTermSettingsDTO>.Error("No active term found");
                }
                return ApiResponseDTO<AdminTermSettingsDTO>.Ok(activeTerm);
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<AdminTermSettingsDTO>.Error("Error retrieving active term: " + ex.Message);
            }
        }

        /// <summary>
        /// Term dates must be strictly ordered: start &lt; end &lt; closing. Traced: a start on day
        /// 1 and end on day 1 fails the first check, even though the same pair passes for a
        /// holiday. A start on day 1, end on day 90 and closing on day 90 fails the second check.
        /// Moving closing to day 91 passes both checks and reaches the repository.
        /// </summary>
        public async Task<ApiResponseDTO<bool>> SaveTermAsync(AdminTermSettingsDTO dto)
        {
            try
            {
                // Validate dates
                if (dto.StartDate >= dto.EndDate)
                {
                    return ApiResponseDTO<bool>.Error("Start date must be before end date");
                }
                // This runs only after the start/end check has passed, so the message returned
                // always names the first rule broken.
                if (dto.EndDate >= dto.ClosingDate)
                {
                    return ApiResponseDTO<bool>.Error("End date must be before closing date");
                }

                // A false result from the repository becomes the generic save failure, so the date
                // checks above are the only specific messages this method gives.
                var success = await _repository.SaveTermAsync(dto);
                return success
                    ? ApiResponseDTO<bool>.Ok(true, "Term setting saved successfully")
                    : ApiResponseDTO<bool>.Error("Failed to save term setting");
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<bool>.Error("Error saving term: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletion uses the same two-part key as GetTermByIdAsync, and a false result is reported
        /// as not found.
        /// </summary>
        public async Task<ApiResponseDTO<bool>> DeleteTermAsync(string academicYear, string term)
        {
            try
            {
                var success = await _repository.DeleteTermAsync(academicYear, term);
                return success
                    ? ApiResponseDTO<bool>.Ok(true, "Term setting deleted successfully")
                    : ApiResponseDTO<bool>.Error("Term setting not found");
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<bool>.Error("Error deleting term: " + ex.Message);
            }
        }

        // ================================================
        // 5. DASHBOARD STATISTICS
        // ================================================
        public async Task<ApiResponseDTO<DashboardStatisticsDTO>> GetDashboardStatisticsAsync()
        {
            try
            {
                // Unlike the single-item lookups, the statistics are not null-checked, so whatever
                // the repository returns is sent back as a success.
                var stats = await _repository.GetDashboardStatisticsAsync();
                return ApiResponseDTO<DashboardStatisticsDTO>.Ok(stats);
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<DashboardStatisticsDTO>.Error("Error retrieving statistics: " + ex.Message);
            }
        }
    }
}
