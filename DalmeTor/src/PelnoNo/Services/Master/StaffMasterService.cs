/*
 * Reads and writes staff members and their subject allocations through SchoolDbContext with Entity
 * Framework Core. Optional text filters are trimmed and compared exactly, rows are ordered in the
 * query and mapped to DTOs in memory, and every allocation read goes through one join that adds
 * the staff number and name. Upserts check input with Require and normalize optional text with
 * Clean before saving. A new staff member is saved twice: once to get its identity, then with the
 * number built from it.
 */
using Microsoft.EntityFrameworkCore;
using PelnoNo.Data;
using PelnoNo.DTOs.Master;
using PelnoNo.Models.Master;

namespace PelnoNo.Services.Master
{
    /// <summary>
    /// Staff members and their subject allocations, over the Staff and SubjectAllocations tables.
    /// Invalid input throws ArgumentException, which StaffController answers with 400.
    /// </summary>
    public class StaffMasterService : IStaffMasterService
    {
        private readonly SchoolDbContext _context;
        private readonly ILogger<StaffMasterService> _logger;

        public StaffMasterService(SchoolDbContext context, ILogger<StaffMasterService> logger)
        {
            _context = context;
            _logger = logger;
        }

        public async Task<IEnumerable<StaffDTO>> GetStaffAsync(string? department, string? designation, string? status, string? search)
        {
            // Each non-blank filter adds a Where to the same query, so the filters combine with
            // AND; a null or whitespace filter adds nothing, and with no filters every staff
            // member is returned.
            var query = _context.Staff.AsQueryable();

            if (!string.IsNullOrWhiteSpace(department))
            {
                // The trimmed value is captured in a local, so ' Science ' matches Department
                // 'Science'; the comparison is plain equality, so case sensitivity is left to the
                // database.
                var value = department.Trim();
                query = query.Where(s => s.Department == value);
            }
            if (!string.IsNullOrWhiteSpace(designation))
            {
                var value = designation.Trim();
                query = query.Where(s => s.Designation == value);
            }
            if (!string.IsNullOrWhiteSpace(status))
            {
                var value = status.Trim();
                query = query.Where(s => s.Status == value);
            }
            // The search matches part of the staff number, first name or last name.
            if (!string.IsNullOrWhiteSpace(search))
            {
                var value = search.Trim();
                query = query.Where(s => s.StaffNumber.Contains(value) || s.FirstName.Contains(value) || s.LastName.Contains(value));
            }

            // Sorting runs in the database, but ToDto is a plain C# method, so mapping happens
            // only after ToListAsync has loaded the rows.
            var staff = await query.OrderBy(s => s.LastName).ThenBy(s => s.FirstName).ToListAsync();
            return staff.Select(ToDto).ToList();
        }

        public async Task<StaffDTO?> GetStaffByIdAsync(int id)
        {
            var staff = await _context.Staff.FirstOrDefaultAsync(s => s.StaffId == id);
            return staff == null ? null : ToDto(staff);
        }

        public async Task<IEnumerable<StaffLookupDTO>> GetStaffLookupAsync()
        {
            // Only rows whose Status is exactly 'Active' are offered, in the same order as
            // GetStaffAsync.
            var staff = await _context.Staff
                .Where(s => s.Status == "Active")
                .OrderBy(s => s.LastName).ThenBy(s => s.FirstName)
                .ToListAsync();

            // FullName is the first name, one space, then the last name.
            return staff.Select(s => new StaffLookupDTO
            {
                StaffId = s.StaffId,
                StaffNumber = s.StaffNumber,
                FullName = $"{s.FirstName} {s.LastName}"
            }).ToList();
        }

        /// <summary>
        /// A blank StaffNumber creates a staff member and assigns STF + the zero-padded StaffId; a
        /// StaffNumber updates the staff member holding it (ArgumentException when none does). A
        /// blank Status leaves the current one (Active for a new staff member).
        /// </summary>
        public async Task<StaffDTO> UpsertStaffAsync(StaffCreateDTO dto)
        {
            // Validation runs before anything is added to the context, so a blank name leaves no
            // half-made staff member tracked.
            Require(dto.FirstName, "FirstName");
            Require(dto.LastName, "LastName");

            Staff staff;
            if (string.IsNullOrWhiteSpace(dto.StaffNumber))
            {
                staff = new Staff();
                // The new entity is tracked at once, and the field assignments below are picked up
                // by the same SaveChangesAsync call.
                _context.Staff.Add(staff);
            }
            else
            {
                // The number is trimmed before the exact lookup, so ' STF0007 ' finds STF0007.
                var number = dto.StaffNumber.Trim();
                staff = await _context.Staff.FirstOrDefaultAsync(s => s.StaffNumber == number)
                    ?? throw new ArgumentException($"Staff number {number} not found");
            }

            staff.FirstName = dto.FirstName.Trim();
            staff.LastName = dto.LastName.Trim();
            // Clean turns a blank Department or Designation into null, so an update that leaves
            // them out clears the stored values.
            staff.Department = Clean(dto.Department);
            staff.Designation = Clean(dto.Designation);
            staff.Status = Clean(dto.Status) ?? staff.Status;
            // This first save inserts a new row and lets the database assign StaffId, which the
            // number below needs.
            await _context.SaveChangesAsync();

            // The number is taken from the identity the insert assigned.
            if (staff.StaffNumber.Length == 0)
            {
                // D4 pads to at least four digits: StaffId 7 gives STF0007 and StaffId 12345 gives
                // STF12345. The second save writes the number.
                staff.StaffNumber = $"STF{staff.StaffId:D4}";
                await _context.SaveChangesAsync();
                _logger.LogInformation("Created staff {StaffNumber} (ID {StaffId})", staff.StaffNumber, staff.StaffId);
            }

            return ToDto(staff);
        }

        /// <summary>
        /// The staff member's subject allocations go with it (ON DELETE CASCADE in the table).
        /// </summary>
        public async Task<bool> DeleteStaffAsync(int id)
        {
            var staff = await _context.Staff.FirstOrDefaultAsync(s => s.StaffId == id);
            if (staff == null)
            {
                // An unknown ID returns false without any further database work.
                return false;
            }

            _context.Staff.Remove(staff);
            await _context.SaveChangesAsync();
            // The removed entity is still in memory, so its StaffNumber can be logged after the
            // save.
            _logger.LogInformation("Deleted staff {StaffNumber} (ID {StaffId})", staff.StaffNumber, id);
            return true;
        }

        public async Task<IEnumerable<SubjectAllocationDTO>> GetSubjectAllocationsAsync(SubjectAllocationFilterDTO filter)
        {
            var query = _context.SubjectAllocations.AsQueryable();

            if (!string.IsNullOrWhiteSpace(filter.AcademicYear))
            {
                var value = filter.AcademicYear.Trim();
                query = query.Where(a => a.AcademicYear == value);
            }
            if (!string.IsNullOrWhiteSpace(filter.Term))
            {
                var value = filter.Term.Trim();
                query = query.Where(a => a.Term == value);
            }
            if (!string.IsNullOrWhiteSpace(filter.Class))
            {
                var value = filter.Class.Trim();
                query = query.Where(a => a.Class == value);
            }
            if (!string.IsNullOrWhiteSpace(filter.Stream))
            {
                var value = filter.Stream.Trim();
                query = query.Where(a => a.Stream == value);
            }
            if (!string.IsNullOrWhiteSpace(filter.Category))
            {
                var value = filter.Category.Trim();
                query = query.Where(a => a.Category == value);
            }
            if (!string.IsNullOrWhiteSpace(filter.SubjectCode))
            {
                var value = filter.SubjectCode.Trim();
                query = query.Where(a => a.SubjectCode == value);
            }
            // StaffId is filtered whenever it has a value, 0 included, unlike AllocationId in the
            // upsert, where 0 or less means a new allocation.
            if (filter.StaffId.HasValue)
            {
                var value = filter.StaffId.Value;
                query = query.Where(a => a.StaffId == value);
            }

            return await ToDtosAsync(query);
        }

        public async Task<SubjectAllocationDTO?> GetSubjectAllocationByIdAsync(int id)
        {
            // Going through ToDtosAsync gives the single result its staff number and name; no row,
            // or no staff row for the join, yields null.
            var allocations = await ToDtosAsync(_context.SubjectAllocations.Where(a => a.AllocationId == id));
            return allocations.FirstOrDefault();
        }

        /// <summary>
        /// No AllocationId (or 0 or less) creates, otherwise the allocation with that ID is updated
        /// (ArgumentException when there is none). The staff member must exist.
        /// </summary>
        public async Task<SubjectAllocationDTO> UpsertSubjectAllocationAsync(SubjectAllocationCreateDTO dto)
        {
            Require(dto.SubjectCode, "SubjectCode");
            Require(dto.AcademicYear, "AcademicYear");
            Require(dto.Term, "Term");
            Require(dto.Class, "Class");

            // This check runs before the allocation is created or loaded, so an unknown staff ID
            // neither tracks a new entity nor changes an existing one.
            if (!await _context.Staff.AnyAsync(s => s.StaffId == dto.StaffId))
            {
                throw new ArgumentException($"Staff with ID {dto.StaffId} not found");
            }

            SubjectAllocation allocation;
            if (dto.AllocationId == null || dto.AllocationId.Value <= 0)
            {
                allocation = new SubjectAllocation();
                _context.SubjectAllocations.Add(allocation);
            }
            else
            {
                var id = dto.AllocationId.Value;
                allocation = await _context.SubjectAllocations.FirstOrDefaultAsync(a => a.AllocationId == id)
                    ?? throw new ArgumentException($"Subject allocation with ID {id} not found");
            }

            // On update every field is overwritten. For example, AllocationId 12 loads allocation
            // 12 and all values below replace its own, and a blank Stream or Category clears the
            // stored one.
            allocation.StaffId = dto.StaffId;
            allocation.SubjectCode = dto.SubjectCode.Trim();
            allocation.AcademicYear = dto.AcademicYear.Trim();
            allocation.Term = dto.Term.Trim();
            allocation.Class = dto.Class.Trim();
            allocation.Stream = Clean(dto.Stream);
            allocation.Category = Clean(dto.Category);
            await _context.SaveChangesAsync();

            // The saved allocation is read back through the join to fill the DTO; the staff check
            // above is what lets the null-forgiving operator assume a row.
            return (await GetSubjectAllocationByIdAsync(allocation.AllocationId))!;
        }

        public async Task<bool> DeleteSubjectAllocationAsync(int id)
        {
            var allocation = await _context.SubjectAllocations.FirstOrDefaultAsync(a => a.AllocationId == id);
            if (allocation == null)
            {
                // Returns false for an unknown ID and true once the row is removed.
                return false;
            }

            _context.SubjectAllocations.Remove(allocation);
            await _context.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Joins the allocations to their staff members for the staff number and name, ordered by
        /// year, term, class, stream and subject.
        /// </summary>
        private async Task<List<SubjectAllocationDTO>> ToDtosAsync(IQueryable<SubjectAllocation> allocations)
        {
            // The inner join drops allocations with no matching staff row. The query passed in may
            // already carry filters, and this adds the join and order before the database runs it.
            var rows = await (from a in allocations
                              join s in _context.Staff on a.StaffId equals s.StaffId
                              orderby a.AcademicYear, a.Term, a.Class, a.Stream, a.SubjectCode
                              select new { Allocation = a, s.StaffNumber, s.FirstName, s.LastName })
                             .ToListAsync();

            // Mapping runs in memory after ToListAsync, so StaffName is built in C# as the first
            // name, a space, then the last name.
            return rows.Select(r => new SubjectAllocationDTO
            {
                AllocationId = r.Allocation.AllocationId,
                StaffId = r.Allocation.StaffId,
                StaffNumber = r.StaffNumber,
                StaffName = $"{r.FirstName} {r.LastName}",
                SubjectCode = r.Allocation.SubjectCode,
                AcademicYear = r.Allocation.AcademicYear,
                Term = r.Allocation.Term,
                Class = r.Allocation.Class,
                Stream = r.Allocation.Stream,
                Category = r.Allocation.Category
            }).ToList();
        }

        private static StaffDTO ToDto(Staff staff) => new()
        {
            StaffId = staff.StaffId,
            StaffNumber = staff.StaffNumber,
            FirstName = staff.FirstName,
            LastName = staff.LastName,
            Department = staff.Department,
            Designation = staff.Designation,
            Status = staff.Status
        };

        /// <summary>
        /// Null, empty and whitespace-only values all throw; for example, Require(' ', "Term")
        /// throws 'Term is required'.
        /// </summary>
        private static void Require(string? value, string name)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException($"{name} is required");
            }
        }

        /// <summary>
        /// Returns null for blank input and trimmed text otherwise: ' Science ' becomes 'Science',
        /// and '   ' becomes null.
        /// </summary>
        private static string? Clean(string? value) =>
            string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
