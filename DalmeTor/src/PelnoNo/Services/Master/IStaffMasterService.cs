/*
 * Declares the staff and subject allocation operations that StaffMasterService implements,
 * returning plain DTOs and throwing on bad input. By-ID lookups return null and deletes return
 * false when no row matches, and upserts return the saved record.
 */
using PelnoNo.DTOs.Master;

namespace PelnoNo.Services.Master
{
    public interface IStaffMasterService
    {
        Task<IEnumerable<StaffDTO>> GetStaffAsync(string? department, string? designation, string? status, string? search);
        Task<StaffDTO?> GetStaffByIdAsync(int id);
        Task<IEnumerable<StaffLookupDTO>> GetStaffLookupAsync();
        Task<StaffDTO> UpsertStaffAsync(StaffCreateDTO dto);
        Task<bool> DeleteStaffAsync(int id);

        Task<IEnumerable<SubjectAllocationDTO>> GetSubjectAllocationsAsync(SubjectAllocationFilterDTO filter);
        Task<SubjectAllocationDTO?> GetSubjectAllocationByIdAsync(int id);
        Task<SubjectAllocationDTO> UpsertSubjectAllocationAsync(SubjectAllocationCreateDTO dto);
        Task<bool> DeleteSubjectAllocationAsync(int id);
    }
}
