/*
 * Declares the version registry: versions are listed, created, deprecated, retired or made default
 * by version number, and endpoints are registered and listed per version. Two lookups may return
 * null, and GetCurrentApiVersion alone is synchronous.
 */
using PelnoNo.Models.Common;

namespace PelnoNo.Services
{
    public interface IApiVersioningService
    {
        Task<List<ApiVersion>> GetAllVersionsAsync();
        Task<ApiVersion?> GetActiveVersionAsync(string versionNumber);
        Task<ApiVersion?> GetDefaultVersionAsync();
        Task<ApiVersion> CreateVersionAsync(ApiVersion version);
        Task<ApiVersion> DeprecateVersionAsync(string versionNumber);
        Task<ApiVersion> RetireVersionAsync(string versionNumber);
        Task SetDefaultVersionAsync(string versionNumber);
        Task<List<ApiEndpoint>> GetEndpointsForVersionAsync(string? versionNumber);
        Task RegisterEndpointAsync(ApiEndpoint endpoint);
        string GetCurrentApiVersion();
    }
}
