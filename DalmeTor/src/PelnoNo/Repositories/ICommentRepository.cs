/*
 * Data access contract for report comments. It covers descriptors for an academic year, term,
 * class and comment type, the mark-banded texts under each descriptor, and comment types. Inserts
 * return an int, and updates and deletes return a bool. Bulk insert and copy between periods also
 * return an int.
 */
using PelnoNo.DTOs.Comment;

namespace PelnoNo.Repositories
{
    public interface ICommentRepository
    {
        /// <summary>
        /// The filter itself may be null.
        /// </summary>
        Task<List<CommentDescriptorDTO>> GetCommentDescriptorsAsync(CommentFilterDTO? filter);
        Task<CommentDescriptorDTO?> GetCommentDescriptorByIdAsync(int commentDescriptorId);
        Task<int> InsertCommentDescriptorAsync(CommentDescriptorDTO commentDescriptor);
        Task<bool> UpdateCommentDescriptorAsync(CommentDescriptorDTO commentDescriptor);
        /// <summary>
        /// The softDelete flag selects the soft delete that clears IsActive, as described on
        /// CommentDescriptor.
        /// </summary>
        Task<bool> DeleteCommentDescriptorAsync(int commentDescriptorId, bool softDelete);
        Task<List<CommentTextDTO>> GetCommentTextsByDescriptorAsync(int commentDescriptorId);
        Task<CommentTextDTO?> GetCommentTextByIdAsync(int commentTextId);
        Task<int> InsertCommentTextAsync(CommentTextDTO commentText);
        Task<bool> UpdateCommentTextAsync(CommentTextDTO commentText);
        Task<bool> DeleteCommentTextAsync(int commentTextId, bool softDelete);
        /// <summary>
        /// Returns null when no text is found. Per the model comments, an inactive descriptor or
        /// text yields no comment.
        /// </summary>
        Task<CommentTextDTO?> GetCommentByMarkAsync(CommentByMarkRequestDTO request);
        Task<List<CommentTypeDTO>> GetCommentTypesAsync();
        Task<CommentTypeDTO?> GetCommentTypeByIdAsync(int commentTypeId);
        Task<int> InsertCommentTypeAsync(CommentTypeDTO commentType);
        Task<bool> UpdateCommentTypeAsync(CommentTypeDTO commentType);
        /// <summary>
        /// Its flag is named forceDelete, unlike the softDelete flag on descriptors and texts.
        /// </summary>
        Task<bool> DeleteCommentTypeAsync(int commentTypeId, bool forceDelete);
        /// <summary>
        /// Option lists are keyed by string name.
        /// </summary>
        Task<Dictionary<string, List<string>>> GetFilterOptionsAsync();
        Task<int> BulkInsertCommentsAsync(CommentBulkInsertDTO bulkDTO);
        Task<int> CopyCommentsBetweenPeriodsAsync(CommentCopyDTO copyDTO);
        Task<bool> BulkUpdateCommentsAsync(List<CommentTextDTO> commentTexts);
        Task<bool> BulkDeleteCommentsAsync(List<int> commentTextIds);
        /// <summary>
        /// Returns a ValidationResultDTO with one message per gap, overlap or invalid range.
        /// </summary>
        Task<ValidationResultDTO> ValidateMarkRangesAsync(int commentDescriptorId);
        Task<bool> CommentDescriptorExistsAsync(int commentDescriptorId);
        Task<bool> CommentTextExistsAsync(int commentTextId);
    }
}
