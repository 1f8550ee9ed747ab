/*
 * Declares the grade scale operations: descriptors, optionally filtered, with the remarks under
 * each, plus the filter options. Each result comes in ApiResponseDTO. The by-ID lookup carries a
 * nullable descriptor, inserts report an int, and updates and deletes report a bool. Deletes take
 * only an ID, with no soft-delete flag.
 */
using PelnoNo.DTOs.Admin;

namespace PelnoNo.Services
{
    public interface IGradeScaleService
    {
        Task<ApiResponseDTO<List<GradeDescriptorDTO>>> GetDescriptorsAsync(GradeScaleFilterDTO? filter = null);
        Task<ApiResponseDTO<GradeDescriptorDTO?>> GetDescriptorByIdAsync(int descriptorId);
        Task<ApiResponseDTO<int>> InsertDescriptorAsync(GradeDescriptorDTO descriptor);
        Task<ApiResponseDTO<bool>> UpdateDescriptorAsync(GradeDescriptorDTO descriptor);
        Task<ApiResponseDTO<bool>> DeleteDescriptorAsync(int descriptorId);
        Task<ApiResponseDTO<List<GradeRemarkDTO>>> GetRemarksByDescriptorAsync(int descriptorId);
        Task<ApiResponseDTO<int>> InsertRemarkAsync(GradeRemarkDTO remark);
        Task<ApiResponseDTO<bool>> UpdateRemarkAsync(GradeRemarkDTO remark);
        Task<ApiResponseDTO<bool>> DeleteRemarkAsync(int remarkId);
        Task<ApiResponseDTO<Dictionary<string, List<string>>>> GetFilterOptionsAsync();
    }
}
