/*
 * Reports application health in three forms: a full report of every registered health check, a
 * liveness probe that runs no checks, and a readiness probe. Get and Ready both run the checks
 * through HealthCheckService but map the overall status differently. Get returns 200 for Healthy
 * or Degraded, and Ready only for Healthy.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace PelviFen.API.Controllers;

[ApiController]
[Route("api/[controller]")]
public class HealthController : ControllerBase
{
    private readonly HealthCheckService _healthCheckService;
    private readonly ILogger<HealthController> _logger;

    public HealthController(
        HealthCheckService healthCheckService,
        ILogger<HealthController> logger)
    {
        _healthCheckService = healthCheckService;
        _logger = logger;
    }

    [HttpGet]
    [ProducesResponseType(typeof(HealthReport), 200)]
    public async Task<IActionResult> Get()
    {
        var report = await _healthCheckService.CheckHealthAsync();

        // Each entry carries its check's name, status, duration in milliseconds, description, data
        // and the exception message if there is one.
        var result = new
        {
            status = report.Status.ToString(),
            totalDuration = report.TotalDuration.TotalMilliseconds,
            timestamp = DateTime.UtcNow,
            checks = report.Entries.Select(e => new
            {
                name = e.Key,
                status = e.Value.Status.ToString(),
                duration = e.Value.Duration.TotalMilliseconds,
                description = e.Value.Description,
                data = e.Value.Data,
                exception = e.Value.Exception?.Message
            })
        };

        // Degraded still answers 200, so a partly failing dependency does not fail this endpoint;
        // only Unhealthy maps to 503.
        var statusCode = report.Status == HealthStatus.Healthy ? 200 :
                        report.Status == HealthStatus.Degraded ? 200 : 503;

        return StatusCode(statusCode, result);
    }

    /// <summary>
    /// Touches no dependency, so it answers 200 whenever the process can serve requests.
    /// </summary>
    [HttpGet("live")]
    public IActionResult Live()
    {
        // Simple liveness check - just returns 200 if API is running
        return Ok(new { status = "alive", timestamp = DateTime.UtcNow });
    }

    [HttpGet("ready")]
    public async Task<IActionResult> Ready()
    {
        // Readiness check - checks if all dependencies are ready
        var report = await _healthCheckService.CheckHealthAsync();

        // Stricter than Get: a Degraded report counts as not ready and gets 503.
        if (report.Status == HealthStatus.Healthy)
        {
            return Ok(new { status = "ready", timestamp = DateTime.UtcNow });
        }

        return StatusCode(503, new { status = "not ready", timestamp = DateTime.UtcNow });
    }
}
