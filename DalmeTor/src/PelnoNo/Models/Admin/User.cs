namespace PelnoNo.Models.Admin
{
    /// <summary>
    /// A user account. Status is PENDING until an administrator approves it (ACTIVE).
    /// </summary>
    public class User
    {
        public int Id { get; set; }
        public string? Username { get; set; }
        public string? FullName { get; set; }
        public string? Email { get; set; }
        public string? PasswordHash { get; set; }
        public string? Role { get; set; }
        public string? Department { get; set; }
        public string? Status { get; set; }
        public bool IsActive { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public DateTime? LastLogin { get; set; }
    }
}
