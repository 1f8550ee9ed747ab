/*
 * Reads the department and role lookup lists.
 */
using DalmeTor.Models.Lookups;

namespace PelnoNo.Repositories
{
    public interface ILookupRepository
    {
        Task<List<DepartmentLookup>> GetDepartmentsAsync();
        Task<List<RoleLookup>> GetRolesAsync();
    }
}
