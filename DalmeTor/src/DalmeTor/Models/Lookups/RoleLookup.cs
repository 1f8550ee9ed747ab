/*
 * Id-and-name pair for a role, with no attributes or behavior.
 */
namespace DalmeTor.Models.Lookups
{
    public class RoleLookup
    {
        public int Id { get; set; }
        public string Role { get; set; }
    }
}
