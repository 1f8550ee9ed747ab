/*
 * Entities for an API version registry. ApiVersion rows describe versions, and ApiEndpoint rows
 * record a controller action and HTTP method under a version. An endpoint names its version
 * through the ApiEndpoint.ApiVersion string, which has the same 20-character limit as
 * VersionNumber, rather than through the version's Id.
 */
using System.ComponentModel.DataAnnotations;

namespace PelnoNo.Models.Common
{
    /// <summary>
    /// A published version of the API. Status is ACTIVE, DEPRECATED or RETIRED; VersionType is
    /// MAJOR, MINOR or PATCH.
    /// </summary>
    public class ApiVersion
    {
        [Key]
        public int Id { get; set; }

        [Required]
        [MaxLength(20)]
        public string VersionNumber { get; set; } = string.Empty;

        /// <summary>
        /// New versions default to MINOR and ACTIVE unless set.
        /// </summary>
        [MaxLength(20)]
        public string VersionType { get; set; } = "MINOR";

        [MaxLength(20)]
        public string Status { get; set; } = "ACTIVE";

        public bool IsDefault { get; set; }
        public int SortOrder { get; set; }
        /// <summary>
        /// Both stay null until a date is set.
        /// </summary>
        public DateTime? DeprecatedAt { get; set; }
        public DateTime? RetiredAt { get; set; }
    }

    /// <summary>
    /// An endpoint registered for an API version.
    /// </summary>
    public class ApiEndpoint
    {
        [Key]
        public int Id { get; set; }

        [MaxLength(100)]
        public string ControllerName { get; set; } = string.Empty;

        [MaxLength(100)]
        public string ActionName { get; set; } = string.Empty;

        /// <summary>
        /// Ten characters, enough for method names such as DELETE.
        /// </summary>
        [MaxLength(10)]
        public string HttpMethod { get; set; } = string.Empty;

        [MaxLength(200)]
        public string? RouteTemplate { get; set; }

        [MaxLength(20)]
        public string ApiVersion { get; set; } = string.Empty;

        [MaxLength(100)]
        public string? FeatureKey { get; set; }

        /// <summary>
        /// Defaults to ACTIVE, like ApiVersion.Status.
        /// </summary>
        [MaxLength(20)]
        public string Status { get; set; } = "ACTIVE";

        [MaxLength(200)]
        public string? ReplacementEndpoint { get; set; }

        /// <summary>
        /// Has no default here, so an unset value is DateTime.MinValue.
        /// </summary>
        public DateTime CreatedAt { get; set; }
    }
}
