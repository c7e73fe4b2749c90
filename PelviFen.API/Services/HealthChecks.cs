/*
 * Two health checks for the ASP.NET Core health-check system report whether a payment gateway can
 * be reached and how much space is free on the root drive. Each check turns its outcome into
 * Healthy, Degraded or Unhealthy. Each also catches its own exceptions and returns them as
 * Unhealthy results instead of throwing. The gateway check looks up its URL in configuration on
 * every run, while the disk check keeps only a free-space threshold set when it is constructed.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Configuration;
using System.Net.Http;
using System.IO;

namespace PelviFen.API.Services
{
    public class PaymentGatewayHealthCheck : IHealthCheck
    {
        private readonly HttpClient _httpClient;
        private readonly IConfiguration _configuration;

        public PaymentGatewayHealthCheck(HttpClient httpClient, IConfiguration configuration)
        {
            _httpClient = httpClient;
            _configuration = configuration;
        }

        public async Task<HealthCheckResult> CheckHealthAsync(
            HealthCheckContext context, 
            CancellationToken cancellationToken = default)
        {
            try
            {
                // The URL is read from the PayNoi:BaseUrl setting on each run rather than being
                // cached in a field.
                var response = await _httpClient.GetAsync(
                    _configuration["PayNoi:BaseUrl"], 
                    cancellationToken);

                // A 405 response still shows the gateway answered, so it counts the same as
                // success. Any other status gives Degraded, and exceptions such as timeouts or
                // connection failures reach the catch and give Unhealthy.
                if (response.IsSuccessStatusCode || 
                    response.StatusCode == System.Net.HttpStatusCode.MethodNotAllowed)
                {
                    return HealthCheckResult.Healthy("Payment gateway is reachable");
                }

                return HealthCheckResult.Degraded(
                    $"Payment gateway returned {response.StatusCode}");
            }
            catch (Exception ex)
            {
                return HealthCheckResult.Unhealthy(
                    "Payment gateway check failed", ex);
            }
        }
    }

    public class DiskSpaceHealthCheck : IHealthCheck
    {
        /// <summary>
        /// Free-space floor in megabytes; dropping below it is Unhealthy no matter what the used
        /// percentage is.
        /// </summary>
        private readonly long _minimumFreeMegabytes;

        public DiskSpaceHealthCheck(long minimumFreeMegabytes = 1000)
        {
            _minimumFreeMegabytes = minimumFreeMegabytes;
        }

        public Task<HealthCheckResult> CheckHealthAsync(
            HealthCheckContext context,
            CancellationToken cancellationToken = default)
        {
            try
            {
                var drive = new DriveInfo("/");
                // Integer division truncates to whole megabytes, so 1,572,864,000 bytes becomes
                // 1500 MB.
                var freeSpaceMB = drive.AvailableFreeSpace / 1024 / 1024;
                var totalSpaceMB = drive.TotalSize / 1024 / 1024;
                // Multiplying by 100.0 forces floating-point math, so a drive with 500000 MB total
                // and 40000 MB free gives 92.0.
                var usedPercentage = ((totalSpaceMB - freeSpaceMB) * 100.0) / totalSpaceMB;

                var data = new Dictionary<string, object>
                {
                    { "FreeSpaceMB", freeSpaceMB },
                    { "TotalSpaceMB", totalSpaceMB },
                    { "UsedPercentage", Math.Round(usedPercentage, 2) }
                };

                // The absolute floor is tested before the percentage. With the default 1000 MB, a
                // drive with 800 MB free is Unhealthy even though it is also over 90% used. The
                // data dictionary is attached to every result except the exception path.
                if (freeSpaceMB < _minimumFreeMegabytes)
                {
                    return Task.FromResult(HealthCheckResult.Unhealthy(
                        $"Insufficient disk space. Only {freeSpaceMB}MB free", 
                        null, 
                        data));
                }

                // This is reached only when free space meets the floor; the 500000/40000 MB
                // example passes the 1000 MB floor and, at 92% used, returns Degraded.
                if (usedPercentage > 90)
                {
                    return Task.FromResult(HealthCheckResult.Degraded(
                        $"Disk usage is high: {usedPercentage:F1}%", 
                        null, 
                        data));
                }

                return Task.FromResult(HealthCheckResult.Healthy(
                    $"Disk space is sufficient: {freeSpaceMB}MB free", 
                    data));
            }
            catch (Exception ex)
            {
                return Task.FromResult(HealthCheckResult.Unhealthy(
                    "Disk space check failed", 
                    ex));
            }
        }
    }
}
