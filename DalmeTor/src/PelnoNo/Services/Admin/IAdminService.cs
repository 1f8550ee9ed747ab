/*
 * Service contract for users, subjects, holidays, terms and dashboard counts, mirroring
 * IAdminRepository apart from UserExistsAsync. Every method answers with ApiResponseDTO, so a
 * caller checks Success and Message alongside Data rather than relying on a null or a bare bool.
 */
using PelnoNo.DTOs.Admin;

namespace PelnoNo.Services.Admin
{
    public interface IAdminService
    {
        Task<ApiResponseDTO<List<UserAccountDTO>>> GetUsersAsync(UserFilterDTO filter);
        Task<ApiResponseDTO<UserAccountDTO>> GetUserByIdAsync(int id);
        Task<ApiResponseDTO<bool>> CreateUserAsync(CreateUserDTO dto);
        Task<ApiResponseDTO<bool>> UpdateUserAsync(UpdateUserDTO dto);
        Task<ApiResponseDTO<bool>> DeleteUserAsync(int id);
        /// <summary>
        /// Per the User model, approval moves an account from PENDING to ACTIVE.
        /// </summary>
        Task<ApiResponseDTO<bool>> ApproveUserAsync(int userId);

        Task<ApiResponseDTO<List<SubjectCategoryDTO>>> GetSubjectsAsync();
        Task<ApiResponseDTO<SubjectCategoryDTO>> GetSubjectByIdAsync(int subjectId);
        Task<ApiResponseDTO<bool>> SaveSubjectAsync(SubjectCategoryDTO dto);
        Task<ApiResponseDTO<bool>> DeleteSubjectAsync(int subjectId);

        Task<ApiResponseDTO<List<HolidayDTO>>> GetHolidaysAsync();
        Task<ApiResponseDTO<HolidayDTO>> GetHolidayByIdAsync(int holidayId);
        Task<ApiResponseDTO<bool>> SaveHolidayAsync(HolidayDTO dto);
        Task<ApiResponseDTO<bool>> DeleteHolidayAsync(int holidayId);

        Task<ApiResponseDTO<List<AdminTermSettingsDTO>>> GetTermsAsync();
        Task<ApiResponseDTO<AdminTermSettingsDTO>> GetTermByIdAsync(string academicYear, string term);
        /// <summary>
        /// Per AdminTermSettingsDTO, whether a term is active is worked out from today's date.
        /// </summary>
        Task<ApiResponseDTO<AdminTermSettingsDTO>> GetActiveTermAsync();
        Task<ApiResponseDTO<bool>> SaveTermAsync(AdminTermSettingsDTO dto);
        Task<ApiResponseDTO<bool>> DeleteTermAsync(string academicYear, string term);

        /// <summary>
        /// Wraps the plain counts of DashboardStatisticsDTO.
        /// </summary>
        Task<ApiResponseDTO<DashboardStatisticsDTO>> GetDashboardStatisticsAsync();
    }
}
