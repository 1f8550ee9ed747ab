/*
 * Exposes HTTP endpoints under api/ApiVersions for listing, reading, creating and changing the
 * lifecycle of API version records. Each action passes the request to the injected versioning
 * service and turns its result or exception into a status code. Reads return 200 with the service
 * result, or 404 where the service returns null. State changes rely on the service throwing
 * KeyNotFoundException for an unknown version (404) or InvalidOperationException on create (400).
 * Any other exception is logged and answered with a 500 whose body carries the exception message.
 */
using Microsoft.AspNetCore.Mvc;
using PelnoNo.Services;
using PelnoNo.Models.Common;

namespace PelnoNo.Controllers;

/// <summary>
/// Manages API versioning
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Produces("application/json")]
public class ApiVersionsController : ControllerBase
{
    /// <summary>
    /// All version data comes from this service. The controller keeps no state of its own beyond
    /// the two injected dependencies and only maps the service's outcomes to responses.
    /// </summary>
    private readonly IApiVersioningService _versioningService;
    private readonly ILogger<ApiVersionsController> _logger;

    public ApiVersionsController(
        IApiVersioningService versioningService,
        ILogger<ApiVersionsController> logger)
    {
        _versioningService = versioningService;
        _logger = logger;
    }

    /// <summary>
    /// Get all API versions
    /// </summary>
    [HttpGet]
    [ProducesResponseType(typeof(List<ApiVersion>), 200)]
    public async Task<IActionResult> GetAll()
    {
        try
        {
            // The list is returned as-is, so an empty list yields 200 with an empty JSON array
            // rather than 404.
            var versions = await _versioningService.GetAllVersionsAsync();
            return Ok(versions);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get API versions");
            // ex.Message is placed in the response body, so the client sees the raw exception text
            // alongside the fixed message.
            return StatusCode(500, new { message = "Failed to get API versions", error = ex.Message });
        }
    }

    /// <summary>
    /// Get default API version
    /// </summary>
    [HttpGet("default")]
    [ProducesResponseType(typeof(ApiVersion), 200)]
    public async Task<IActionResult> GetDefault()
    {
        try
        {
            // In attribute routing the literal "default" segment outranks the {versionNumber}
            // template, so GET api/ApiVersions/default reaches this action and not Get with
            // versionNumber "default".
            var version = await _versioningService.GetDefaultVersionAsync();
            // A null from the service means no version is marked default, which is reported as 404
            // rather than 200 with an empty body.
            if (version == null)
            {
                return NotFound(new { message = "No default API version set" });
            }
            return Ok(version);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get default API version");
            return StatusCode(500, new { message = "Failed to get default API version", error = ex.Message });
        }
    }

    /// <summary>
    /// Get specific API version
    /// </summary>
    [HttpGet("{versionNumber}")]
    [ProducesResponseType(typeof(ApiVersion), 200)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> Get(string versionNumber)
    {
        try
        {
            // Only active versions are looked up, so a version that exists but is inactive gets
            // the same 404 as an unknown one.
            var version = await _versioningService.GetActiveVersionAsync(versionNumber);
            if (version == null)
            {
                return NotFound(new { message = $"API version '{versionNumber}' not found or inactive" });
            }
            return Ok(version);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get API version: {VersionNumber}", versionNumber);
            return StatusCode(500, new { message = "Failed to get API version", error = ex.Message });
        }
    }

    /// <summary>
    /// Create new API version
    /// </summary>
    [HttpPost]
    [ProducesResponseType(typeof(ApiVersion), 201)]
    [ProducesResponseType(400)]
    public async Task<IActionResult> Create([FromBody] ApiVersion version)
    {
        // A binding or validation failure on the body is answered with 400 carrying the
        // model-state errors, and the service is not called.
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        try
        {
            var result = await _versioningService.CreateVersionAsync(version);
            // The Location header is built from the Get action's route using the VersionNumber of
            // the returned record. For example, a result with VersionNumber "v3" gives
            // api/ApiVersions/v3, and the created record is the response body.
            return CreatedAtAction(nameof(Get), new { versionNumber = result.VersionNumber }, result);
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException from the service is treated as a client error and
            // returned as 400 without logging. This catch must stay above the general one, because
            // C# rejects a catch for a derived type placed after its base type.
            return BadRequest(new { message = ex.Message });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create API version");
            return StatusCode(500, new { message = "Failed to create API version", error = ex.Message });
        }
    }

    /// <summary>
    /// Deprecate API version
    /// </summary>
    [HttpPost("{versionNumber}/deprecate")]
    [ProducesResponseType(typeof(ApiVersion), 200)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> Deprecate(string versionNumber)
    {
        try
        {
            var result = await _versioningService.DeprecateVersionAsync(versionNumber);
            return Ok(result);
        }
        catch (KeyNotFoundException ex)
        {
            // KeyNotFoundException from the service signals an unknown version number and becomes
            // 404 with its message. Only this exception type maps to 404; any other falls through
            // to the logged 500.
            return NotFound(new { message = ex.Message });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to deprecate API version: {VersionNumber}", versionNumber);
            return StatusCode(500, new { message = "Failed to deprecate API version", error = ex.Message });
        }
    }

    /// <summary>
    /// Retire API version
    /// </summary>
    [HttpPost("{versionNumber}/retire")]
    [ProducesResponseType(typeof(ApiVersion), 200)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> Retire(string versionNumber)
    {
        try
        {
            // Same mapping as Deprecate: the returned record is sent back with 200, and an unknown
            // version gives 404 through KeyNotFoundException.
            var result = await _versioningService.RetireVersionAsync(versionNumber);
            return Ok(result);
        }
        catch (KeyNotFoundException ex)
        {
            return NotFound(new { message = ex.Message });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to retire API version: {VersionNumber}", versionNumber);
            return StatusCode(500, new { message = "Failed to retire API version", error = ex.Message });
        }
    }

    /// <summary>
    /// Set default API version
    /// </summary>
    [HttpPost("{versionNumber}/set-default")]
    [ProducesResponseType(200)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> SetDefault(string versionNumber)
    {
        try
        {
            await _versioningService.SetDefaultVersionAsync(versionNumber);
            // The response carries only a confirmation message echoing the requested version
            // number, not the updated record.
            return Ok(new { message = $"API version '{versionNumber}' is now the default" });
        }
        catch (KeyNotFoundException ex)
        {
            return NotFound(new { message = ex.Message });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to set default API version: {VersionNumber}", versionNumber);
            return StatusCode(500, new { message = "Failed to set default API version", error = ex.Message });
        }
    }

    /// <summary>
    /// Get endpoints for specific version
    /// </summary>
    [HttpGet("{versionNumber}/endpoints")]
    [ProducesResponseType(typeof(List<ApiEndpoint>), 200)]
    public async Task<IActionResult> GetEndpoints(string versionNumber)
    {
        try
        {
            // There is no not-found branch here, so an unknown version number produces 200 with
            // whatever the service returns, or 500 if it throws.
            var endpoints = await _versioningService.GetEndpointsForVersionAsync(versionNumber);
            return Ok(endpoints);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get endpoints for version: {VersionNumber}", versionNumber);
            return StatusCode(500, new { message = "Failed to get endpoints", error = ex.Message });
        }
    }

    /// <summary>
    /// Get current active API version
    /// </summary>
    [HttpGet("current")]
    [ProducesResponseType(typeof(object), 200)]
    public IActionResult GetCurrent()
    {
        try
        {
            // Unlike the other actions, this one is synchronous. The supportedVersions array is
            // fixed in code and does not come from the stored versions listed by GetAll. The
            // timestamp is the server's UTC time when the response is built.
            var currentVersion = _versioningService.GetCurrentApiVersion();
            return Ok(new 
            { 
                currentVersion,
                timestamp = DateTime.UtcNow,
                supportedVersions = new[] { "v1", "v2" }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get current API info");
            return StatusCode(500, new { message = "Failed to get current API info", error = ex.Message });
        }
    }
}
