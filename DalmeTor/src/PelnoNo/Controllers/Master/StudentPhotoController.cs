/*
 * Serves data for a student photo grid over HTTP, plus the photo image files themselves. The list,
 * grouped and filter-option actions pass query filters to IStudentPhotoService and wrap the
 * results in ApiResponseDTO. Two synchronous actions only return the directory or file name that
 * the service computes for a student. GetPhotoFile reads images straight from disk under a fixed
 * root, and it refuses paths that resolve outside that root.
 */
using Microsoft.AspNetCore.Mvc;
using PelnoNo.DTOs.Common;
using PelnoNo.DTOs.Master;
using PelnoNo.Services.Master;

namespace PelnoNo.Controllers.Master
{
    /// <summary>
    /// ApiController with the [controller] token gives the route prefix api/StudentPhoto.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class StudentPhotoController : ControllerBase
    {
        private readonly IStudentPhotoService _studentPhotoService;
        private readonly ILogger<StudentPhotoController> _logger;

        public StudentPhotoController(IStudentPhotoService studentPhotoService, ILogger<StudentPhotoController> logger)
        {
            _studentPhotoService = studentPhotoService;
            _logger = logger;
        }

        // GET: api/StudentPhoto
        [HttpGet]
        public async Task<ActionResult<ApiResponseDTO<IEnumerable<StudentPhotoGridItemDTO>>>> GetStudentsWithPhotoInfo(
            [FromQuery] int? lastStudentId = null,
            [FromQuery] int pageSize = 50,
            [FromQuery] string? search = null,
            [FromQuery] string? status = null,
            [FromQuery] string? academicYear = null,
            [FromQuery] string? term = null,
            [FromQuery] string? className = null,
            [FromQuery] string? stream = null,
            [FromQuery] string? category = null)
        {
            try
            {
                // The paging values and all filters go to the service as received. The controller
                // checks none of them, so a pageSize of zero or below reaches the service
                // unchanged.
                var students = await _studentPhotoService.GetStudentsWithPhotoInfoAsync(
                    lastStudentId, pageSize, search, status, academicYear, term, className, stream, category);

                return Ok(ApiResponseDTO<IEnumerable<StudentPhotoGridItemDTO>>.Ok(students));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting student photos: {Message}", ex.Message);
                return StatusCode(500, ApiResponseDTO<IEnumerable<StudentPhotoGridItemDTO>>.Fail(
                    $"Error retrieving student photos: {ex.Message}"));
            }
        }

        // GET: api/StudentPhoto/grouped
        [HttpGet("grouped")]
        public async Task<ActionResult<ApiResponseDTO<IEnumerable<StudentPhotoGroupedDTO>>>> GetGroupedStudentPhotos(
            [FromQuery] string? academicYear = null,
            [FromQuery] string? term = null,
            [FromQuery] string? className = null,
            [FromQuery] string? stream = null,
            [FromQuery] string? category = null)
        {
            try
            {
                // This action takes the same five class filters as the list action but no paging
                // or search inputs.
                var groups = await _studentPhotoService.GetGroupedStudentPhotosAsync(
                    academicYear, term, className, stream, category);

                return Ok(ApiResponseDTO<IEnumerable<StudentPhotoGroupedDTO>>.Ok(groups));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting grouped student photos: {Message}", ex.Message);
                return StatusCode(500, ApiResponseDTO<IEnumerable<StudentPhotoGroupedDTO>>.Fail(
                    $"Error retrieving grouped student photos: {ex.Message}"));
            }
        }

        // GET: api/StudentPhoto/filter-options
        [HttpGet("filter-options")]
        public async Task<ActionResult<ApiResponseDTO<PhotoGridFilterOptionsDTO>>> GetFilterOptions()
        {
            try
            {
                // The filter options come from the service with no inputs, so this action needs no
                // query parameters.
                var options = await _studentPhotoService.GetFilterOptionsAsync();
                return Ok(ApiResponseDTO<PhotoGridFilterOptionsDTO>.Ok(options));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting filter options: {Message}", ex.Message);
                return StatusCode(500, ApiResponseDTO<PhotoGridFilterOptionsDTO>.Fail(
                    $"Error retrieving filter options: {ex.Message}"));
            }
        }

        // GET: api/StudentPhoto/photo-directory
        [HttpGet("photo-directory")]
        public ActionResult<ApiResponseDTO<string>> GetPhotoDirectory(
            [FromQuery] string className,
            [FromQuery] string? stream = null)
        {
            try
            {
                // The service computes the path synchronously, and this action only wraps the
                // resulting string. A null stream is passed through as is.
                var directory = _studentPhotoService.ComputePhotoDirectory(className, stream);
                return Ok(ApiResponseDTO<string>.Ok(directory));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error computing photo directory: {Message}", ex.Message);
                return StatusCode(500, ApiResponseDTO<string>.Fail($"Error computing photo directory: {ex.Message}"));
            }
        }

        // GET: api/StudentPhoto/photo-filename
        [HttpGet("photo-filename")]
        public ActionResult<ApiResponseDTO<string>> GetPhotoFileName(
            [FromQuery] string lastName,
            [FromQuery] string firstName,
            [FromQuery] string? otherNames = null)
        {
            try
            {
                // otherNames is optional and is forwarded as null when absent. The service decides
                // how the three name parts combine.
                var fileName = _studentPhotoService.ComputePhotoFileName(lastName, firstName, otherNames);
                return Ok(ApiResponseDTO<string>.Ok(fileName));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error computing photo filename: {Message}", ex.Message);
                return StatusCode(500, ApiResponseDTO<string>.Fail($"Error computing photo filename: {ex.Message}"));
            }
        }

        // GET: api/StudentPhoto/file/{academicYear}/{className}/{fileName}
        [HttpGet("file/{academicYear}/{className}/{fileName}")]
        public IActionResult GetPhotoFile(string academicYear, string className, string fileName)
        {
            try
            {
                // Every served photo must resolve beneath this root folder, with the year and
                // class as subfolders.
                var basePath = @"D:\SCHOOLEASY_PHOTOS";
                // Path.Combine drops earlier parts when a later segment is rooted, and segments
                // such as ".." can climb upward, which is why the resolved path is checked next.
                var photoPath = Path.Combine(basePath, academicYear, className, fileName);

                // The trailing separator is appended so that a sibling folder whose name merely
                // starts with the root's name cannot pass the prefix test.
                var fullBasePath = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // The comparison is case-insensitive, so differences in letter case alone neither
                // pass nor fail the check.
                if (!Path.GetFullPath(photoPath).StartsWith(fullBasePath, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogWarning("Rejected photo path outside base directory: {Path}", photoPath);
                    // A rejected path gets the same bare 404 as a missing file, so the two cases
                    // look alike to the client.
                    return NotFound();
                }

                _logger.LogInformation("Loading student photo: {Path}", photoPath);

                if (!System.IO.File.Exists(photoPath))
                {
                    _logger.LogWarning("Photo not found: {Path}", photoPath);
                    return NotFound();
                }

                // The extension is lowercased before matching, so ".JPG" maps to image/jpeg. Any
                // extension not listed is served as application/octet-stream.
                var fileExtension = Path.GetExtension(photoPath).ToLower();
                var mimeType = fileExtension switch
                {
                    ".png" => "image/png",
                    ".jpg" => "image/jpeg",
                    ".jpeg" => "image/jpeg",
                    _ => "application/octet-stream"
                };

                // PhysicalFile is given the resolved absolute path, which is the form that the
                // containment check validated.
                return PhysicalFile(Path.GetFullPath(photoPath), mimeType);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error serving student photo {FileName}", fileName);
                // Unlike the other actions, the error response here is a bare 500 with no
                // ApiResponseDTO body, and the details go only to the log.
                return StatusCode(500);
            }
        }
    }
}
