using Microsoft.AspNetCore.Mvc;
using PelnoNo.DTOs.Comment;
using PelnoNo.DTOs.Admin;
using PelnoNo.Services;
using Microsoft.Extensions.Logging;

namespace PelnoNo.Controllers
{
    /// <summary>
    /// Attribute routing is used throughout. Literal segments such as "types", "texts" and
    /// "filteroptions" take precedence over the "{id}" and "{commentDescriptorId}" templates. That
    /// is why GET api/Comment/types is not bound as an id.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class CommentController : ControllerBase
    {
        /// <summary>
        /// Every action delegates to this service and maps its Success flag to an HTTP status. This
        /// controller holds no data of its own.
        /// </summary>
        private readonly ICommentService _service;
        /// <summary>
        /// Log entries from this controller are written under the CommentController category.
        /// </summary>
        private readonly ILogger<CommentController> _logger;

        /// <summary>
        /// Both dependencies are supplied by dependency injection, and the controller keeps them
        /// for its lifetime.
        /// </summary>
        public CommentController(ICommentService service, ILogger<CommentController> logger)
        {
            _service = service;
            _logger = logger;
        }

        #region CommentDescriptor CRUD

        /// <summary>
        /// Retrieves comment descriptors with optional filters for academic year, term, class, and comment type. 
        /// Returns a list of comment descriptors that match the specified filter criteria.
        /// </summary>
        /// <param name="academicYear">Optional academic year filter to retrieve descriptors for a specific academic year.</param>
        /// <param name="term">Optional term filter (e.g., 'Term 1', 'Term 2') to narrow down descriptors to a specific term.</param>
        /// <param name="class">Optional class filter to retrieve descriptors associated with a specific class.</param>
        /// <param name="commentType">Optional comment type filter to get descriptors for a specific comment type.</param>
        /// <returns>Returns OK with the list of comment descriptors if successful. Returns BadRequest if retrieval fails, or a server error if there is an exception.</returns>
        [HttpGet]
        public async Task<IActionResult> GetCommentDescriptors(
            [FromQuery] int? academicYear,
            [FromQuery] string? term,
            [FromQuery] string? @class,
            [FromQuery] string? commentType)
        {
            // Every exception is caught here, logged, and turned into a 500 with an ApiResponseDTO
            // body. This pattern is repeated in each action.
            try
            {
                // A null field means that field is not used as a filter. The class value is read
                // from the query key "class"; the @ only lets the C# keyword be used as a
                // parameter name.
                var filter = new CommentFilterDTO
                {
                    AcademicYear = academicYear,
                    Term = term,
                    Class = @class,
                    CommentType = commentType
                };

                var result = await _service.GetCommentDescriptorsAsync(filter);
                // An unsuccessful list query is reported as 400, not 404. An empty match is left
                // to the service to report.
                if (!result.Success)
                    return BadRequest(result);

                // The whole ApiResponseDTO is returned, so the Success flag and data travel
                // together in the body.
                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting comment descriptors");
                // The error envelope uses the same generic type as the success payload, so clients
                // can read both through one response shape.
                return StatusCode(500, ApiResponseDTO<List<CommentDescriptorDTO>>.Error($"Error: {ex.Message}"));
            }
        }

        /// <summary>
        /// Retrieves a specific comment descriptor by its unique identifier.
        /// Returns details for the matching descriptor, or returns NotFound if the descriptor does not exist.
        /// </summary>
        /// <param name="id">The unique identifier of the comment descriptor.</param>
        /// <returns>Returns OK with the requested comment descriptor if found. Returns NotFound if the specified descriptor does not exist. Returns a server error if an exception occurs.</returns>
        [HttpGet("{id}")]
        public async Task<IActionResult> GetCommentDescriptorById(int id)
        {
            try
            {
                var result = await _service.GetCommentDescriptorByIdAsync(id);
                // For single-item lookups, an unsuccessful result is reported as 404 rather than
                // 400.
                if (!result.Success)
                    return NotFound(result);

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting comment descriptor with ID {id}");
                return StatusCode(500, ApiResponseDTO<CommentDescriptorDTO>.Error($"Error: {ex.Message}"));
            }
        }

        /// <summary>
        /// Creates a new comment descriptor with the specified academic year, term, class, and comment type.
        /// Ensures all required fields are provided and validates the data before insertion.
        /// </summary>
        /// <param name="dto">The comment descriptor data transfer object containing academic year, term, class, and comment type.</param>
        /// <returns>Returns CreatedAtAction referencing the new descriptor ID if successful. Returns BadRequest if data validation fails. Returns a server error if there is an exception.</returns>
        [HttpPost]
        public async Task<IActionResult> InsertCommentDescriptor([FromBody] CommentDescriptorDTO dto)
        {
            try
            {
                // Checks run in order and return on the first failure, so only one problem is
                // reported per request even if several fields are missing.
                if (!ModelState.IsValid)
                    return BadRequest(ApiResponseDTO<int>.Error("Invalid data"));

                // Validate required fields
                if (dto.AcademicYear <= 0)
                    return BadRequest(ApiResponseDTO<int>.Error("Academic Year is required"));

                if (string.IsNullOrWhiteSpace(dto.Term))
                    return BadRequest(ApiResponseDTO<int>.Error("Term is required"));

                if (string.IsNullOrWhiteSpace(dto.Class))
                    return BadRequest(ApiResponseDTO<int>.Error("Class is required"));

                if (string.IsNullOrWhiteSpace(dto.CommentType))
                    return BadRequest(ApiResponseDTO<int>.Error("Comment Type is required"));

                // The descriptor is rebuilt instead of passing dto on, so any CommentDescriptorId
                // the client sent is dropped and 0 always reaches the service on insert.
                var commentDescriptor = new CommentDescriptorDTO
                {
                    CommentDescriptorId = 0, // Let database assign ID
                    AcademicYear = dto.AcademicYear,
                    Term = dto.Term,
                    Class = dto.Class,
                    CommentType = dto.CommentType,
                    IsActive = dto.IsActive
                };

                // On success, Data carries the new descriptor's ID, which the created-at link
                // below relies on.
                var result = await _service.InsertCommentDescriptorAsync(commentDescriptor);
                if (!result.Success)
                    return BadRequest(result);

                // The action is named by string, so renaming GetCommentDescriptorById breaks the
                // Location link built here. result.Data is passed as that action's id route value,
                // so it must hold the new descriptor ID.
                return CreatedAtAction("GetCommentDescriptorById", new { id = result.Data }, result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error inserting comment descriptor");
                return StatusCode(500, ApiResponseDTO<int>.Error($"Error: {ex.Message}"));
            }
        }

        /// <summary>
        /// Updates an existing comment descriptor based on its unique identifier.
        /// Validates the provided ID matches the DTO and returns success or an error if update fails.
        /// </summary>
        /// <param name="id">The unique identifier of the comment descriptor to update.</param>
        /// <param name="dto">The updated comment descriptor data transfer object.</param>
        /// <returns>Returns OK if the descriptor is updated successfully. Returns BadRequest if the ID mismatch occurs or required fields are missing. Returns a server error if an exception occurs.</returns>
        [HttpPut("{id}")]
        public async Task<IActionResult> UpdateCommentDescriptor(int id, [FromBody] UpdateCommentDescriptorDTO dto)
        {
            try
            {
                if (!ModelState.IsValid)
                    return BadRequest(ApiResponseDTO<bool>.Error("Invalid data"));

                // The route id and body id must agree before anything else is checked. Because of
                // this order, a zero or negative route id with a matching body id is reported by
                // the next check, not as a mismatch.
                if (id != dto.CommentDescriptorId)
                    return BadRequest(ApiResponseDTO<bool>.Error("ID mismatch"));

                // Validate required fields for update
                if (dto.CommentDescriptorId <= 0)
                    return BadRequest(ApiResponseDTO<bool>.Error("Comment Descriptor ID is required for update"));

                // The service takes a CommentDescriptorDTO, so the update payload is copied field
                // by field. A field added to either DTO must be added here too, or it will not
                // reach the service.
                var commentDescriptor = new CommentDescriptorDTO
                {
                    CommentDescriptorId = dto.CommentDescriptorId,
                    AcademicYear = dto.AcademicYear,
                    Term = dto.Term,
                    Class = dto.Class,
                    CommentType = dto.CommentType,
                    IsActive = dto.IsActive
                };

                // Failures from the service are reported as 400. A missing descriptor on update is
                // not told apart here from other failures.
                var result = await _service.UpdateCommentDescriptorAsync(commentDescriptor);
                if (!result.Success)
                    return BadRequest(result);

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error updating comment descriptor with ID {id}");
                return StatusCode(500, ApiResponseDTO<bool>.Error($"Error: {ex.Message}"));
            }
        }

        /// <summary>
        /// Deletes a comment descriptor by its identifier. Optionally performs a soft delete if specified.
        /// Returns success if the descriptor is removed, or an error if the descriptor does not exist or deletion fails.
        /// </summary>
        /// <param name="id">The unique identifier of the comment descriptor to delete.</param>
        /// <param name="softDelete">Flag indicating whether to perform a soft delete (true) or hard delete (false).</param>
        /// <returns>Returns OK if the descriptor is deleted successfully. Returns NotFound if the specified descriptor does not exist. Returns a server error if an exception occurs.</returns>
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteCommentDescriptor(int id, [FromQuery] bool softDelete = true)
        {
            try
            {
                // softDelete defaults to true, so a bare DELETE soft-deletes. A hard delete needs
                // softDelete=false in the query string.
                var result = await _service.DeleteCommentDescriptorAsync(id, softDelete);
                // Any failed result is returned as 404, whatever the reason, so a client cannot
                // tell "not found" from other service failures by status code.
                if (!result.Success)
                    return NotFound(result);

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error deleting comment descriptor with ID {id}");
                return StatusCode(500, ApiResponseDTO<bool>.Error($"Error: {ex.Message}"));
            }
        }

        #endregion

        #region CommentText CRUD

        /// <summary>
        /// Retrieves all comment texts associated with a specific comment descriptor. 
        /// Returns the list of texts or an error if retrieval fails.
        /// </summary>
        /// <param name="commentDescriptorId">The unique identifier of the comment descriptor.</param>
        /// <returns>Returns OK with the list of comment texts if successful. Returns BadRequest if retrieval fails. Returns a server error if an exception occurs.</returns>
        [HttpGet("{commentDescriptorId}/texts")]
        public async Task<IActionResult> GetCommentTextsByDescriptor(int commentDescriptorId)
        {
            try
            {
                // Failure gives 400 even when the descriptor itself does not exist.
                var result = await _service.GetCommentTextsByDescriptorAsync(commentDescriptorId);
                if (!result.Success)
                    return BadRequest(result);

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting texts for descriptor {commentDescriptorId}");
                return StatusCode(500, ApiResponseDTO<List<CommentTextDTO>>.Error($"Error: {ex.Message}"));
            }
        }

        /// <summary>
        /// Retrieves a comment text by its unique identifier.
        /// Returns the matching comment text if found, or an error if the text does not exist.
        /// </summary>
        /// <param name="id">The unique identifier of the comment text.</param>
        /// <returns>Returns OK with the requested comment text if found. Returns NotFound if the specified text does not exist. Returns a server error if an exception occurs.</returns>
        [HttpGet("texts/{id}")]
        public async Task<IActionResult> GetCommentTextById(int id)
        {
            try
            {
                var result = await _service.GetCommentTextByIdAsync(id);
                if (!result.Success)
                    return NotFound(result);

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting comment text with ID {id}");
                return StatusCode(500, ApiResponseDTO<CommentTextDTO>.Error($"Error: {ex.Message}"));
            }
        }

        /// <summary>
        /// Creates a new comment text associated with a comment descriptor.
        /// Validates the provided data before insertion.
        /// </summary>
        /// <param name="dto">The comment text data transfer object containing the comment details.</param>
        /// <returns>Returns CreatedAtAction with the new comment text ID if successful. Returns BadRequest if the data is invalid or insertion fails. Returns a server error if an exception occurs.</returns>
        [HttpPost("texts")]
        public async Task<IActionResult> InsertCommentText([FromBody] CommentTextDTO dto)
        {
            try
            {
                if (!ModelState.IsValid)
                    return BadRequest(ApiResponseDTO<int>.Error("Invalid data"));

                // dto goes to the service unchanged. Whatever CommentTextId the client sent is
                // passed along as given.
                var result = await _service.InsertCommentTextAsync(dto);
                if (!result.Success)
                    return BadRequest(result);

                // The action is named by string, so renaming GetCommentTextById breaks the
                // Location link. result.Data becomes that action's id and must be the new text's
                // ID.
                return CreatedAtAction("GetCommentTextById", new { id = result.Data }, result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error inserting comment text");
                return StatusCode(500, ApiResponseDTO<int>.Error($"Error: {ex.Message}"));
            }
        }

        /// <summary>
        /// Updates an existing comment text based on its unique identifier.
        /// Ensures both the provided ID and DTO data are valid before saving changes.
        /// </summary>
        /// <param name="id">The unique identifier of the comment text to update.</param>
        /// <param name="dto">The updated comment text data transfer object.</param>
        /// <returns>Returns OK if the comment text is updated successfully. Returns BadRequest if the ID mismatch occurs or data is invalid. Returns a server error if an exception occurs.</returns>
        [HttpPut("texts/{id}")]
        public async Task<IActionResult> UpdateCommentText(int id, [FromBody] CommentTextDTO dto)
        {
            try
            {
                if (!ModelState.IsValid)
                    return BadRequest(ApiResponseDTO<bool>.Error("Invalid data"));

                // The route id and body id must agree first. A non-positive pair that matches is
                // then rejected by the ID check below.
                if (id != dto.CommentTextId)
                    return BadRequest(ApiResponseDTO<bool>.Error("ID mismatch"));

                // Validate required ID for update
                if (dto.CommentTextId <= 0)
                    return BadRequest(ApiResponseDTO<bool>.Error("Comment Text ID is required for update"));

                // Failures from the service are reported as 400 here, unlike delete, which reports
                // them as 404.
                var result = await _service.UpdateCommentTextAsync(dto);
                if (!result.Success)
                    return BadRequest(result);

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error updating comment text with ID {id}");
                return StatusCode(500, ApiResponseDTO<bool>.Error($"Error: {ex.Message}"));
            }
        }

        /// <summary>
        /// Deletes a comment text by its unique identifier.
        /// Optionally performs a soft delete if specified.
        /// </summary>
        /// <param name="id">The unique identifier of the comment text to delete.</param>
        /// <param name="softDelete">Flag indicating whether to perform a soft delete (true) or hard delete (false).</param>
        /// <returns>Returns OK if the comment text is deleted successfully. Returns NotFound if the specified text does not exist. Returns a server error if an exception occurs.</returns>
        [HttpDelete("texts/{id}")]
        public async Task<IActionResult> DeleteCommentText(int id, [FromQuery] bool softDelete = true)
        {
            try
            {
                // softDelete defaults to true, so a bare DELETE soft-deletes. Any failed result is
                // returned as 404.
                var result = await _service.DeleteCommentTextAsync(id, softDelete);
                if (!result.Success)
                    return NotFound(result);

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error deleting comment text with ID {id}");
                return StatusCode(500, ApiResponseDTO<bool>.Error($"Error: {ex.Message}"));
            }
        }

        #endregion

        #region Comment Types

        /// <summary>
        /// Retrieves all comment types. 
        /// Returns the list of comment types or an error if there is an exception.
        /// </summary>
        /// <returns>Returns OK with the list of comment types if successful. Returns BadRequest if retrieval fails. Returns a server error if an exception occurs.</returns>
        [HttpGet("types")]
        public async Task<IActionResult> GetCommentTypes()
        {
            try
            {
                // There are no parameters, so the only 400 comes from an unsuccessful service
                // result.
                var result = await _service.GetCommentTypesAsync();
                if (!result.Success)
                    return BadRequest(result);

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting comment types");
                return StatusCode(500, ApiResponseDTO<List<CommentTypeDTO>>.Error($"Error: {ex.Message}"));
            }
        }

        /// <summary>
        /// Retrieves a comment type by its unique identifier.
        /// Returns the matching comment type if found, or an error if the type does not exist.
        /// </summary>
        /// <param name="id">The unique identifier of the comment type.</param>
        /// <returns>Returns OK with the requested comment type if found. Returns NotFound if the specified type does not exist. Returns a server error if an exception occurs.</returns>
        [HttpGet("types/{id}")]
        public async Task<IActionResult> GetCommentTypeById(int id)
        {
            try
            {
                var result = await _service.GetCommentTypeByIdAsync(id);
                if (!result.Success)
                    return NotFound(result);

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting comment type with ID {id}");
                return StatusCode(500, ApiResponseDTO<CommentTypeDTO>.Error($"Error: {ex.Message}"));
            }
        }

        /// <summary>
        /// Creates a new comment type.
        /// Validates the provided data and returns the identifier of the new comment type if successful.
        /// </summary>
        /// <param name="dto">The comment type data transfer object containing the type details.</param>
        /// <returns>Returns CreatedAtAction with the new comment type ID if successful. Returns BadRequest if the data is invalid or insertion fails. Returns a server error if an exception occurs.</returns>
        [HttpPost("types")]
        public async Task<IActionResult> InsertCommentType([FromBody] CommentTypeDTO dto)
        {
            try
            {
                if (!ModelState.IsValid)
                    return BadRequest(ApiResponseDTO<int>.Error("Invalid data"));

                // dto goes to the service unchanged, including any CommentTypeId the client sent.
                var result = await _service.InsertCommentTypeAsync(dto);
                if (!result.Success)
                    return BadRequest(result);

                // The action is named by string, so renaming GetCommentTypeById breaks the
                // Location link. result.Data becomes that action's id and must be the new type's
                // ID.
                return CreatedAtAction("GetCommentTypeById", new { id = result.Data }, result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error inserting comment type");
                return StatusCode(500, ApiResponseDTO<int>.Error($"Error: {ex.Message}"));
            }
        }

        /// <summary>
        /// Updates an existing comment type by its unique identifier.
        /// Ensures the provided ID matches the DTO and validates the comment type data.
        /// </summary>
        /// <param name="id">The unique identifier of the comment type to update.</param>
        /// <param name="dto">The updated comment type data transfer object.</param>
        /// <returns>Returns OK if the comment type is updated successfully. Returns BadRequest if the ID mismatch occurs or data is invalid. Returns a server error if an exception occurs.</returns>
        [HttpPut("types/{id}")]
        public async Task<IActionResult> UpdateCommentType(int id, [FromBody] CommentTypeDTO dto)
        {
            try
            {
                if (!ModelState.IsValid)
                    return BadRequest(ApiResponseDTO<bool>.Error("Invalid data"));

                // The route id and body id must agree first. A non-positive pair that matches is
                // then rejected by the ID check below.
                if (id != dto.CommentTypeId)
                    return BadRequest(ApiResponseDTO<bool>.Error("ID mismatch"));

                // Validate required ID for update
                if (dto.CommentTypeId <= 0)
                    return BadRequest(ApiResponseDTO<bool>.Error("Comment Type ID is required for update"));

                var result = await _service.UpdateCommentTypeAsync(dto);
                if (!result.Success)
                    return BadRequest(result);

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error updating comment type with ID {id}");
                return StatusCode(500, ApiResponseDTO<bool>.Error($"Error: {ex.Message}"));
            }
        }

        /// <summary>
        /// Deletes a comment type by its unique identifier.
        /// Optionally forces deletion even if the type is referenced elsewhere if forceDelete is true.
        /// </summary>
        /// <param name="id">The unique identifier of the comment type to delete.</param>
        /// <param name="forceDelete">Flag indicating whether to force delete the comment type even if it is in use.</param>
        /// <returns>Returns OK if the comment type is deleted successfully. Returns NotFound if the specified type does not exist. Returns a server error if an exception occurs.</returns>
        [HttpDelete("types/{id}")]
        public async Task<IActionResult> DeleteCommentType(int id, [FromQuery] bool forceDelete = false)
        {
            try
            {
                // forceDelete defaults to false, so the type is only force-deleted when the caller
                // asks for it explicitly. Any failed result is returned as 404.
                var result = await _service.DeleteCommentTypeAsync(id, forceDelete);
                if (!result.Success)
                    return NotFound(result);

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error deleting comment type with ID {id}");
                return StatusCode(500, ApiResponseDTO<bool>.Error($"Error: {ex.Message}"));
            }
        }

        #endregion

        #region Comment Lookup & Bulk Operations

        /// <summary>
        /// Retrieves a comment text by matching a specific mark (score) against stored mark ranges.
        /// Accepts a request DTO containing the mark value and returns the matching comment text.
        /// </summary>
        /// <param name="request">The request DTO containing the mark value to lookup.</param>
        /// <returns>Returns OK with the matching comment text if found. Returns BadRequest if the request is invalid. Returns NotFound if no match is found. Returns a server error if an exception occurs.</returns>
        [HttpPost("get-by-mark")]
        public async Task<IActionResult> GetCommentByMark([FromBody] CommentByMarkRequestDTO request)
        {
            try
            {
                if (!ModelState.IsValid)
                    return BadRequest(ApiResponseDTO<CommentTextDTO>.Error("Invalid request"));

                // Every unsuccessful lookup is returned as 404, including failures that are not
                // "no matching range".
                var result = await _service.GetCommentByMarkAsync(request);
                if (!result.Success)
                    return NotFound(result);

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting comment by mark");
                return StatusCode(500, ApiResponseDTO<CommentTextDTO>.Error($"Error: {ex.Message}"));
            }
        }

        /// <summary>
        /// Bulk insert comment descriptors and texts.
        /// Validates the provided bulk data and returns the service's numeric result if successful.
        /// </summary>
        /// <param name="bulkDTO">The bulk data transfer object containing comment descriptors and related texts.</param>
        /// <returns>Returns OK with the result if successful. Returns BadRequest if data validation fails or insertion fails. Returns a server error if an exception occurs.</returns>
        [HttpPost("bulk-insert")]
        public async Task<IActionResult> BulkInsertComments([FromBody] CommentBulkInsertDTO bulkDTO)
        {
            try
            {
                // Field checks beyond model binding are left to the service for bulk inserts.
                if (!ModelState.IsValid)
                    return BadRequest(ApiResponseDTO<int>.Error("Invalid data"));

                // On success the numeric result is returned as is; this controller does not
                // interpret it.
                var result = await _service.BulkInsertCommentsAsync(bulkDTO);
                if (!result.Success)
                    return BadRequest(result);

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error bulk inserting comments");
                return StatusCode(500, ApiResponseDTO<int>.Error($"Error: {ex.Message}"));
            }
        }

        /// <summary>
        /// Bulk updates multiple comment texts.
        /// Accepts a list of comment texts and applies updates in a single operation.
        /// </summary>
        /// <param name="commentTexts">A list of comment text data transfer objects containing updated information.</param>
        /// <returns>Returns OK if the comment texts are updated successfully. Returns BadRequest if the provided data is invalid or update fails. Returns a server error if an exception occurs.</returns>
        [HttpPut("bulk-update")]
        public async Task<IActionResult> BulkUpdateComments([FromBody] List<CommentTextDTO> commentTexts)
        {
            try
            {
                if (!ModelState.IsValid)
                    return BadRequest(ApiResponseDTO<bool>.Error("Invalid data"));

                // The whole list is handed over in one call. Whether a partial failure rolls back
                // is up to the service.
                var result = await _service.BulkUpdateCommentsAsync(commentTexts);
                if (!result.Success)
                    return BadRequest(result);

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error bulk updating comments");
                return StatusCode(500, ApiResponseDTO<bool>.Error($"Error: {ex.Message}"));
            }
        }

        /// <summary>
        /// Bulk deletes multiple comment texts by passing a list of their unique identifiers.
        /// </summary>
        /// <param name="commentTextIds">A list of unique identifiers of the comment texts to delete.</param>
        /// <returns>Returns OK if the comment texts are deleted successfully. Returns BadRequest if the data is invalid or the deletion fails. Returns a server error if an exception occurs.</returns>
        [HttpDelete("bulk-delete")]
        public async Task<IActionResult> BulkDeleteComments([FromBody] List<int> commentTextIds)
        {
            try
            {
                if (!ModelState.IsValid)
                    return BadRequest(ApiResponseDTO<bool>.Error("Invalid data"));

                // The IDs come from the body of a DELETE request. HTTP gives a DELETE body no
                // defined meaning, so clients and intermediaries may not send it.
                var result = await _service.BulkDeleteCommentsAsync(commentTextIds);
                if (!result.Success)
                    return BadRequest(result);

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error bulk deleting comments");
                return StatusCode(500, ApiResponseDTO<bool>.Error($"Error: {ex.Message}"));
            }
        }

        /// <summary>
        /// Copies comments between different academic periods.
        /// Accepts a copy DTO containing the source and target period details and returns the service's numeric result.
        /// </summary>
        /// <param name="copyDTO">The DTO containing the source and target details for copying comments.</param>
        /// <returns>Returns OK with the result if successful. Returns BadRequest if the data is invalid or copying fails. Returns a server error if an exception occurs.</returns>
        [HttpPost("copy-periods")]
        public async Task<IActionResult> CopyCommentsBetweenPeriods([FromBody] CommentCopyDTO copyDTO)
        {
            try
            {
                // Source and target period checks are left to the service. Only model binding is
                // checked here.
                if (!ModelState.IsValid)
                    return BadRequest(ApiResponseDTO<int>.Error("Invalid data"));

                // The service's numeric result is returned unchanged inside the envelope.
                var result = await _service.CopyCommentsBetweenPeriodsAsync(copyDTO);
                if (!result.Success)
                    return BadRequest(result);

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error copying comments between periods");
                return StatusCode(500, ApiResponseDTO<int>.Error($"Error: {ex.Message}"));
            }
        }

        /// <summary>
        /// Validates mark ranges for comment texts associated with a specific descriptor.
        /// Checks for mark overlaps and invalid ranges, returning validation results.
        /// </summary>
        /// <param name="commentDescriptorId">The unique identifier of the comment descriptor whose comment texts will validate.</param>
        /// <returns>Returns OK with the validation result containing any identified mark overlaps or invalid ranges. Returns BadRequest if validation cannot be performed. Returns a server error if an exception occurs.</returns>
        [HttpGet("{commentDescriptorId}/validate")]
        public async Task<IActionResult> ValidateMarkRanges(int commentDescriptorId)
        {
            try
            {
                // Overlaps and invalid ranges are reported inside a successful result. Only a
                // failed call to the service gives 400.
                var result = await _service.ValidateMarkRangesAsync(commentDescriptorId);
                if (!result.Success)
                    return BadRequest(result);

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error validating mark ranges for descriptor {commentDescriptorId}");
                return StatusCode(500, ApiResponseDTO<ValidationResultDTO>.Error($"Error: {ex.Message}"));
            }
        }

        /// <summary>
        /// Retrieves the available filter options as named lists of values.
        /// Returns filter options that can be used for retrieving comment descriptors.
        /// </summary>
        /// <returns>Returns OK with a dictionary of named value lists. Returns BadRequest if retrieval fails. Returns a server error if an exception occurs.</returns>
        [HttpGet("filteroptions")]
        public async Task<IActionResult> GetFilterOptions()
        {
            try
            {
                // Keys name a filter and each list holds that filter's values. The shape matches
                // Dictionary<string, List<string>> used in the error envelope.
                var result = await _service.GetFilterOptionsAsync();
                if (!result.Success)
                    return BadRequest(result);

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting filter options");
                return StatusCode(500, ApiResponseDTO<Dictionary<string, List<string>>>.Error($"Error: {ex.Message}"));
            }
        }

        /// <summary>
        /// Checks if a comment descriptor exists by its unique identifier.
        /// Returns true if the descriptor exists, otherwise returns false.
        /// </summary>
        /// <param name="commentDescriptorId">The unique identifier of the comment descriptor to check.</param>
        /// <returns>Returns OK with a boolean indicating whether the descriptor exists. Returns BadRequest if an error occurs. Returns a server error if an exception occurs.</returns>
        [HttpGet("{commentDescriptorId}/exists")]
        public async Task<IActionResult> CommentDescriptorExists(int commentDescriptorId)
        {
            try
            {
                // An unsuccessful call gives 400 here, unlike the by-id lookups, which give 404.
                var result = await _service.CommentDescriptorExistsAsync(commentDescriptorId);
                if (!result.Success)
                    return BadRequest(result);

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error checking comment descriptor existence for ID {commentDescriptorId}");
                return StatusCode(500, ApiResponseDTO<bool>.Error($"Error: {ex.Message}"));
            }
        }

        /// <summary>
        /// Checks if a comment text exists by its unique identifier.
        /// Returns true if the text exists, otherwise returns false.
        /// </summary>
        /// <param name="commentTextId">The unique identifier of the comment text to check.</param>
        /// <returns>Returns OK with a boolean indicating whether the comment text exists. Returns BadRequest if an error occurs. Returns a server error if an exception occurs.</returns>
        [HttpGet("texts/{commentTextId}/exists")]
        public async Task<IActionResult> CommentTextExists(int commentTextId)
        {
            try
            {
                // An unsuccessful call gives 400 here, unlike GetCommentTextById, which gives 404.
                var result = await _service.CommentTextExistsAsync(commentTextId);
                if (!result.Success)
                    return BadRequest(result);

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error checking comment text existence for ID {commentTextId}");
                return StatusCode(500, ApiResponseDTO<bool>.Error($"Error: {ex.Message}"));
            }
        }

        #endregion
    }
}
