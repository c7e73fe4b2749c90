/*
 * Sends a startup notice once the host has started and a shutdown notice when the host begins
 * stopping, both through an INotificationService resolved from a new DI scope on each send.
 * ExecuteAsync waits five seconds, sends the startup messages, registers the stopping callback,
 * then idles until its token is cancelled. Each send method catches and logs its own exceptions,
 * so a failed notification does not end the service or the shutdown.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PelviFen.Core.Interfaces;

namespace PelviFen.Infrastructure.Services;

public class SystemMonitorService : BackgroundService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<SystemMonitorService> _logger;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly IHostEnvironment _environment;

    public SystemMonitorService(
        IServiceProvider serviceProvider,
        ILogger<SystemMonitorService> logger,
        IHostApplicationLifetime lifetime,
        IHostEnvironment environment)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
        _lifetime = lifetime;
        _environment = environment;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The final infinite delay ends only through stoppingToken, so normal stopping always
        // leaves through the OperationCanceledException handler. If cancellation arrives during
        // the first five-second delay, the stopping callback is never registered and no shutdown
        // notice is sent.
        try
        {
            // ✅ Attendre un peu après le démarrage pour que les services soient prêts
            await Task.Delay(5000, stoppingToken);

            // ✅ Notification de démarrage du système
            await SendStartupNotification();

            // ✅ Gestion de l'arrêt
            // The callback blocks until the notification is sent, so the host waits for it.
            _lifetime.ApplicationStopping.Register(() =>
            {
                // GetResult would rethrow a failure, but SendShutdownNotification catches its own
                // exceptions.
                SendShutdownNotification().GetAwaiter().GetResult();
            });

            // ✅ Maintenir le service en vie
            await Task.Delay(Timeout.Infinite, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("SystemMonitorService is stopping");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in SystemMonitorService");
        }
    }

    private async Task SendStartupNotification()
    {
        try
        {
            // The scope lets this long-lived hosted service use scoped dependencies. The scope and
            // the services resolved from it are disposed when the method returns.
            using var scope = _serviceProvider.CreateScope();
            var notificationService = scope.ServiceProvider.GetRequiredService<INotificationService>();

            // ✅ Notification principale du démarrage
            await notificationService.NotifySystemStartup();

            // ✅ Alerte supplémentaire avec plus de détails
            await notificationService.SendSystemAlert("info", 
                $"🚀 PelviFen system started successfully in {_environment.EnvironmentName} environment", 
                new
                {
                    Environment = _environment.EnvironmentName,
                    MachineName = Environment.MachineName,
                    StartTime = DateTime.UtcNow,
                    ProcessId = Environment.ProcessId
                });

            _logger.LogInformation("System startup notification sent to Discord");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send startup notification to Discord");
        }
    }

    /// <summary>
    /// Uptime is the current UTC time minus the process start time converted to UTC. For example, a
    /// start at 10:00 UTC and a shutdown at 12:30 UTC give 02:30:00.
    /// </summary>
    private async Task SendShutdownNotification()
    {
        try
        {
            using var scope = _serviceProvider.CreateScope();
            var notificationService = scope.ServiceProvider.GetRequiredService<INotificationService>();

            // ✅ Notification d'arrêt
            await notificationService.NotifySystemShutdown();

            // ✅ Alerte d'arrêt avec durée d'uptime
            await notificationService.SendSystemAlert("warning", 
                $"🔴 PelviFen system is shutting down from {_environment.EnvironmentName} environment", 
                new
                {
                    Environment = _environment.EnvironmentName,
                    MachineName = Environment.MachineName,
                    ShutdownTime = DateTime.UtcNow,
                    Uptime = DateTime.UtcNow - System.Diagnostics.Process.GetCurrentProcess().StartTime.ToUniversalTime()
                });

            _logger.LogInformation("System shutdown notification sent to Discord");

            // ✅ Attendre un peu pour que la notification soit envoyée
            await Task.Delay(1000);
        }
        catch (Exception ex)
        {
            // Logging instead of rethrowing keeps exceptions out of the ApplicationStopping
            // callback.
            _logger.LogError(ex, "Failed to send shutdown notification to Discord");
        }
    }
}
