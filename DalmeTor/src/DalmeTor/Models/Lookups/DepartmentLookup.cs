/*
 * Id-and-name pair for a department, with no attributes or behavior.
 */
namespace DalmeTor.Models.Lookups
{
    public class DepartmentLookup
    {
        public int Id { get; set; }
        public string Department { get; set; }
    }
}
