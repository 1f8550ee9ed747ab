/*
 * Exposes an HTTP API under api/Admin for users, subject categories, holidays, terms and dashboard
 * statistics. Each action hands its arguments straight to the injected admin service and turns the
 * returned response into a status code. The response's Success flag is the only switch: true gives
 * 200 with the response as the body, and false gives 400 or 404 depending on the action. Only the
 * term actions catch exceptions, log them and answer 500, and only saving a term checks its input
 * before calling the service. The controller keeps no state between requests beyond its two
 * injected dependencies.
 */
using Microsoft.AspNetCore.Mvc;
using PelnoNo.Services.Admin;
using PelnoNo.DTOs.Admin;

namespace PelnoNo.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class AdminController : ControllerBase
    {
        /// <summary>
        /// All data access and business rules sit behind this service; the controller only
        /// translates its Success flag into HTTP results.
        /// </summary>
        private readonly IAdminService _adminService;
        /// <summary>
        /// Written to only in the catch blocks of the term actions; the other actions never log.
        /// </summary>
        private readonly ILogger<AdminController> _logger;

        public AdminController(
            IAdminService adminService,
            ILogger<AdminController> logger)
        {
            _adminService = adminService;
            _logger = logger;
        }

        #region User Management

        /// <summary>
        /// The filter is bound from the query string, so its properties arrive as URL parameters; a
        /// failed lookup is reported as 400, not 404.
        /// </summary>
        [HttpGet("users")]
        public async Task<IActionResult> GetUsers([FromQuery] UserFilterDTO filter)
        {
            var response = await _adminService.GetUsersAsync(filter);
            return response.Success ? Ok(response) : BadRequest(response);
        }

        /// <summary>
        /// For single-item reads and deletes, a failed response maps to 404, so any failure the
        /// service reports here, not just a missing record, reaches the client as Not Found.
        /// </summary>
        [HttpGet("users/{id}")]
        public async Task<IActionResult> GetUserById(int id)
        {
            var response = await _adminService.GetUserByIdAsync(id);
            return response.Success ? Ok(response) : NotFound(response);
        }

        [HttpPost("users")]
        public async Task<IActionResult> CreateUser([FromBody] CreateUserDTO dto)
        {
            var response = await _adminService.CreateUserAsync(dto);
            return response.Success ? Ok(response) : BadRequest(response);
        }

        [HttpPut("users")]
        public async Task<IActionResult> UpdateUser([FromBody] UpdateUserDTO dto)
        {
            var response = await _adminService.UpdateUserAsync(dto);
            return response.Success ? Ok(response) : BadRequest(response);
        }

        [HttpDelete("users/{id}")]
        public async Task<IActionResult> DeleteUser(int id)
        {
            var response = await _adminService.DeleteUserAsync(id);
            return response.Success ? Ok(response) : NotFound(response);
        }

        /// <summary>
        /// Approval takes only the route id and no body; its failure maps to 400, like create and
        /// update.
        /// </summary>
        [HttpPost("users/{id}/approve")]
        public async Task<IActionResult> ApproveUser(int id)
        {
            var response = await _adminService.ApproveUserAsync(id);
            return response.Success ? Ok(response) : BadRequest(response);
        }

        #endregion // User Management

        #region Subject Category Management

        /// <summary>
        /// The subject and holiday actions have no try block, so an exception thrown by the service
        /// is not turned into an ApiResponseDTO here and propagates out of the action.
        /// </summary>
        [HttpGet("subjects")]
        public async Task<IActionResult> GetSubjects()
        {
            var response = await _adminService.GetSubjectsAsync();
            return response.Success ? Ok(response) : BadRequest(response);
        }

        [HttpGet("subjects/{id}")]
        public async Task<IActionResult> GetSubjectById(int id)
        {
            var response = await _adminService.GetSubjectByIdAsync(id);
            return response.Success ? Ok(response) : NotFound(response);
        }

        [HttpPost("subjects")]
        public async Task<IActionResult> SaveSubject([FromBody] SubjectCategoryDTO dto)
        {
            var response = await _adminService.SaveSubjectAsync(dto);
            return response.Success ? Ok(response) : BadRequest(response);
        }

        [HttpDelete("subjects/{id}")]
        public async Task<IActionResult> DeleteSubject(int id)
        {
            var response = await _adminService.DeleteSubjectAsync(id);
            return response.Success ? Ok(response) : NotFound(response);
        }

        #endregion // Subject Category Management

        #region Holiday Management

        [HttpGet("holidays")]
        public async Task<IActionResult> GetHolidays()
        {
            var response = await _adminService.GetHolidaysAsync();
            return response.Success ? Ok(response) : BadRequest(response);
        }

        [HttpGet("holidays/{id}")]
        public async Task<IActionResult> GetHolidayById(int id)
        {
            var response = await _adminService.GetHolidayByIdAsync(id);
            return response.Success ? Ok(response) : NotFound(response);
        }

        [HttpPost("holidays")]
        public async Task<IActionResult> SaveHoliday([FromBody] HolidayDTO dto)
        {
            var response = await _adminService.SaveHolidayAsync(dto);
            return response.Success ? Ok(response) : BadRequest(response);
        }

        [HttpDelete("holidays/{id}")]
        public async Task<IActionResult> DeleteHoliday(int id)
        {
            var response = await _adminService.DeleteHolidayAsync(id);
            return response.Success ? Ok(response) : NotFound(response);
        }

        #endregion // Holiday Management

        #region Term Management

        /// <summary>
        /// Term actions wrap the service call so that a thrown exception is logged together with
        /// its exception object and answered with 500 and a fixed message, so no exception details
        /// go into the body.
        /// </summary>
        [HttpGet("terms")]
        public async Task<IActionResult> GetTerms()
        {
            try
            {
                var response = await _adminService.GetTermsAsync();
                return response.Success ? Ok(response) : BadRequest(response);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting terms");
                return StatusCode(500, ApiResponseDTO<List<AdminTermSettingsDTO>>.Error("An error occurred while retrieving terms"));
            }
        }

        /// <summary>
        /// A term is addressed by the pair of academic year and term, both taken as raw route
        /// strings and passed to the service unchecked.
        /// </summary>
        [HttpGet("terms/{academicYear}/{term}")]
        public async Task<IActionResult> GetTermById(string academicYear, string term)
        {
            try
            {
                var response = await _adminService.GetTermByIdAsync(academicYear, term);
                return response.Success ? Ok(response) : NotFound(response);
            }
            catch (Exception ex)
            {
                // The placeholders are structured logging names, so the year and the term are
                // recorded as separate properties as well as in the message text.
                _logger.LogError(ex, "Error getting term {AcademicYear} - {Term}", academicYear, term);
                return StatusCode(500, ApiResponseDTO<AdminTermSettingsDTO>.Error("An error occurred while retrieving the term"));
            }
        }

        /// <summary>
        /// This route has one segment after terms, so it cannot be matched by the two-segment route
        /// that takes an academic year and a term.
        /// </summary>
        [HttpGet("terms/active")]
        public async Task<IActionResult> GetActiveTerm()
        {
            try
            {
                var response = await _adminService.GetActiveTermAsync();
                return response.Success ? Ok(response) : NotFound(response);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting active term");
                return StatusCode(500, ApiResponseDTO<AdminTermSettingsDTO>.Error("An error occurred while retrieving the active term"));
            }
        }

        [HttpPost("terms")]
        public async Task<IActionResult> SaveTerm([FromBody] AdminTermSettingsDTO dto)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ApiResponseDTO<bool>.Error("Invalid data"));
                }

                // Validate dates
                if (dto.StartDate >= dto.EndDate)
                {
                    // Together with the next check this enforces StartDate < EndDate < ClosingDate
                    // strictly; for example, a term whose end date equals its closing date is
                    // rejected with 400 before the service is called.
                    return BadRequest(ApiResponseDTO<bool>.Error("Start date must be before end date"));
                }

                if (dto.EndDate >= dto.ClosingDate)
                {
                    return BadRequest(ApiResponseDTO<bool>.Error("End date must be before closing date"));
                }

                // Reached only once both date checks pass; the service may still reject the term,
                // which then yields 400.
                var response = await _adminService.SaveTermAsync(dto);
                return response.Success ? Ok(response) : BadRequest(response);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving term");
                return StatusCode(500, ApiResponseDTO<bool>.Error("An error occurred while saving the term"));
            }
        }

        /// <summary>
        /// Deletion uses the same composite key as GetTermById, and a failed response maps to 404.
        /// </summary>
        [HttpDelete("terms/{academicYear}/{term}")]
        public async Task<IActionResult> DeleteTerm(string academicYear, string term)
        {
            try
            {
                var response = await _adminService.DeleteTermAsync(academicYear, term);
                return response.Success ? Ok(response) : NotFound(response);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting term {AcademicYear} - {Term}", academicYear, term);
                return StatusCode(500, ApiResponseDTO<bool>.Error("An error occurred while deleting the term"));
            }
        }

        #endregion // Term Management

        #region Dashboard / Statistics

        [HttpGet("dashboard/statistics")]
        public async Task<IActionResult> GetDashboardStatistics()
        {
            // Like the other actions without a try block, any failure the service reports comes
            // back as 400, with the service's response as the body.
            var response = await _adminService.GetDashboardStatisticsAsync();
            return response.Success ? Ok(response) : BadRequest(response);
        }

        #endregion // Dashboard / Statistics
    }
}
