/*
 * Data access for grade descriptors and their remark bands, plus filter options. Inserts return an
 * int, and updates and deletes return a bool.
 */
using PelnoNo.DTOs.Admin;

namespace PelnoNo.Repositories
{
    public interface IGradeScaleRepository
    {
        Task<List<GradeDescriptorDTO>> GetDescriptorsAsync();
        Task<GradeDescriptorDTO?> GetDescriptorByIdAsync(int descriptorId);
        Task<int> InsertDescriptorAsync(GradeDescriptorDTO descriptor);
        Task<bool> UpdateDescriptorAsync(GradeDescriptorDTO descriptor);
        Task<bool> DeleteDescriptorAsync(int descriptorId);
        /// <summary>
        /// Remarks are read per descriptor, by its DescriptorId.
        /// </summary>
        Task<List<GradeRemarkDTO>> GetRemarksByDescriptorAsync(int descriptorId);
        Task<int> InsertRemarkAsync(GradeRemarkDTO remark);
        Task<bool> UpdateRemarkAsync(GradeRemarkDTO remark);
        Task<bool> DeleteRemarkAsync(int remarkId);
        Task<Dictionary<string, List<string>>> GetFilterOptionsAsync();
    }
}
