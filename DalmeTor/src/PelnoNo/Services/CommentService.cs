/*
 * Exposes comment descriptors, the comment texts that hang off them through a descriptor id, and
 * comment types, by passing each request to an ICommentRepository and wrapping the outcome in an
 * ApiResponseDTO. Every public method follows the same path: check required fields where it has
 * any, await exactly one repository call, turn a null or false result into Error where it checks
 * for one, and wrap the rest in Ok. Any exception thrown inside a method is caught and returned as
 * an Error whose text ends with the exception message. The only state is the injected repository,
 * and no method calls another, so callers need no particular call order.
 */
using PelnoNo.DTOs.Admin;
using PelnoNo.DTOs.Comment;
using PelnoNo.Repositories;

namespace PelnoNo.Services
{
    /// <summary>
    /// Callers never see an exception from these methods. A null DTO argument, for example, throws
    /// a NullReferenceException at its first property read inside the try and comes back as an
    /// Error carrying that exception's message rather than one of the field messages.
    /// </summary>
    public class CommentService : ICommentService
    {
        /// <summary>
        /// Set once by the constructor and read by every method; it is the only place results come
        /// from.
        /// </summary>
        private readonly ICommentRepository _repository;

        /// <summary>
        /// The argument is stored without a null check, so a null repository only shows up later,
        /// as each method's first call fails inside its try and returns Error.
        /// </summary>
        public CommentService(ICommentRepository repository)
        {
            _repository = repository;
        }

        /// <summary>
        /// The filter, including null, goes to the repository unchanged, and what null selects is
        /// decided there. An empty list still returns Ok, unlike the by-id lookups, which treat
        /// nothing found as Error.
        /// </summary>
        public async Task<ApiResponseDTO<List<CommentDescriptorDTO>>> GetCommentDescriptorsAsync(CommentFilterDTO? filter = null)
        {
            try
            {
                var descriptors = await _repository.GetCommentDescriptorsAsync(filter);
                return ApiResponseDTO<List<CommentDescriptorDTO>>.Ok(descriptors);
            }
            catch (Exception ex)
            {
                // The catch folds every failure into an Error whose message is this prefix
                // followed by the exception's own message.
                return ApiResponseDTO<List<CommentDescriptorDTO>>.Error($"Error retrieving comment descriptors: {ex.Message}");
            }
        }

        public async Task<ApiResponseDTO<CommentDescriptorDTO>> GetCommentDescriptorByIdAsync(int commentDescriptorId)
        {
            try
            {
                var descriptor = await _repository.GetCommentDescriptorByIdAsync(commentDescriptorId);
                // A null from the repository is the not-found case. It is reported as Error, so
                // callers can tell it apart from a database failure only by the message text.
                if (descriptor == null)
                {
                    return ApiResponseDTO<CommentDescriptorDTO>.Error("Comment descriptor not found");
                }
                return ApiResponseDTO<CommentDescriptorDTO>.Ok(descriptor);
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<CommentDescriptorDTO>.Error($"Error retrieving comment descriptor: {ex.Message}");
            }
        }

        /// <summary>
        /// The checks run in order and the first failure wins. With AcademicYear 0 and Term empty,
        /// only "Academic Year is required" is returned. IsNullOrWhiteSpace also rejects a value
        /// such as "   ". The DTO's CommentDescriptorId is not looked at; the id in the response is
        /// whatever the repository returns.
        /// </summary>
        public async Task<ApiResponseDTO<int>> InsertCommentDescriptorAsync(CommentDescriptorDTO commentDescriptor)
        {
            try
            {
                // Validation
                if (commentDescriptor.AcademicYear <= 0)
                {
                    return ApiResponseDTO<int>.Error("Academic Year is required");
                }

                if (string.IsNullOrWhiteSpace(commentDescriptor.Term))
                {
                    return ApiResponseDTO<int>.Error("Term is required");
                }

                if (string.IsNullOrWhiteSpace(commentDescriptor.Class))
                {
                    return ApiResponseDTO<int>.Error("Class is required");
                }

                if (string.IsNullOrWhiteSpace(commentDescriptor.CommentType))
                {
                    return ApiResponseDTO<int>.Error("Comment Type is required");
                }

                var commentDescriptorId = await _repository.InsertCommentDescriptorAsync(commentDescriptor);
                // The repository's returned id becomes the response data, so callers can read the
                // new key from Data.
                return ApiResponseDTO<int>.Ok(commentDescriptorId, "Comment descriptor created successfully");
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<int>.Error($"Error creating comment descriptor: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs the same four field checks as InsertCommentDescriptorAsync, preceded by an id
        /// check. An id of 0 or below therefore fails before any field is examined.
        /// </summary>
        public async Task<ApiResponseDTO<bool>> UpdateCommentDescriptorAsync(CommentDescriptorDTO commentDescriptor)
        {
            try
            {
                // Validation
                if (commentDescriptor.CommentDescriptorId <= 0)
                {
                    return ApiResponseDTO<bool>.Error("Comment Descriptor ID is required for update");
                }

                if (commentDescriptor.AcademicYear <= 0)
                {
                    return ApiResponseDTO<bool>.Error("Academic Year is required");
                }

                if (string.IsNullOrWhiteSpace(commentDescriptor.Term))
                {
                    return ApiResponseDTO<bool>.Error("Term is required");
                }

                if (string.IsNullOrWhiteSpace(commentDescriptor.Class))
                {
                    return ApiResponseDTO<bool>.Error("Class is required");
                }

                if (string.IsNullOrWhiteSpace(commentDescriptor.CommentType))
                {
                    return ApiResponseDTO<bool>.Error("Comment Type is required");
                }

                var success = await _repository.UpdateCommentDescriptorAsync(commentDescriptor);
                
                // A false from the repository is turned into Error, so the caller never receives
                // Ok(false) from this method.
                if (!success)
                {
                    return ApiResponseDTO<bool>.Error("Failed to update comment descriptor");
                }

                return ApiResponseDTO<bool>.Ok(true, "Comment descriptor updated successfully");
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<bool>.Error($"Error updating comment descriptor: {ex.Message}");
            }
        }

        /// <summary>
        /// softDelete defaults to true and goes to the repository unchanged, which decides what a
        /// soft delete does. A not-found id and a failed delete both arrive as false, so they share
        /// one message.
        /// </summary>
        public async Task<ApiResponseDTO<bool>> DeleteCommentDescriptorAsync(int commentDescriptorId, bool softDelete = true)
        {
            try
            {
                var success = await _repository.DeleteCommentDescriptorAsync(commentDescriptorId, softDelete);
                
                if (!success)
                {
                    return ApiResponseDTO<bool>.Error("Comment descriptor not found or could not be deleted");
                }

                return ApiResponseDTO<bool>.Ok(true, "Comment descriptor deleted successfully");
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<bool>.Error($"Error deleting comment descriptor: {ex.Message}");
            }
        }

        /// <summary>
        /// The descriptor id is not range-checked here. An unknown or non-positive id reaches the
        /// repository, and whatever list comes back, empty or not, is returned as Ok.
        /// </summary>
        public async Task<ApiResponseDTO<List<CommentTextDTO>>> GetCommentTextsByDescriptorAsync(int commentDescriptorId)
        {
            try
            {
                var commentTexts = await _repository.GetCommentTextsByDescriptorAsync(commentDescriptorId);
                return ApiResponseDTO<List<CommentTextDTO>>.Ok(commentTexts);
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<List<CommentTextDTO>>.Error($"Error retrieving comment texts: {ex.Message}");
            }
        }

        public async Task<ApiResponseDTO<CommentTextDTO>> GetCommentTextByIdAsync(int commentTextId)
        {
            try
            {
                var commentText = await _repository.GetCommentTextByIdAsync(commentTextId);
                // As with descriptors, a null text becomes Error rather than Ok with null data.
                if (commentText == null)
                {
                    return ApiResponseDTO<CommentTextDTO>.Error("Comment text not found");
                }
                return ApiResponseDTO<CommentTextDTO>.Ok(commentText);
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<CommentTextDTO>.Error($"Error retrieving comment text: {ex.Message}");
            }
        }

        /// <summary>
        /// A descriptor id is required because the text is stored under a descriptor. Whether that
        /// descriptor exists is not checked here; CommentDescriptorExistsAsync offers that check
        /// separately.
        /// </summary>
        public async Task<ApiResponseDTO<int>> InsertCommentTextAsync(CommentTextDTO commentText)
        {
            try
            {
                // Validation
                if (commentText.CommentDescriptorId <= 0)
                {
                    return ApiResponseDTO<int>.Error("Comment Descriptor ID is required");
                }

                if (string.IsNullOrWhiteSpace(commentText.CommentText))
                {
                    return ApiResponseDTO<int>.Error("Comment text is required");
                }

                // The range must have positive width. MinMark 50 with MaxMark 50 is rejected,
                // while 49 to 50 passes. Overlap with other texts under the same descriptor is not
                // checked here; ValidateMarkRangesAsync reports such issues after the fact.
                if (commentText.MinMark >= commentText.MaxMark)
                {
                    return ApiResponseDTO<int>.Error("Minimum mark must be less than maximum mark");
                }

                var commentTextId = await _repository.InsertCommentTextAsync(commentText);
                return ApiResponseDTO<int>.Ok(commentTextId, "Comment text created successfully");
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<int>.Error($"Error creating comment text: {ex.Message}");
            }
        }

        /// <summary>
        /// Checks the text's own id, the text and the mark range, but not CommentDescriptorId, so
        /// whatever descriptor id the DTO carries is passed to the repository as it is.
        /// </summary>
        public async Task<ApiResponseDTO<bool>> UpdateCommentTextAsync(CommentTextDTO commentText)
        {
            try
            {
                // Validation
                if (commentText.CommentTextId <= 0)
                {
                    return ApiResponseDTO<bool>.Error("Comment Text ID is required for update");
                }

                if (string.IsNullOrWhiteSpace(commentText.CommentText))
                {
                    return ApiResponseDTO<bool>.Error("Comment text is required");
                }

                // Same strict rule as on insert: equal marks are refused, so a range such as 60 to
                // 60 can't be saved by either path.
                if (commentText.MinMark >= commentText.MaxMark)
                {
                    return ApiResponseDTO<bool>.Error("Minimum mark must be less than maximum mark");
                }

                var success = await _repository.UpdateCommentTextAsync(commentText);
                
                if (!success)
                {
                    return ApiResponseDTO<bool>.Error("Failed to update comment text");
                }

                return ApiResponseDTO<bool>.Ok(true, "Comment text updated successfully");
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<bool>.Error($"Error updating comment text: {ex.Message}");
            }
        }

        public async Task<ApiResponseDTO<bool>> DeleteCommentTextAsync(int commentTextId, bool softDelete = true)
        {
            try
            {
                // The softDelete flag defaults to true, and not-found and failure share one
                // message, as for descriptors.
                var success = await _repository.DeleteCommentTextAsync(commentTextId, softDelete);
                
                if (!success)
                {
                    return ApiResponseDTO<bool>.Error("Comment text not found or could not be deleted");
                }

                return ApiResponseDTO<bool>.Ok(true, "Comment text deleted successfully");
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<bool>.Error($"Error deleting comment text: {ex.Message}");
            }
        }

        /// <summary>
        /// Only the four period and type keys are checked. Every other field of the request goes to
        /// the repository untouched, and the repository picks the matching text.
        /// </summary>
        public async Task<ApiResponseDTO<CommentTextDTO>> GetCommentByMarkAsync(CommentByMarkRequestDTO request)
        {
            try
            {
                // Validation
                if (request.AcademicYear <= 0)
                {
                    return ApiResponseDTO<CommentTextDTO>.Error("Academic Year is required");
                }

                if (string.IsNullOrWhiteSpace(request.Term))
                {
                    return ApiResponseDTO<CommentTextDTO>.Error("Term is required");
                }

                if (string.IsNullOrWhiteSpace(request.Class))
                {
                    return ApiResponseDTO<CommentTextDTO>.Error("Class is required");
                }

                if (string.IsNullOrWhiteSpace(request.CommentType))
                {
                    return ApiResponseDTO<CommentTextDTO>.Error("Comment Type is required");
                }

                var comment = await _repository.GetCommentByMarkAsync(request);
                
                // No matching text is reported as Error, so a caller can't tell "no range covers
                // this" from a lookup that failed except by the message.
                if (comment == null)
                {
                    return ApiResponseDTO<CommentTextDTO>.Error("No comment found for the given mark range");
                }

                return ApiResponseDTO<CommentTextDTO>.Ok(comment);
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<CommentTextDTO>.Error($"Error getting comment by mark: {ex.Message}");
            }
        }

        /// <summary>
        /// Takes no arguments and does no checks. Any list the repository returns, including an
        /// empty one, is returned as Ok.
        /// </summary>
        public async Task<ApiResponseDTO<List<CommentTypeDTO>>> GetCommentTypesAsync()
        {
            try
            {
                var commentTypes = await _repository.GetCommentTypesAsync();
                return ApiResponseDTO<List<CommentTypeDTO>>.Ok(commentTypes);
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<List<CommentTypeDTO>>.Error($"Error retrieving comment types: {ex.Message}");
            }
        }

        public async Task<ApiResponseDTO<CommentTypeDTO>> GetCommentTypeByIdAsync(int commentTypeId)
        {
            try
            {
                var commentType = await _repository.GetCommentTypeByIdAsync(commentTypeId);
                // An unknown type id is reported as Error, the same way missing descriptors and
                // texts are.
                if (commentType == null)
                {
                    return ApiResponseDTO<CommentTypeDTO>.Error("Comment type not found");
                }
                return ApiResponseDTO<CommentTypeDTO>.Ok(commentType);
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<CommentTypeDTO>.Error($"Error retrieving comment type: {ex.Message}");
            }
        }

        /// <summary>
        /// The type name is the only required field here. Whether a type of the same name already
        /// exists is left to the repository.
        /// </summary>
        public async Task<ApiResponseDTO<int>> InsertCommentTypeAsync(CommentTypeDTO commentType)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(commentType.CommentType))
                {
                    return ApiResponseDTO<int>.Error("Comment type name is required");
                }

                var commentTypeId = await _repository.InsertCommentTypeAsync(commentType);
                return ApiResponseDTO<int>.Ok(commentTypeId, "Comment type created successfully");
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<int>.Error($"Error creating comment type: {ex.Message}");
            }
        }

        public async Task<ApiResponseDTO<bool>> UpdateCommentTypeAsync(CommentTypeDTO commentType)
        {
            try
            {
                // The id is checked before the name, so a DTO that has both missing reports the id
                // problem.
                if (commentType.CommentTypeId <= 0)
                {
                    return ApiResponseDTO<bool>.Error("Comment Type ID is required for update");
                }

                if (string.IsNullOrWhiteSpace(commentType.CommentType))
                {
                    return ApiResponseDTO<bool>.Error("Comment type name is required");
                }

                var success = await _repository.UpdateCommentTypeAsync(commentType);
                
                if (!success)
                {
                    return ApiResponseDTO<bool>.Error("Failed to update comment type");
                }

                return ApiResponseDTO<bool>.Ok(true, "Comment type updated successfully");
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<bool>.Error($"Error updating comment type: {ex.Message}");
            }
        }

        /// <summary>
        /// Unlike the descriptor and text deletes, the flag here is forceDelete and defaults to
        /// false. Callers that omit it get the non-forced behaviour, whatever the repository makes
        /// of that.
        /// </summary>
        public async Task<ApiResponseDTO<bool>> DeleteCommentTypeAsync(int commentTypeId, bool forceDelete = false)
        {
            try
            {
                var success = await _repository.DeleteCommentTypeAsync(commentTypeId, forceDelete);
                
                if (!success)
                {
                    return ApiResponseDTO<bool>.Error("Comment type not found or could not be deleted");
                }

                return ApiResponseDTO<bool>.Ok(true, "Comment type deleted successfully");
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<bool>.Error($"Error deleting comment type: {ex.Message}");
            }
        }

        /// <summary>
        /// The dictionary of option lists is passed through as the repository builds it. Its keys
        /// and the order of each list are decided there.
        /// </summary>
        public async Task<ApiResponseDTO<Dictionary<string, List<string>>>> GetFilterOptionsAsync()
        {
            try
            {
                var options = await _repository.GetFilterOptionsAsync();
                return ApiResponseDTO<Dictionary<string, List<string>>>.Ok(options);
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<Dictionary<string, List<string>>>.Error($"Error retrieving filter options: {ex.Message}");
            }
        }

        /// <summary>
        /// The shared fields are checked once for the whole batch. Each entry in Comments is not
        /// checked here, so mark ranges are not held to the MinMark &lt; MaxMark rule that
        /// InsertCommentTextAsync applies.
        /// </summary>
        public async Task<ApiResponseDTO<int>> BulkInsertCommentsAsync(CommentBulkInsertDTO bulkDTO)
        {
            try
            {
                // Validation
                if (bulkDTO.AcademicYear <= 0)
                {
                    return ApiResponseDTO<int>.Error("Academic Year is required");
                }

                if (string.IsNullOrWhiteSpace(bulkDTO.Term))
                {
                    return ApiResponseDTO<int>.Error("Term is required");
                }

                if (string.IsNullOrWhiteSpace(bulkDTO.Class))
                {
                    return ApiResponseDTO<int>.Error("Class is required");
                }

                if (string.IsNullOrWhiteSpace(bulkDTO.CommentType))
                {
                    return ApiResponseDTO<int>.Error("Comment Type is required");
                }

                // The null check comes first, so a null list never reaches Count. Both null and
                // empty get the same message.
                if (bulkDTO.Comments == null || bulkDTO.Comments.Count == 0)
                {
                    return ApiResponseDTO<int>.Error("At least one comment is required");
                }

                var insertedCount = await _repository.BulkInsertCommentsAsync(bulkDTO);
                // The count from the repository fills both the data and the message. For example,
                // 5 gives Data 5 and "5 comments inserted successfully".
                return ApiResponseDTO<int>.Ok(insertedCount, $"{insertedCount} comments inserted successfully");
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<int>.Error($"Error bulk inserting comments: {ex.Message}");
            }
        }

        /// <summary>
        /// The source side needs all four keys and the target side only year, term and class. No
        /// other target field is checked here.
        /// </summary>
        public async Task<ApiResponseDTO<int>> CopyCommentsBetweenPeriodsAsync(CommentCopyDTO copyDTO)
        {
            try
            {
                // Validation
                if (copyDTO.SourceAcademicYear <= 0)
                {
                    return ApiResponseDTO<int>.Error("Source Academic Year is required");
                }

                if (string.IsNullOrWhiteSpace(copyDTO.SourceTerm))
                {
                    return ApiResponseDTO<int>.Error("Source Term is required");
                }

                if (string.IsNullOrWhiteSpace(copyDTO.SourceClass))
                {
                    return ApiResponseDTO<int>.Error("Source Class is required");
                }

                if (string.IsNullOrWhiteSpace(copyDTO.SourceCommentType))
                {
                    return ApiResponseDTO<int>.Error("Source Comment Type is required");
                }

                if (copyDTO.TargetAcademicYear <= 0)
                {
                    return ApiResponseDTO<int>.Error("Target Academic Year is required");
                }

                if (string.IsNullOrWhiteSpace(copyDTO.TargetTerm))
                {
                    return ApiResponseDTO<int>.Error("Target Term is required");
                }

                if (string.IsNullOrWhiteSpace(copyDTO.TargetClass))
                {
                    return ApiResponseDTO<int>.Error("Target Class is required");
                }

                var copiedCount = await _repository.CopyCommentsBetweenPeriodsAsync(copyDTO);
                // A count of 0 is still Ok, with the message "0 comments copied successfully". An
                // empty source shows up only in the data, not as an error.
                return ApiResponseDTO<int>.Ok(copiedCount, $"{copiedCount} comments copied successfully");
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<int>.Error($"Error copying comments: {ex.Message}");
            }
        }

        /// <summary>
        /// Only an empty or null list is rejected, and the items themselves are not validated here.
        /// </summary>
        public async Task<ApiResponseDTO<bool>> BulkUpdateCommentsAsync(List<CommentTextDTO> commentTexts)
        {
            try
            {
                if (commentTexts == null || commentTexts.Count == 0)
                {
                    return ApiResponseDTO<bool>.Error("No comments to update");
                }

                var success = await _repository.BulkUpdateCommentsAsync(commentTexts);
                // Whatever bool the repository returns becomes the data of an Ok response with the
                // success message. Callers must read Data, not the response kind, to learn the
                // outcome of the update.
                return ApiResponseDTO<bool>.Ok(success, "Comments updated successfully");
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<bool>.Error($"Error bulk updating comments: {ex.Message}");
            }
        }

        /// <summary>
        /// Takes no soft or hard delete flag, unlike the single-text delete, so the kind of delete
        /// is fixed by the repository.
        /// </summary>
        public async Task<ApiResponseDTO<bool>> BulkDeleteCommentsAsync(List<int> commentTextIds)
        {
            try
            {
                if (commentTextIds == null || commentTextIds.Count == 0)
                {
                    return ApiResponseDTO<bool>.Error("No comments to delete");
                }

                var success = await _repository.BulkDeleteCommentsAsync(commentTextIds);
                // As in the bulk update, the repository's bool is wrapped in Ok whatever its
                // value, so false arrives with the "deleted successfully" message and must be read
                // from Data.
                return ApiResponseDTO<bool>.Ok(success, "Comments deleted successfully");
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<bool>.Error($"Error bulk deleting comments: {ex.Message}");
            }
        }

        public async Task<ApiResponseDTO<ValidationResultDTO>> ValidateMarkRangesAsync(int commentDescriptorId)
        {
            try
            {
                // The repository does the range analysis. This method only chooses the message
                // from result.IsValid, and a null result would fail on that read and come back as
                // Error.
                var result = await _repository.ValidateMarkRangesAsync(commentDescriptorId);
                // Invalid ranges are still an Ok response: the issues travel in the data, and only
                // the message changes.
                return ApiResponseDTO<ValidationResultDTO>.Ok(result, 
                    result.IsValid ? "Mark ranges are valid" : "Mark range issues detected");
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<ValidationResultDTO>.Error($"Error validating mark ranges: {ex.Message}");
            }
        }

        public async Task<ApiResponseDTO<bool>> CommentDescriptorExistsAsync(int commentDescriptorId)
        {
            try
            {
                // Unlike GetCommentDescriptorByIdAsync, a missing descriptor is not an error here.
                // It comes back as Ok with data false.
                var exists = await _repository.CommentDescriptorExistsAsync(commentDescriptorId);
                return ApiResponseDTO<bool>.Ok(exists);
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<bool>.Error($"Error checking comment descriptor: {ex.Message}");
            }
        }

        public async Task<ApiResponseDTO<bool>> CommentTextExistsAsync(int commentTextId)
        {
            try
            {
                // Mirrors CommentDescriptorExistsAsync: Ok(false) means the text was not found,
                // and Error means the check itself threw.
                var exists = await _repository.CommentTextExistsAsync(commentTextId);
                return ApiResponseDTO<bool>.Ok(exists);
            }
            catch (Exception ex)
            {
                return ApiResponseDTO<bool>.Error($"Error checking comment text: {ex.Message}");
            }
        }
    }
}
