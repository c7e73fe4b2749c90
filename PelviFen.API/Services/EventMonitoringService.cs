/*
 * Runs a background loop that, every five minutes, opens sales for ready events and refreshes
 * their photo counts, plus health checks for the database, Redis and MinIO. Each cycle calls
 * CheckEventStatus and then UpdateEventStatistics, each with its own DI scope and DbContext. The
 * go-live test reads ApprovedPhotos, which only UpdateEventStatistics writes, so an event reaching
 * the threshold goes live on the cycle after its count is refreshed. Each health check maps
 * success to Healthy and any exception to Unhealthy, and the Redis and MinIO checks also report
 * partial results as Degraded.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Minio;
using PelviFen.Infrastructure.Data;
using PelviFen.Core.Interfaces;
using PelviFen.Shared.Enums;

namespace PelviFen.API.Services;

public class EventMonitoringService : BackgroundService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<EventMonitoringService> _logger;

    public EventMonitoringService(IServiceProvider serviceProvider, ILogger<EventMonitoringService> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Event Monitoring Service started");

        // Both steps share one try, so an exception in CheckEventStatus is logged and also skips
        // that cycle's statistics update.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await CheckEventStatus();
                await UpdateEventStatistics();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in event monitoring");
            }

            // The delay sits outside the try, so cancellation at shutdown throws from here and
            // ends ExecuteAsync instead of being logged as an error.
            await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken);
        }
    }

    private async Task CheckEventStatus()
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var notificationService = scope.ServiceProvider.GetRequiredService<INotificationService>();
        var emailService = scope.ServiceProvider.GetRequiredService<IEmailService>();

        // ตรวจสอบอีเว้นท์ที่พร้อม Go-Live
        var eventsToGoLive = await context.Events
            .Where(e => e.Status == EventStatus.Preparing &&
                       e.ApprovedPhotos >= 50 &&
                       !e.SalesEnabled)
            .ToListAsync();

        // Selection needs status Preparing, ApprovedPhotos of 50 or more (49 waits, 50 goes live)
        // and sales not yet enabled. Setting SalesEnabled and Status here keeps the event out of
        // later selections.
        foreach (var eventItem in eventsToGoLive)
        {
            eventItem.Status = EventStatus.Live;
            eventItem.SalesEnabled = true;
            eventItem.SalesStartDate = DateTime.UtcNow;

            try
            {
                // The list of customers with verified emails is queried again for every event
                // going live.
                await notificationService.NotifyEventGoLive(eventItem);

                // ส่ง email แจ้งลูกค้า
                var customerEmails = await context.Users
                    .Where(u => u.Role == UserRole.Customer && u.EmailVerified)
                    .Select(u => u.Email)
                    .ToListAsync();

                await emailService.SendEventGoLiveAsync(customerEmails, eventItem);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to announce event {eventItem.Id} going live");
            }

            _logger.LogInformation($"Event {eventItem.Id} - {eventItem.Name} is now live");
        }

        // Saves once for all events; a failed notify or email call is logged and does not stop the
        // event going live.
        if (eventsToGoLive.Any())
        {
            await context.SaveChangesAsync();
        }
    }

    private async Task UpdateEventStatistics()
    {
        // A fresh scope and context are used, so events set live in CheckEventStatus are already
        // saved and are recounted here like any other non-archived event.
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        // อัปเดตสถิติอีเว้นท์
        var events = await context.Events
            .Where(e => e.Status != EventStatus.Archived)
            .ToListAsync();

        foreach (var eventItem in events)
        {
            // One grouped query per event counts photos by approval status. For example, groups
            // Approved 30 and Pending 5 give TotalPhotos 35 and ApprovedPhotos 30, and an event
            // with no photos gets 0 for both.
            var photoStats = await context.Photos
                .Where(p => p.EventId == eventItem.Id)
                .GroupBy(p => p.ApprovalStatus)
                .Select(g => new { Status = g.Key, Count = g.Count() })
                .ToListAsync();

            eventItem.TotalPhotos = photoStats.Sum(s => s.Count);
            eventItem.ApprovedPhotos = photoStats.FirstOrDefault(s => s.Status == ApprovalStatus.Approved)?.Count ?? 0;
        }

        await context.SaveChangesAsync();
    }
}

public class DatabaseHealthCheck : IHealthCheck
{
    private readonly ApplicationDbContext _context;

    public DatabaseHealthCheck(ApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The count must run as a real query against the Users table, and an exception from
            // either call reports Unhealthy with that exception attached.
            await _context.Database.CanConnectAsync(cancellationToken);
            await _context.Users.CountAsync(cancellationToken);
            return HealthCheckResult.Healthy("Database is accessible");
        }
        catch (Exception ex)
        {
            return HealthCheckResult.Unhealthy("Database check failed", ex);
        }
    }
}

public class RedisHealthCheck : IHealthCheck
{
    private readonly StackExchange.Redis.IConnectionMultiplexer _redis;

    public RedisHealthCheck(StackExchange.Redis.IConnectionMultiplexer redis)
    {
        _redis = redis;
    }

    public async Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var database = _redis.GetDatabase();
            await database.PingAsync();

            // Test write and read
            var testKey = "health_check_test";
            // A key with a one-second expiry is written and read back. A match is Healthy, and any
            // other value, including a missing key, is Degraded.
            await database.StringSetAsync(testKey, "OK", TimeSpan.FromSeconds(1));
            var value = await database.StringGetAsync(testKey);

            if (value == "OK")
            {
                return HealthCheckResult.Healthy("Redis is accessible");
            }

            return HealthCheckResult.Degraded("Redis is accessible but operations failed");
        }
        catch (Exception ex)
        {
            return HealthCheckResult.Unhealthy("Redis check failed", ex);
        }
    }
}

public class MinioHealthCheck : IHealthCheck
{
    private readonly Minio.IMinioClient _minioClient;
    private readonly string _bucketName;

    public MinioHealthCheck(IConfiguration configuration)
    {
        _bucketName = configuration["MinIO:BucketName"] ?? "pelvifen";
        // The client is built once per instance from the MinIO settings, with fallbacks for
        // missing keys. A UseSSL value that bool.Parse cannot read throws here in the constructor,
        // not inside the check.
        _minioClient = new Minio.MinioClient()
            .WithEndpoint(configuration["MinIO:Endpoint"] ?? "localhost:9000")
            .WithCredentials(
                configuration["MinIO:AccessKey"] ?? "minioadmin",
                configuration["MinIO:SecretKey"] ?? "minioadmin")
            .WithSSL(bool.Parse(configuration["MinIO:UseSSL"] ?? "false"))
            .Build();
    }

    public async Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var args = new Minio.DataModel.Args.BucketExistsArgs()
                .WithBucket(_bucketName);

            // A reachable server without the configured bucket counts as Degraded, not Unhealthy.
            bool found = await _minioClient.BucketExistsAsync(args, cancellationToken);

            if (found)
            {
                return HealthCheckResult.Healthy($"MinIO is accessible, bucket '{_bucketName}' exists");
            }

            return HealthCheckResult.Degraded($"MinIO is accessible but bucket '{_bucketName}' not found");
        }
        catch (Exception ex)
        {
            return HealthCheckResult.Unhealthy("MinIO check failed", ex);
        }
    }
}
