/*
 * Declares the comment catalogue over three kinds of record: comment descriptors, the comment
 * texts under a descriptor, and comment types. It also covers bulk operations, a lookup by mark
 * and a mark-range check per descriptor. Every method wraps its result in ApiResponseDTO.
 */
using PelnoNo.DTOs.Comment;

namespace PelnoNo.Services
{
    public interface ICommentService
    {
        Task<ApiResponseDTO<List<CommentDescriptorDTO>>> GetCommentDescriptorsAsync(CommentFilterDTO? filter = null);
        Task<ApiResponseDTO<CommentDescriptorDTO>> GetCommentDescriptorByIdAsync(int commentDescriptorId);
        Task<ApiResponseDTO<int>> InsertCommentDescriptorAsync(CommentDescriptorDTO commentDescriptor);
        Task<ApiResponseDTO<bool>> UpdateCommentDescriptorAsync(CommentDescriptorDTO commentDescriptor);
        /// <summary>
        /// Deletes default to soft delete, and passing false asks for a hard delete.
        /// </summary>
        Task<ApiResponseDTO<bool>> DeleteCommentDescriptorAsync(int commentDescriptorId, bool softDelete = true);
        Task<ApiResponseDTO<List<CommentTextDTO>>> GetCommentTextsByDescriptorAsync(int commentDescriptorId);
        Task<ApiResponseDTO<CommentTextDTO>> GetCommentTextByIdAsync(int commentTextId);
        Task<ApiResponseDTO<int>> InsertCommentTextAsync(CommentTextDTO commentText);
        Task<ApiResponseDTO<bool>> UpdateCommentTextAsync(CommentTextDTO commentText);
        Task<ApiResponseDTO<bool>> DeleteCommentTextAsync(int commentTextId, bool softDelete = true);
        /// <summary>
        /// Takes a request object rather than a bare ID and returns a single text.
        /// </summary>
        Task<ApiResponseDTO<CommentTextDTO>> GetCommentByMarkAsync(CommentByMarkRequestDTO request);
        Task<ApiResponseDTO<List<CommentTypeDTO>>> GetCommentTypesAsync();
        Task<ApiResponseDTO<CommentTypeDTO>> GetCommentTypeByIdAsync(int commentTypeId);
        Task<ApiResponseDTO<int>> InsertCommentTypeAsync(CommentTypeDTO commentType);
        Task<ApiResponseDTO<bool>> UpdateCommentTypeAsync(CommentTypeDTO commentType);
        /// <summary>
        /// Unlike the other deletes, comment types take forceDelete, false by default, instead of a
        /// softDelete flag.
        /// </summary>
        Task<ApiResponseDTO<bool>> DeleteCommentTypeAsync(int commentTypeId, bool forceDelete = false);
        Task<ApiResponseDTO<Dictionary<string, List<string>>>> GetFilterOptionsAsync();
        Task<ApiResponseDTO<int>> BulkInsertCommentsAsync(CommentBulkInsertDTO bulkDTO);
        /// <summary>
        /// Copying and bulk insert both report an int in the response, while bulk update and bulk
        /// delete report only a bool.
        /// </summary>
        Task<ApiResponseDTO<int>> CopyCommentsBetweenPeriodsAsync(CommentCopyDTO copyDTO);
        Task<ApiResponseDTO<bool>> BulkUpdateCommentsAsync(List<CommentTextDTO> commentTexts);
        Task<ApiResponseDTO<bool>> BulkDeleteCommentsAsync(List<int> commentTextIds);
        Task<ApiResponseDTO<ValidationResultDTO>> ValidateMarkRangesAsync(int commentDescriptorId);
        Task<ApiResponseDTO<bool>> CommentDescriptorExistsAsync(int commentDescriptorId);
        Task<ApiResponseDTO<bool>> CommentTextExistsAsync(int commentTextId);
    }
}
