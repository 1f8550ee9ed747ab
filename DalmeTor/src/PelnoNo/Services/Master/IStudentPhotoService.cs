/*
 * Declares the student photo operations: a grid of students with photo details, taking
 * lastStudentId and pageSize (50 by default) plus optional filters; the same data grouped; the
 * filter options; and two synchronous helpers that build a photo folder and a file name.
 */
using PelnoNo.DTOs.Master;

namespace PelnoNo.Services.Master
{
    public interface IStudentPhotoService
    {
        Task<IEnumerable<StudentPhotoGridItemDTO>> GetStudentsWithPhotoInfoAsync(
            int? lastStudentId = null, int pageSize = 50, string? search = null, string? status = null,
            string? academicYear = null, string? term = null, string? className = null,
            string? stream = null, string? category = null);

        Task<IEnumerable<StudentPhotoGroupedDTO>> GetGroupedStudentPhotosAsync(
            string? academicYear = null, string? term = null, string? className = null,
            string? stream = null, string? category = null);

        Task<PhotoGridFilterOptionsDTO> GetFilterOptionsAsync();
        string ComputePhotoDirectory(string className, string stream);
        string ComputePhotoFileName(string lastName, string firstName, string otherNames);
    }
}
