/*
 * Request and response shapes for logging in, registering, and reading rows of the Users table.
 * LoginRequest and RegisterRequest carry a plain password. Neither LoginResponse nor UserDTO has a
 * password field, so these response shapes never return one.
 */
namespace PelnoNo.DTOs.Users
{
    public class LoginRequest
    {
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
    }

    public class LoginResponse
    {
        /// <summary>
        /// Success carries the outcome. The other fields are nullable and may stay unset.
        /// </summary>
        public bool Success { get; set; }
        public string? Message { get; set; }
        public string? Username { get; set; }
        public string? Department { get; set; }
        public string? Role { get; set; }
    }

    public class RegisterRequest
    {
        public string Department { get; set; } = string.Empty;
        /// <summary>
        /// Section is the only optional field of a registration.
        /// </summary>
        public string? Section { get; set; }
        public string Role { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Telephone { get; set; } = string.Empty;
    }

    /// <summary>
    /// A row of the Users table as the account screens read it.
    /// </summary>
    public class UserDTO
    {
        public int Id { get; set; }
        public string? Department { get; set; }
        public string? Section { get; set; }
        public string? Role { get; set; }
        public string? Username { get; set; }
        public string? Status { get; set; }
        /// <summary>
        /// Non-nullable, so an unset value reads as DateTime.MinValue rather than null.
        /// </summary>
        public DateTime DateTime { get; set; }
        public string? Email { get; set; }
        public string? Telephone { get; set; }
    }
}
