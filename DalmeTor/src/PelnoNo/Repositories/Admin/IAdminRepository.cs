/*
 * Data access contract behind the admin service, covering users, subjects, holidays, terms and
 * dashboard counts. Single reads return null for a missing item, writes report success as a bool,
 * and IAdminService offers the same operations wrapped in ApiResponseDTO.
 */
using PelnoNo.DTOs.Admin;

namespace PelnoNo.Repositories.Admin
{
    public interface IAdminRepository
    {
        Task<List<UserAccountDTO>> GetUsersAsync(UserFilterDTO filter);
        Task<UserAccountDTO?> GetUserByIdAsync(int id);
        Task<bool> CreateUserAsync(CreateUserDTO dto);
        Task<bool> UpdateUserAsync(UpdateUserDTO dto);
        Task<bool> DeleteUserAsync(int id);
        Task<bool> ApproveUserAsync(int userId);
        /// <summary>
        /// Takes a username and an email together. IAdminService has no matching method.
        /// </summary>
        Task<bool> UserExistsAsync(string username, string email);

        Task<List<SubjectCategoryDTO>> GetSubjectsAsync();
        Task<SubjectCategoryDTO?> GetSubjectByIdAsync(int subjectId);
        /// <summary>
        /// Save methods take the same DTO type that reads return.
        /// </summary>
        Task<bool> SaveSubjectAsync(SubjectCategoryDTO dto);
        Task<bool> DeleteSubjectAsync(int subjectId);

        Task<List<HolidayDTO>> GetHolidaysAsync();
        Task<HolidayDTO?> GetHolidayByIdAsync(int holidayId);
        Task<bool> SaveHolidayAsync(HolidayDTO dto);
        Task<bool> DeleteHolidayAsync(int holidayId);

        Task<List<AdminTermSettingsDTO>> GetTermsAsync();
        /// <summary>
        /// Terms have no numeric id and are addressed by academic year and term strings.
        /// </summary>
        Task<AdminTermSettingsDTO?> GetTermByIdAsync(string academicYear, string term);
        Task<AdminTermSettingsDTO?> GetActiveTermAsync();
        Task<bool> SaveTermAsync(AdminTermSettingsDTO dto);
        Task<bool> DeleteTermAsync(string academicYear, string term);

        Task<DashboardStatisticsDTO> GetDashboardStatisticsAsync();
    }
}
