namespace PelnoNo.Helpers
{
    /// <summary>
    /// Password hashing for user accounts, with BCrypt as AdminRepository uses, so both kinds of
    /// account share one hash format in the Users table.
    /// </summary>
    public static class PasswordHelper
    {
        public static string Hash(string password) => BCrypt.Net.BCrypt.HashPassword(password);

        /// <summary>False when there is no stored hash or it does not match.</summary>
        public static bool Verify(string password, string? storedHash) =>
            !string.IsNullOrEmpty(storedHash) && BCrypt.Net.BCrypt.Verify(password, storedHash);
    }
}
