/*
 * Manages API version records and registered endpoints in the database, and resolves which version
 * a request asks for. Versions are created with a sort weight taken from their type, listed
 * highest weight first, and moved from active to deprecated or retired. Only one version is meant
 * to carry the default flag, and its version number is also kept in a static field that every
 * instance of the service shares. GetDefaultVersionAsync and SetDefaultVersionAsync fill that
 * field, deprecation and retirement clear it, and GetCurrentApiVersion falls back to it when the
 * request gives no version.
 */
using Microsoft.EntityFrameworkCore;
using PelnoNo.Data;
using PelnoNo.Models.Common;

namespace PelnoNo.Services
{
    public class ApiVersioningService : IApiVersioningService
    {
        private readonly SchoolDbContext _context;
        private readonly ILogger<ApiVersioningService> _logger;
        private readonly IHttpContextAccessor _httpContextAccessor;
        /// <summary>
        /// Static, so one value is shared by every instance in the process, even though each
        /// instance gets its own DbContext; it stays null until a default is read or set.
        /// </summary>
        private static string? _cachedDefaultVersion;

        public ApiVersioningService(
            SchoolDbContext context,
            ILogger<ApiVersioningService> logger,
            IHttpContextAccessor httpContextAccessor)
        {
            _context = context;
            _logger = logger;
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// Higher SortOrder comes first, so MAJOR versions (100) are listed before MINOR (50),
        /// PATCH (10) and untyped (0) ones.
        /// </summary>
        public async Task<List<ApiVersion>> GetAllVersionsAsync()
        {
            return await _context.ApiVersions
                .OrderByDescending(v => v.SortOrder)
                .ToListAsync();
        }

        /// <summary>
        /// Returns null for a version that exists but is DEPRECATED or RETIRED, not only for an
        /// unknown number.
        /// </summary>
        public async Task<ApiVersion?> GetActiveVersionAsync(string versionNumber)
        {
            return await _context.ApiVersions
                .FirstOrDefaultAsync(v => v.VersionNumber == versionNumber && v.Status == "ACTIVE");
        }

        public async Task<ApiVersion?> GetDefaultVersionAsync()
        {
            // Once a default number is cached, the row is looked up by that number without
            // checking IsDefault or Status again.
            if (!string.IsNullOrEmpty(_cachedDefaultVersion))
            {
                return await _context.ApiVersions
                    .FirstOrDefaultAsync(v => v.VersionNumber == _cachedDefaultVersion);
            }

            // Only on a cache miss is the IsDefault flag queried; a null result leaves the cache
            // empty, so the next call queries again.
            var version = await _context.ApiVersions.FirstOrDefaultAsync(v => v.IsDefault);
            if (version != null)
            {
                _cachedDefaultVersion = version.VersionNumber;
            }
            return version;
        }

        public async Task<ApiVersion> CreateVersionAsync(ApiVersion version)
        {
            var exists = await _context.ApiVersions.FirstOrDefaultAsync(v => v.VersionNumber == version.VersionNumber);
            if (exists != null)
            {
                throw new InvalidOperationException($"API version '{version.VersionNumber}' already exists");
            }

            // Any VersionType other than the three known strings, including null, gets 0; for
            // example, "MINOR" gives 50 and sorts below every "MAJOR".
            version.SortOrder = version.VersionType switch
            {
                "MAJOR" => 100,
                "MINOR" => 50,
                "PATCH" => 10,
                _ => 0
            };

            _context.ApiVersions.Add(version);
            await _context.SaveChangesAsync();

            _logger.LogInformation("Created API version: {VersionNumber} ({VersionType})",
                version.VersionNumber, version.VersionType);

            return version;
        }

        public async Task<ApiVersion> DeprecateVersionAsync(string versionNumber)
        {
            var version = await _context.ApiVersions.FirstOrDefaultAsync(v => v.VersionNumber == versionNumber);
            if (version == null)
            {
                throw new KeyNotFoundException($"API version '{versionNumber}' not found");
            }

            // The version stays in the table and can still be fetched by number, but
            // GetActiveVersionAsync no longer returns it.
            version.Status = "DEPRECATED";
            version.DeprecatedAt = DateTime.UtcNow;

            // A deprecated version loses its default role, which leaves no default until
            // SetDefaultVersionAsync is called again.
            if (version.IsDefault)
            {
                version.IsDefault = false;
                _cachedDefaultVersion = null;
            }

            await _context.SaveChangesAsync();

            _logger.LogWarning("Deprecated API version: {VersionNumber}", versionNumber);
            return version;
        }

        public async Task<ApiVersion> RetireVersionAsync(string versionNumber)
        {
            var version = await _context.ApiVersions.FirstOrDefaultAsync(v => v.VersionNumber == versionNumber);
            if (version == null)
            {
                throw new KeyNotFoundException($"API version '{versionNumber}' not found");
            }

            version.Status = "RETIRED";
            version.RetiredAt = DateTime.UtcNow;
            // Unlike deprecation, the flag and the shared cache are cleared whether or not this
            // version was the default.
            version.IsDefault = false;
            _cachedDefaultVersion = null;

            await _context.SaveChangesAsync();

            _logger.LogWarning("Retired API version: {VersionNumber}", versionNumber);
            return version;
        }

        public async Task SetDefaultVersionAsync(string versionNumber)
        {
            // The old default is unflagged before the new one is looked up; if the number is
            // unknown, the exception is thrown before SaveChangesAsync, so this call saves neither
            // change.
            var currentDefault = await _context.ApiVersions.FirstOrDefaultAsync(v => v.IsDefault);
            if (currentDefault != null)
            {
                currentDefault.IsDefault = false;
            }

            var newDefault = await _context.ApiVersions.FirstOrDefaultAsync(v => v.VersionNumber == versionNumber);
            if (newDefault == null)
            {
                throw new KeyNotFoundException($"API version '{versionNumber}' not found");
            }

            newDefault.IsDefault = true;
            _cachedDefaultVersion = newDefault.VersionNumber;

            await _context.SaveChangesAsync();

            _logger.LogInformation("Set default API version to: {VersionNumber}", versionNumber);
        }

        public async Task<List<ApiEndpoint>> GetEndpointsForVersionAsync(string? versionNumber)
        {
            var query = _context.ApiEndpoints.AsQueryable();

            // A null or empty version number returns the endpoints of every version.
            if (!string.IsNullOrEmpty(versionNumber))
            {
                query = query.Where(e => e.ApiVersion == versionNumber);
            }

            return await query
                .OrderBy(e => e.ControllerName)
                .ThenBy(e => e.ActionName)
                .ToListAsync();
        }

        public async Task RegisterEndpointAsync(ApiEndpoint endpoint)
        {
            // The timestamp is set on the incoming object, so it is stored only when that object
            // is added as a new row.
            endpoint.CreatedAt = DateTime.UtcNow;

            // Controller, action and HTTP method together identify an endpoint; a match is updated
            // in place rather than duplicated.
            var existing = await _context.ApiEndpoints.FirstOrDefaultAsync(e =>
                e.ControllerName == endpoint.ControllerName &&
                e.ActionName == endpoint.ActionName &&
                e.HttpMethod == endpoint.HttpMethod);

            if (existing != null)
            {
                // Only these four fields are copied, so an existing row keeps its CreatedAt and
                // RouteTemplate.
                existing.ApiVersion = endpoint.ApiVersion;
                existing.FeatureKey = endpoint.FeatureKey;
                existing.Status = endpoint.Status;
                existing.ReplacementEndpoint = endpoint.ReplacementEndpoint;
            }
            else
            {
                _context.ApiEndpoints.Add(endpoint);
            }

            await _context.SaveChangesAsync();
            _logger.LogInformation("Registered endpoint: {Method} {Route}",
                endpoint.HttpMethod, endpoint.RouteTemplate);
        }

        public string GetCurrentApiVersion()
        {
            var context = _httpContextAccessor.HttpContext;

            // With no current HTTP request, as in background work, the cached default or "v1" is
            // used.
            if (context == null)
            {
                return _cachedDefaultVersion ?? "v1";
            }

            // An X-API-Version header takes priority over any version in the path.
            var headerVersion = context.Request.Headers["X-API-Version"].FirstOrDefault();
            if (!string.IsNullOrEmpty(headerVersion))
            {
                return headerVersion;
            }

            var path = context.Request.Path.Value ?? "";
            if (path.StartsWith("/api/v"))
            {
                // For "/api/v2/students", Split('/') gives "", "api", "v2", "students", so index 2
                // yields "v2".
                return path.Split('/')[2];
            }

            return _cachedDefaultVersion ?? "v1";
        }
    }
}
