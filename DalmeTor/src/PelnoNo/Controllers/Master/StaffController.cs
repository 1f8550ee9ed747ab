/*
 * Exposes staff records and subject allocations over HTTP, and every action forwards its inputs to
 * IStaffMasterService and wraps the result in ApiResponseDTO. The controller keeps no state beyond
 * the injected service and logger, so actions are independent and need no call order. Read-by-id
 * and delete actions turn a null or false service result into 404. Each upsert maps
 * ArgumentException to 400 without logging. Every other exception is logged and returned as 500
 * with the exception text appended to the message.
 */
using Microsoft.AspNetCore.Mvc;
using PelnoNo.DTOs.Common;
using PelnoNo.DTOs.Master;
using PelnoNo.Services.Master;

namespace PelnoNo.Controllers.Master
{
    /// <summary>
    /// ApiController plus the [controller] token gives the prefix api/Staff, and every route
    /// template below is relative to it.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class StaffController : ControllerBase
    {
        /// <summary>
        /// All nine actions delegate to this service; the controller itself does no data access or
        /// validation.
        /// </summary>
        private readonly IStaffMasterService _staffService;
        private readonly ILogger<StaffController> _logger;

        public StaffController(IStaffMasterService staffService, ILogger<StaffController> logger)
        {
            _staffService = staffService;
            _logger = logger;
        }

        /// <summary>
        /// GET api/Staff. All four filters are optional, and an omitted one reaches the service as
        /// null unchanged.
        /// </summary>
        [HttpGet]
        [ProducesResponseType(typeof(ApiResponseDTO<IEnumerable<StaffDTO>>), 200)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> GetStaff(
            [FromQuery] string? department,
            [FromQuery] string? designation,
            [FromQuery] string? status,
            [FromQuery] string? search)
        {
            try
            {
                var staff = await _staffService.GetStaffAsync(department, designation, status, search);
                return Ok(ApiResponseDTO<IEnumerable<StaffDTO>>.Ok(staff, "Staff retrieved successfully"));
            }
            catch (Exception ex)
            {
                // The logger gets the full exception, while the client gets only the message text
                // inside a failed ApiResponseDTO.
                _logger.LogError(ex, "Error getting staff");
                return StatusCode(500, ApiResponseDTO<IEnumerable<StaffDTO>>.Fail("Error retrieving staff: " + ex.Message));
            }
        }

        /// <summary>
        /// The int constraint means only numeric segments reach this action, which keeps GET
        /// api/Staff/lookup from being taken as an id.
        /// </summary>
        [HttpGet("{id:int}")]
        [ProducesResponseType(typeof(ApiResponseDTO<StaffDTO>), 200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> GetStaffById(int id)
        {
            try
            {
                var staff = await _staffService.GetStaffByIdAsync(id);
                // A null from the service is the not-found signal; for example, id 42 with no
                // record yields 404 "Staff with ID 42 not found".
                if (staff == null)
                {
                    return NotFound(ApiResponseDTO<StaffDTO>.Fail($"Staff with ID {id} not found"));
                }
                return Ok(ApiResponseDTO<StaffDTO>.Ok(staff, "Staff retrieved successfully"));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting staff by ID {StaffId}", id);
                return StatusCode(500, ApiResponseDTO<StaffDTO>.Fail("Error retrieving staff: " + ex.Message));
            }
        }

        /// <summary>
        /// GET api/Staff/lookup takes no filters and returns StaffLookupDTO items rather than full
        /// StaffDTO records.
        /// </summary>
        [HttpGet("lookup")]
        [ProducesResponseType(typeof(ApiResponseDTO<IEnumerable<StaffLookupDTO>>), 200)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> GetStaffLookup()
        {
            try
            {
                var lookup = await _staffService.GetStaffLookupAsync();
                return Ok(ApiResponseDTO<IEnumerable<StaffLookupDTO>>.Ok(lookup, "Staff lookup retrieved successfully"));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting staff lookup");
                return StatusCode(500, ApiResponseDTO<IEnumerable<StaffLookupDTO>>.Fail("Error retrieving staff lookup: " + ex.Message));
            }
        }

        /// <summary>
        /// A single POST both creates and updates, and the service decides which from the DTO.
        /// </summary>
        [HttpPost("upsert")]
        [ProducesResponseType(typeof(ApiResponseDTO<StaffDTO>), 200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> UpsertStaff([FromBody] StaffCreateDTO dto)
        {
            try
            {
                var staff = await _staffService.UpsertStaffAsync(dto);
                // The reply text is chosen from the request's StaffNumber: blank or whitespace
                // reports "created", any other value reports "updated".
                var message = string.IsNullOrWhiteSpace(dto.StaffNumber) ? "Staff member created successfully" : "Staff member updated successfully";
                return Ok(ApiResponseDTO<StaffDTO>.Ok(staff, message));
            }
            catch (ArgumentException ex)
            {
                // The service signals bad input with ArgumentException, and derived types such as
                // ArgumentNullException land here too. The result is 400 with the exception text
                // and no log entry. This clause must stay ahead of the general catch.
                return BadRequest(ApiResponseDTO<StaffDTO>.Fail(ex.Message));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "UpsertStaff failed: {Message}", ex.Message);
                return StatusCode(500, ApiResponseDTO<StaffDTO>.Fail("Upsert operation failed: " + ex.Message));
            }
        }

        /// <summary>
        /// DELETE api/Staff/{id}, where the service reports through a bool whether anything was
        /// removed.
        /// </summary>
        [HttpDelete("{id:int}")]
        [ProducesResponseType(typeof(ApiResponseDTO<object>), 200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> DeleteStaff(int id)
        {
            try
            {
                var success = await _staffService.DeleteStaffAsync(id);
                // False means no matching record, so the reply is 404 rather than a successful
                // no-op.
                if (!success)
                {
                    return NotFound(ApiResponseDTO<object>.Fail($"Staff with ID {id} not found"));
                }
                // Success carries no payload, only the message, which is why the response type is
                // ApiResponseDTO<object> with null data.
                return Ok(ApiResponseDTO<object>.Ok(null, "Staff member deleted successfully"));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting staff with ID {StaffId}", id);
                return StatusCode(500, ApiResponseDTO<object>.Fail("Error deleting staff: " + ex.Message));
            }
        }

        /// <summary>
        /// GET api/Staff/allocations. Every filter is optional, and staffId narrows the results to
        /// one staff member when given.
        /// </summary>
        [HttpGet("allocations")]
        [ProducesResponseType(typeof(ApiResponseDTO<IEnumerable<SubjectAllocationDTO>>), 200)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> GetSubjectAllocations(
            [FromQuery] string? academicYear,
            [FromQuery] string? term,
            [FromQuery] string? className,
            [FromQuery] string? stream,
            [FromQuery] string? category,
            [FromQuery] string? subjectCode,
            [FromQuery] int? staffId)
        {
            try
            {
                // The query key className fills the DTO's Class property, and the other keys map
                // one to one. Unset filters stay null in the filter object.
                var filter = new SubjectAllocationFilterDTO
                {
                    AcademicYear = academicYear,
                    Term = term,
                    Class = className,
                    Stream = stream,
                    Category = category,
                    SubjectCode = subjectCode,
                    StaffId = staffId
                };

                var allocations = await _staffService.GetSubjectAllocationsAsync(filter);
                return Ok(ApiResponseDTO<IEnumerable<SubjectAllocationDTO>>.Ok(allocations, "Subject allocations retrieved successfully"));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting subject allocations");
                return StatusCode(500, ApiResponseDTO<IEnumerable<SubjectAllocationDTO>>.Fail("Error retrieving subject allocations: " + ex.Message));
            }
        }

        /// <summary>
        /// The int constraint keeps this template apart from allocations/upsert and from the plain
        /// allocations list.
        /// </summary>
        [HttpGet("allocations/{id:int}")]
        [ProducesResponseType(typeof(ApiResponseDTO<SubjectAllocationDTO>), 200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> GetSubjectAllocationById(int id)
        {
            try
            {
                var allocation = await _staffService.GetSubjectAllocationByIdAsync(id);
                // As with staff, a null result becomes 404 naming the requested id.
                if (allocation == null)
                {
                    return NotFound(ApiResponseDTO<SubjectAllocationDTO>.Fail($"Subject allocation with ID {id} not found"));
                }
                return Ok(ApiResponseDTO<SubjectAllocationDTO>.Ok(allocation, "Subject allocation retrieved successfully"));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting subject allocation by ID {AllocationId}", id);
                return StatusCode(500, ApiResponseDTO<SubjectAllocationDTO>.Fail("Error retrieving subject allocation: " + ex.Message));
            }
        }

        [HttpPost("allocations/upsert")]
        [ProducesResponseType(typeof(ApiResponseDTO<SubjectAllocationDTO>), 200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> UpsertSubjectAllocation([FromBody] SubjectAllocationCreateDTO dto)
        {
            try
            {
                var allocation = await _staffService.UpsertSubjectAllocationAsync(dto);
                // An AllocationId that is null, zero or negative reports "created", and a positive
                // one reports "updated". For example, 0 gives created and 7 gives updated.
                var message = dto.AllocationId == null || dto.AllocationId.Value <= 0 ? "Subject allocation created successfully" : "Subject allocation updated successfully";
                return Ok(ApiResponseDTO<SubjectAllocationDTO>.Ok(allocation, message));
            }
            catch (ArgumentException ex)
            {
                // Argument errors from the service become 400 without logging, the same as in
                // UpsertStaff.
                return BadRequest(ApiResponseDTO<SubjectAllocationDTO>.Fail(ex.Message));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "UpsertSubjectAllocation failed: {Message}", ex.Message);
                return StatusCode(500, ApiResponseDTO<SubjectAllocationDTO>.Fail("Upsert operation failed: " + ex.Message));
            }
        }

        [HttpDelete("allocations/{id:int}")]
        [ProducesResponseType(typeof(ApiResponseDTO<object>), 200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> DeleteSubjectAllocation(int id)
        {
            try
            {
                var success = await _staffService.DeleteSubjectAllocationAsync(id);
                // False from the service means the allocation id matched nothing, which gives 404.
                if (!success)
                {
                    return NotFound(ApiResponseDTO<object>.Fail($"Subject allocation with ID {id} not found"));
                }
                return Ok(ApiResponseDTO<object>.Ok(null, "Subject allocation deleted successfully"));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting subject allocation with ID {AllocationId}", id);
                return StatusCode(500, ApiResponseDTO<object>.Fail("Error deleting subject allocation: " + ex.Message));
            }
        }
    }
}
