/*
 * Reads and writes report comments through the EF Core context: descriptors, the mark-banded texts
 * under them, and the list of comment type names. Every string written goes through Clean, which
 * turns null into an empty string and trims it, and lookups trim their inputs the same way so
 * stored and requested values compare equal. Calls that need a period's descriptor go through
 * FindActiveDescriptorAsync, and the bulk-insert and copy paths create one when it is missing,
 * inside a transaction that also holds their inserts. Bulk update and bulk delete check every
 * entry before changing any, and ValidateMarkRangesAsync walks a descriptor's bands in order to
 * report problems.
 */
using Microsoft.EntityFrameworkCore;
using PelnoNo.Data;
using PelnoNo.DTOs.Comment;
using PelnoNo.Models.Comment;

namespace PelnoNo.Repositories
{
    /// <summary>
    /// EF Core data access for report comments. A descriptor holds the comments of one academic
    /// year, term, class and comment type, and only one active descriptor may exist for each such
    /// period. Its texts each cover a band of marks, both ends included; comment types are a
    /// list of names that descriptors refer to by name. Soft-deleted descriptors stay visible with
    /// IsActive false; soft-deleted texts are hidden from every call except a hard delete.
    /// </summary>
    public class CommentRepository : ICommentRepository
    {
        /// <summary>
        /// One context serves every call on this instance; methods that change rows load them
        /// tracked so SaveChangesAsync writes the edits, while read-only queries use AsNoTracking.
        /// </summary>
        private readonly SchoolDbContext _context;

        public CommentRepository(SchoolDbContext context)
        {
            _context = context;
        }

        // ==================== DESCRIPTORS ====================

        public async Task<List<CommentDescriptorDTO>> GetCommentDescriptorsAsync(CommentFilterDTO? filter)
        {
            // A null filter, or a null or blank field in it, applies no condition; inactive
            // descriptors are listed too.
            var query = _context.CommentDescriptors.AsNoTracking();

            if (filter?.AcademicYear != null)
            {
                var academicYear = filter.AcademicYear.Value;
                query = query.Where(d => d.AcademicYear == academicYear);
            }

            // Filter values are trimmed before comparing, matching the trimming Clean applies when
            // descriptors are saved, so a filter of " Term 1 " finds a descriptor stored as "Term
            // 1".
            if (!string.IsNullOrWhiteSpace(filter?.Term))
            {
                var term = filter.Term.Trim();
                query = query.Where(d => d.Term == term);
            }

            if (!string.IsNullOrWhiteSpace(filter?.Class))
            {
                var className = filter.Class.Trim();
                query = query.Where(d => d.Class == className);
            }

            if (!string.IsNullOrWhiteSpace(filter?.CommentType))
            {
                var commentType = filter.CommentType.Trim();
                query = query.Where(d => d.CommentType == commentType);
            }

            // Newest academic year comes first; within a year, term, class and comment type are
            // ascending.
            var descriptors = await query
                .OrderByDescending(d => d.AcademicYear)
                .ThenBy(d => d.Term)
                .ThenBy(d => d.Class)
                .ThenBy(d => d.CommentType)
                .ToListAsync();

            return descriptors.Select(ToDTO).ToList();
        }

        public async Task<CommentDescriptorDTO?> GetCommentDescriptorByIdAsync(int commentDescriptorId)
        {
            var descriptor = await _context.CommentDescriptors.AsNoTracking()
                .FirstOrDefaultAsync(d => d.CommentDescriptorId == commentDescriptorId);
            // Returns null only when no descriptor has this ID; an inactive descriptor is still
            // returned.
            return descriptor == null ? null : ToDTO(descriptor);
        }

        public async Task<int> InsertCommentDescriptorAsync(CommentDescriptorDTO commentDescriptor)
        {
            // Clean stores a null Term, Class or CommentType as an empty string, so such a
            // descriptor only matches lookups whose value is also blank.
            var descriptor = new CommentDescriptor
            {
                AcademicYear = commentDescriptor.AcademicYear,
                Term = Clean(commentDescriptor.Term),
                Class = Clean(commentDescriptor.Class),
                CommentType = Clean(commentDescriptor.CommentType),
                IsActive = commentDescriptor.IsActive
            };

            // Only an active descriptor is checked for a clash, so an inactive one can be added
            // for a period that already has an active descriptor.
            if (descriptor.IsActive)
            {
                // A clash throws InvalidOperationException before Add, so nothing is saved.
                await EnsureNoOtherActiveDescriptorAsync(descriptor);
            }

            _context.CommentDescriptors.Add(descriptor);
            await _context.SaveChangesAsync();
            // The ID is read after SaveChangesAsync, which fills in the database-generated key.
            return descriptor.CommentDescriptorId;
        }

        public async Task<bool> UpdateCommentDescriptorAsync(CommentDescriptorDTO commentDescriptor)
        {
            // Loaded tracked, so the field changes below are written by SaveChangesAsync.
            var descriptor = await _context.CommentDescriptors
                .FirstOrDefaultAsync(d => d.CommentDescriptorId == commentDescriptor.CommentDescriptorId);
            if (descriptor == null)
                return false;

            descriptor.AcademicYear = commentDescriptor.AcademicYear;
            descriptor.Term = Clean(commentDescriptor.Term);
            descriptor.Class = Clean(commentDescriptor.Class);
            descriptor.CommentType = Clean(commentDescriptor.CommentType);
            descriptor.IsActive = commentDescriptor.IsActive;

            // The clash check runs after the new values are copied, so it looks at the period the
            // descriptor is moving to; the descriptor's own ID is excluded, so saving it unchanged
            // passes.
            if (descriptor.IsActive)
            {
                await EnsureNoOtherActiveDescriptorAsync(descriptor);
            }

            await _context.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// A soft delete marks the descriptor inactive and keeps its texts; a hard delete removes
        /// the descriptor and all its texts.
        /// </summary>
        public async Task<bool> DeleteCommentDescriptorAsync(int commentDescriptorId, bool softDelete)
        {
            var descriptor = await _context.CommentDescriptors
                .FirstOrDefaultAsync(d => d.CommentDescriptorId == commentDescriptorId);
            if (descriptor == null)
                return false;

            // The texts keep IsActive true, so GetCommentTextsByDescriptorAsync still lists them
            // for this ID, while GetCommentByMarkAsync and copies no longer reach them because
            // they need an active descriptor.
            if (softDelete)
            {
                descriptor.IsActive = false;
                await _context.SaveChangesAsync();
                return true;
            }

            // All texts are loaded, soft-deleted ones included, so a hard delete leaves none
            // behind.
            var texts = await _context.CommentTexts
                .Where(t => t.CommentDescriptorId == commentDescriptorId)
                .ToListAsync();

            // Both removals go out in one SaveChangesAsync inside the transaction; if the save
            // throws, the transaction is disposed without commit and rolled back.
            await using var transaction = await _context.Database.BeginTransactionAsync();
            _context.CommentTexts.RemoveRange(texts);
            _context.CommentDescriptors.Remove(descriptor);
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();
            return true;
        }

        public async Task<bool> CommentDescriptorExistsAsync(int commentDescriptorId)
        {
            // Inactive descriptors count as existing, so texts can still be added to, and ranges
            // validated for, a soft-deleted descriptor.
            return await _context.CommentDescriptors.AnyAsync(d => d.CommentDescriptorId == commentDescriptorId);
        }

        // ==================== TEXTS ====================

        public async Task<List<CommentTextDTO>> GetCommentTextsByDescriptorAsync(int commentDescriptorId)
        {
            // CommentTextId breaks ties, so texts with the same MinMark always come back in the
            // same order.
            var texts = await _context.CommentTexts.AsNoTracking()
                .Where(t => t.CommentDescriptorId == commentDescriptorId && t.IsActive)
                .OrderBy(t => t.MinMark)
                .ThenBy(t => t.CommentTextId)
                .ToListAsync();

            return texts.Select(ToDTO).ToList();
        }

        public async Task<CommentTextDTO?> GetCommentTextByIdAsync(int commentTextId)
        {
            // A soft-deleted text gives null, the same as an unknown ID.
            var text = await FindActiveTextAsync(commentTextId);
            return text == null ? null : ToDTO(text);
        }

        public async Task<int> InsertCommentTextAsync(CommentTextDTO commentText)
        {
            // Throws KeyNotFoundException for an unknown descriptor; an inactive one is accepted.
            if (!await CommentDescriptorExistsAsync(commentText.CommentDescriptorId))
                throw new KeyNotFoundException($"Comment descriptor {commentText.CommentDescriptorId} not found");

            // Marks are stored as given here; a band whose MinMark is not below MaxMark is later
            // reported by ValidateMarkRangesAsync.
            var text = new CommentText
            {
                CommentDescriptorId = commentText.CommentDescriptorId,
                Text = Clean(commentText.CommentText),
                MinMark = commentText.MinMark,
                MaxMark = commentText.MaxMark
            };

            _context.CommentTexts.Add(text);
            await _context.SaveChangesAsync();
            return text.CommentTextId;
        }

        /// <summary>
        /// Changes the text and its marks; the text stays with its descriptor.
        /// </summary>
        public async Task<bool> UpdateCommentTextAsync(CommentTextDTO commentText)
        {
            // Only an active text can be updated, and the DTO's CommentDescriptorId is not read.
            var text = await FindActiveTextAsync(commentText.CommentTextId, tracked: true);
            if (text == null)
                return false;

            text.Text = Clean(commentText.CommentText);
            text.MinMark = commentText.MinMark;
            text.MaxMark = commentText.MaxMark;
            await _context.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// A soft delete only finds active texts; a hard delete also removes a soft-deleted one.
        /// </summary>
        public async Task<bool> DeleteCommentTextAsync(int commentTextId, bool softDelete)
        {
            // Soft-deleting a text that is already inactive finds nothing and returns false.
            if (softDelete)
            {
                var activeText = await FindActiveTextAsync(commentTextId, tracked: true);
                if (activeText == null)
                    return false;

                activeText.IsActive = false;
                await _context.SaveChangesAsync();
                return true;
            }

            // This lookup has no IsActive condition, so a soft-deleted text can still be removed.
            var text = await _context.CommentTexts.FirstOrDefaultAsync(t => t.CommentTextId == commentTextId);
            if (text == null)
                return false;

            _context.CommentTexts.Remove(text);
            await _context.SaveChangesAsync();
            return true;
        }

        public async Task<bool> CommentTextExistsAsync(int commentTextId)
        {
            // Unlike CommentDescriptorExistsAsync, an inactive text counts as missing.
            return await _context.CommentTexts.AnyAsync(t => t.CommentTextId == commentTextId && t.IsActive);
        }

        /// <summary>
        /// The active text of the period's active descriptor whose band holds the mark; where
        /// bands overlap, the one with the lowest MinMark.
        /// </summary>
        public async Task<CommentTextDTO?> GetCommentByMarkAsync(CommentByMarkRequestDTO request)
        {
            // Request fields are trimmed, and an inactive descriptor for the period gives null.
            var descriptor = await FindActiveDescriptorAsync(
                request.AcademicYear, Clean(request.Term), Clean(request.Class), Clean(request.CommentType));
            if (descriptor == null)
                return null;

            var mark = request.Mark;
            // Both ends of a band are included: with bands 0-49 and 49-60, a mark of 49 matches
            // both and 0-49 wins by lowest MinMark. With 0-49 and 50-100, a mark of 49.5 falls in
            // neither and gives null.
            var text = await _context.CommentTexts.AsNoTracking()
                .Where(t => t.CommentDescriptorId == descriptor.CommentDescriptorId && t.IsActive
                    && t.MinMark <= mark && t.MaxMark >= mark)
                .OrderBy(t => t.MinMark)
                .ThenBy(t => t.CommentTextId)
                .FirstOrDefaultAsync();

            return text == null ? null : ToDTO(text);
        }

        // ==================== TYPES ====================

        public async Task<List<CommentTypeDTO>> GetCommentTypesAsync()
        {
            // Comment types are returned sorted by name.
            var types = await _context.CommentTypes.AsNoTracking()
                .OrderBy(t => t.Name)
                .ToListAsync();

            return types.Select(ToDTO).ToList();
        }

        public async Task<CommentTypeDTO?> GetCommentTypeByIdAsync(int commentTypeId)
        {
            var type = await _context.CommentTypes.AsNoTracking()
                .FirstOrDefaultAsync(t => t.CommentTypeId == commentTypeId);
            return type == null ? null : ToDTO(type);
        }

        public async Task<int> InsertCommentTypeAsync(CommentTypeDTO commentType)
        {
            // The name is trimmed before the duplicate check so " Head " and "Head" compare equal;
            // 0 is passed as the ID to skip because the new type has no ID yet.
            var type = new CommentType { Name = Clean(commentType.CommentType) };
            await EnsureTypeNameFreeAsync(type.Name, 0);

            _context.CommentTypes.Add(type);
            await _context.SaveChangesAsync();
            return type.CommentTypeId;
        }

        /// <summary>
        /// Renames the type; descriptors keep the name they were saved with.
        /// </summary>
        public async Task<bool> UpdateCommentTypeAsync(CommentTypeDTO commentType)
        {
            var type = await _context.CommentTypes.FirstOrDefaultAsync(t => t.CommentTypeId == commentType.CommentTypeId);
            if (type == null)
                return false;

            type.Name = Clean(commentType.CommentType);
            // The type's own ID is excluded from the check, so saving an unchanged name passes.
            await EnsureTypeNameFreeAsync(type.Name, type.CommentTypeId);
            await _context.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// A type named by any descriptor, active or not, is in use and is only deleted when
        /// forceDelete is set; the descriptors are left as they are.
        /// </summary>
        public async Task<bool> DeleteCommentTypeAsync(int commentTypeId, bool forceDelete)
        {
            var type = await _context.CommentTypes.FirstOrDefaultAsync(t => t.CommentTypeId == commentTypeId);
            if (type == null)
                return false;

            // Use is found by matching the name text, since descriptors store the name rather than
            // the type's ID; a forced delete leaves those descriptors naming a type that no longer
            // exists.
            var name = type.Name;
            if (!forceDelete && await _context.CommentDescriptors.AnyAsync(d => d.CommentType == name))
                return false;

            _context.CommentTypes.Remove(type);
            await _context.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// The values found in the descriptors, by filter name; CommentTypes also holds every
        /// saved comment type.
        /// </summary>
        public async Task<Dictionary<string, List<string>>> GetFilterOptionsAsync()
        {
            // Inactive descriptors contribute values too; each list is fetched in its own query.
            var years = await _context.CommentDescriptors.Select(d => d.AcademicYear).Distinct().ToListAsync();
            var terms = await _context.CommentDescriptors.Select(d => d.Term).Distinct().ToListAsync();
            var classes = await _context.CommentDescriptors.Select(d => d.Class).Distinct().ToListAsync();
            var descriptorTypes = await _context.CommentDescriptors.Select(d => d.CommentType).Distinct().ToListAsync();
            var typeNames = await _context.CommentTypes.Select(t => t.Name).ToListAsync();

            // Years are sorted as numbers before becoming strings, so 2025 comes before 2023. For
            // comment types, saved names come first in the Concat, so when "Head Teacher" and
            // "head teacher" both occur the case-insensitive Distinct keeps the saved type's
            // spelling.
            return new Dictionary<string, List<string>>
            {
                ["AcademicYears"] = years.OrderByDescending(y => y).Select(y => y.ToString()).ToList(),
                ["Terms"] = terms.OrderBy(t => t).ToList(),
                ["Classes"] = classes.OrderBy(c => c).ToList(),
                ["CommentTypes"] = typeNames.Concat(descriptorTypes)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(t => t)
                    .ToList()
            };
        }

        // ==================== BULK AND COPY ====================

        /// <summary>
        /// Adds the comments to the period's active descriptor, creating it when missing. A
        /// comment with a blank text or MinMark not below MaxMark is skipped, and the count of the
        /// added ones is returned.
        /// </summary>
        public async Task<int> BulkInsertCommentsAsync(CommentBulkInsertDTO bulkDTO)
        {
            // The transaction starts before the descriptor lookup, so a newly created descriptor
            // and its texts are committed together or not at all.
            await using var transaction = await _context.Database.BeginTransactionAsync();
            var descriptor = await FindOrCreateActiveDescriptorAsync(
                bulkDTO.AcademicYear, Clean(bulkDTO.Term), Clean(bulkDTO.Class), Clean(bulkDTO.CommentType));

            var inserted = 0;
            foreach (var comment in bulkDTO.Comments)
            {
                // A null entry, a blank text or a band like 50-50 is skipped without error and not
                // counted.
                if (comment == null || string.IsNullOrWhiteSpace(comment.CommentText) || comment.MinMark >= comment.MaxMark)
                    continue;

                _context.CommentTexts.Add(new CommentText
                {
                    CommentDescriptorId = descriptor.CommentDescriptorId,
                    Text = Clean(comment.CommentText),
                    MinMark = comment.MinMark,
                    MaxMark = comment.MaxMark
                });
                // Each comment is saved as it is added; the count rises only after its save
                // succeeds.
                await _context.SaveChangesAsync();
                inserted++;
            }

            await transaction.CommitAsync();
            return inserted;
        }

        /// <summary>
        /// Copies the active texts of the source period's active descriptor to the target
        /// period's active descriptor, created when missing. A blank target comment type means
        /// the source one. A text the target already has (same marks and text) is not copied
        /// again, so repeating a copy adds nothing. Returns the number of texts copied.
        /// </summary>
        public async Task<int> CopyCommentsBetweenPeriodsAsync(CommentCopyDTO copyDTO)
        {
            var sourceType = Clean(copyDTO.SourceCommentType);
            // The target type falls back to the already-cleaned source type when left blank.
            var targetType = string.IsNullOrWhiteSpace(copyDTO.TargetCommentType) ? sourceType : Clean(copyDTO.TargetCommentType);

            var source = await FindActiveDescriptorAsync(
                copyDTO.SourceAcademicYear, Clean(copyDTO.SourceTerm), Clean(copyDTO.SourceClass), sourceType);
            // With no active source descriptor, nothing is created and 0 is returned.
            if (source == null)
                return 0;

            var sourceTexts = await _context.CommentTexts.AsNoTracking()
                .Where(t => t.CommentDescriptorId == source.CommentDescriptorId && t.IsActive)
                .OrderBy(t => t.MinMark)
                .ToListAsync();

            // The source texts are read before the transaction; the target descriptor and the
            // copies are written inside it.
            await using var transaction = await _context.Database.BeginTransactionAsync();
            var target = await FindOrCreateActiveDescriptorAsync(
                copyDTO.TargetAcademicYear, Clean(copyDTO.TargetTerm), Clean(copyDTO.TargetClass), targetType);

            // Target texts are loaded once and not added to in the loop, so the duplicate check
            // only compares against texts the target had before this call.
            var targetTexts = await _context.CommentTexts.AsNoTracking()
                .Where(t => t.CommentDescriptorId == target.CommentDescriptorId && t.IsActive)
                .ToListAsync();

            var copied = 0;
            foreach (var sourceText in sourceTexts)
            {
                // All three values must match exactly: source "Work harder" does not match target
                // "Work harder." and is copied. Copying a period onto itself finds every text
                // already present and copies 0.
                if (targetTexts.Any(t => t.MinMark == sourceText.MinMark && t.MaxMark == sourceText.MaxMark && t.Text == sourceText.Text))
                    continue;

                _context.CommentTexts.Add(new CommentText
                {
                    CommentDescriptorId = target.CommentDescriptorId,
                    Text = sourceText.Text,
                    MinMark = sourceText.MinMark,
                    MaxMark = sourceText.MaxMark
                });
                await _context.SaveChangesAsync();
                copied++;
            }

            await transaction.CommitAsync();
            return copied;
        }

        /// <summary>
        /// All or nothing: when any entry names no active text, has a blank text or has MinMark
        /// not below MaxMark, nothing is changed and false is returned.
        /// </summary>
        public async Task<bool> BulkUpdateCommentsAsync(List<CommentTextDTO> commentTexts)
        {
            // The first loop only checks entries and the second only applies them, so a failing
            // entry returns false before any change is made; an empty list returns true.
            var updates = new List<(CommentText Text, CommentTextDTO Changes)>();
            foreach (var commentText in commentTexts)
            {
                if (commentText == null || string.IsNullOrWhiteSpace(commentText.CommentText) || commentText.MinMark >= commentText.MaxMark)
                    return false;

                // If the same ID appears twice, both entries get the same tracked instance, so the
                // later entry's values are the ones saved.
                var text = await FindActiveTextAsync(commentText.CommentTextId, tracked: true);
                if (text == null)
                    return false;

                updates.Add((text, commentText));
            }

            foreach (var (text, changes) in updates)
            {
                text.Text = Clean(changes.CommentText);
                text.MinMark = changes.MinMark;
                text.MaxMark = changes.MaxMark;
            }

            await _context.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Soft-deletes the texts, all or nothing: when any ID names no active text, nothing is
        /// deleted and false is returned.
        /// </summary>
        public async Task<bool> BulkDeleteCommentsAsync(List<int> commentTextIds)
        {
            var texts = new List<CommentText>();
            // Duplicate IDs are checked once; an empty list returns true with nothing changed.
            foreach (var commentTextId in commentTextIds.Distinct())
            {
                var text = await FindActiveTextAsync(commentTextId, tracked: true);
                if (text == null)
                    return false;

                texts.Add(text);
            }

            foreach (var text in texts)
            {
                text.IsActive = false;
            }

            await _context.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Checks the descriptor's active texts in MinMark order: a band whose MinMark is not below
        /// its MaxMark is invalid, a band starting at or below the end of an earlier one overlaps
        /// it, and a band starting more than one mark after the highest end so far leaves a gap
        /// (bands are whole marks, so 0-49 then 50-100 is continuous).
        /// </summary>
        public async Task<ValidationResultDTO> ValidateMarkRangesAsync(int commentDescriptorId)
        {
            // Throws KeyNotFoundException for an unknown descriptor; inactive descriptors are
            // validated too.
            if (!await CommentDescriptorExistsAsync(commentDescriptorId))
                throw new KeyNotFoundException($"Comment descriptor {commentDescriptorId} not found");

            // Sorting by MaxMark after MinMark puts the shorter band first when two start at the
            // same mark.
            var texts = await _context.CommentTexts.AsNoTracking()
                .Where(t => t.CommentDescriptorId == commentDescriptorId && t.IsActive)
                .OrderBy(t => t.MinMark)
                .ThenBy(t => t.MaxMark)
                .ToListAsync();

            var result = new ValidationResultDTO();
            // reach holds the valid band with the highest MaxMark seen so far; each new band is
            // compared only against it.
            CommentText? reach = null;
            foreach (var text in texts)
            {
                // An invalid band is reported and then ignored, so it is neither compared against
                // reach nor able to become reach.
                if (text.MinMark >= text.MaxMark)
                {
                    result.Errors.Add($"Invalid range {Band(text)}: minimum mark must be less than maximum mark");
                    continue;
                }

                // Overlap and gap are exclusive. With 0-49, 50-79, 75-100: 50 is 49+1, so no gap,
                // and 75 is not above 79, giving "Overlap: 50-79 and 75-100". With 0-49 then
                // 52-100, 52 exceeds 50 and gives "Gap: no comment between 49 and 52".
                if (reach != null && text.MinMark <= reach.MaxMark)
                    result.Errors.Add($"Overlap: {Band(reach)} and {Band(text)}");
                else if (reach != null && text.MinMark > reach.MaxMark + 1)
                    result.Errors.Add($"Gap: no comment between {reach.MaxMark:0.##} and {text.MinMark:0.##}");

                // reach moves only to a band that ends later, so with 0-100, 10-20, 30-40 both
                // inner bands are reported as overlapping 0-100.
                if (reach == null || text.MaxMark > reach.MaxMark)
                    reach = text;
            }

            // A descriptor with no active texts has no errors and is valid.
            result.IsValid = result.Errors.Count == 0;
            return result;
        }

        // ==================== HELPERS ====================

        private async Task<CommentText?> FindActiveTextAsync(int commentTextId, bool tracked = false)
        {
            var query = tracked ? _context.CommentTexts : _context.CommentTexts.AsNoTracking();
            return await query.FirstOrDefaultAsync(t => t.CommentTextId == commentTextId && t.IsActive);
        }

        /// <summary>
        /// Matches the already-cleaned values exactly and returns a tracked entity; if several
        /// active descriptors match, the lowest ID is used.
        /// </summary>
        private async Task<CommentDescriptor?> FindActiveDescriptorAsync(int academicYear, string term, string className, string commentType)
        {
            return await _context.CommentDescriptors
                .Where(d => d.IsActive && d.AcademicYear == academicYear && d.Term == term
                    && d.Class == className && d.CommentType == commentType)
                .OrderBy(d => d.CommentDescriptorId)
                .FirstOrDefaultAsync();
        }

        private async Task<CommentDescriptor> FindOrCreateActiveDescriptorAsync(int academicYear, string term, string className, string commentType)
        {
            var descriptor = await FindActiveDescriptorAsync(academicYear, term, className, commentType);
            if (descriptor != null)
                return descriptor;

            // IsActive defaults to true, so the new descriptor is active.
            descriptor = new CommentDescriptor
            {
                AcademicYear = academicYear,
                Term = term,
                Class = className,
                CommentType = commentType
            };
            _context.CommentDescriptors.Add(descriptor);
            // Saved at once so its generated ID is available for the texts added by the caller;
            // inside the caller's transaction this save is rolled back with the rest.
            await _context.SaveChangesAsync();
            return descriptor;
        }

        private async Task EnsureNoOtherActiveDescriptorAsync(CommentDescriptor descriptor)
        {
            var existing = await FindActiveDescriptorAsync(descriptor.AcademicYear, descriptor.Term, descriptor.Class, descriptor.CommentType);
            // The descriptor's own ID is excluded; a new descriptor still has ID 0, so any active
            // match for its period is a clash.
            if (existing != null && existing.CommentDescriptorId != descriptor.CommentDescriptorId)
                throw new InvalidOperationException(
                    $"An active comment descriptor already exists for {descriptor.AcademicYear}, {descriptor.Term}, {descriptor.Class}, {descriptor.CommentType}");
        }

        private async Task EnsureTypeNameFreeAsync(string name, int commentTypeId)
        {
            if (await _context.CommentTypes.AnyAsync(t => t.Name == name && t.CommentTypeId != commentTypeId))
                throw new InvalidOperationException($"Comment type '{name}' already exists");
        }

        private static string Clean(string? value) => (value ?? string.Empty).Trim();

        /// <summary>
        /// The 0.## format drops trailing zeros, so 49.50 to 100.00 prints as "49.5-100".
        /// </summary>
        private static string Band(CommentText text) => $"{text.MinMark:0.##}-{text.MaxMark:0.##}";

        private static CommentDescriptorDTO ToDTO(CommentDescriptor descriptor) => new()
        {
            CommentDescriptorId = descriptor.CommentDescriptorId,
            AcademicYear = descriptor.AcademicYear,
            Term = descriptor.Term,
            Class = descriptor.Class,
            CommentType = descriptor.CommentType,
            IsActive = descriptor.IsActive
        };

        /// <summary>
        /// IsActive is not copied, since the DTO has no such field.
        /// </summary>
        private static CommentTextDTO ToDTO(CommentText text) => new()
        {
            CommentTextId = text.CommentTextId,
            CommentDescriptorId = text.CommentDescriptorId,
            CommentText = text.Text,
            MinMark = text.MinMark,
            MaxMark = text.MaxMark
        };

        private static CommentTypeDTO ToDTO(CommentType type) => new()
        {
            CommentTypeId = type.CommentTypeId,
            CommentType = type.Name
        };
    }
}
