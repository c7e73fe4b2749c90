/*
 * Seeds user accounts once when the host starts. StartAsync opens a DI scope to get the scoped
 * ApplicationDbContext and awaits SeedAdminUsers. That method adds an administrator only when no
 * user has the Admin role, and in Development it calls CreateTestUsers. Because StartAsync awaits
 * the seeding, host startup waits for it. A seeding exception is only logged, so the app still
 * starts.
 */
using Microsoft.EntityFrameworkCore;
using PelviFen.Core.Entities;
using PelviFen.Infrastructure.Data;
using PelviFen.Shared.Enums;

namespace PelviFen.API.Services;

public class AdminSeeder : IHostedService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<AdminSeeder> _logger;

    public AdminSeeder(IServiceProvider serviceProvider, ILogger<AdminSeeder> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // The context is scoped, so it must come from a scope created here, and disposing the
        // scope at method end disposes the context.
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        await SeedAdminUsers(context);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    private async Task SeedAdminUsers(ApplicationDbContext context)
    {
        try
        {
            // ตรวจสอบว่ามี admin user อยู่แล้วหรือไม่
            var adminExists = await context.Users.AnyAsync(u => u.Role == UserRole.Admin);

            // The check is by role, not by email, so any existing admin suppresses the default
            // one, and removing every admin makes the next start create it again.
            if (!adminExists)
            {
                _logger.LogInformation("No admin users found. Creating default admin...");

                // สร้าง default admin user
                var adminUser = new User
                {
                    Email = "admin@photo-shop.example",
                    PasswordHash = BCrypt.Net.BCrypt.HashPassword(_serviceProvider.GetRequiredService<IConfiguration>()["Admin:Password"]),
                    Role = UserRole.Admin,
                    FirstName = "System",
                    LastName = "Administrator",
                    Phone = "0800000001",
                    IsActive = true,
                    EmailVerified = true,
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow
                };

                context.Users.Add(adminUser);
                // The admin is committed on its own here, so it persists even if creating the test
                // users fails later.
                await context.SaveChangesAsync();

                _logger.LogInformation($"Admin user created: {adminUser.Email}");
                // The seeded hash comes from the Admin:Password setting, so every fresh database
                // starts with that password until it is changed.
                _logger.LogWarning("⚠️ DEFAULT ADMIN PASSWORD IN USE - CHANGE THIS IMMEDIATELY!");
            }

            // สร้าง test users สำหรับ Development
            if (Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") == "Development")
            {
                // Runs only when ASPNETCORE_ENVIRONMENT is exactly Development, and runs on every
                // start whether or not an admin was just created.
                await CreateTestUsers(context);
            }
        }
        catch (Exception ex)
        {
            // Catching here keeps a seeding failure from failing StartAsync and stopping the host;
            // this log entry is its only trace.
            _logger.LogError(ex, "Error seeding admin users");
        }
    }

    /// <summary>
    /// Each test account is added only if no user has its email, so repeated starts do not
    /// duplicate them. Both adds are committed by the one SaveChangesAsync at the end, which saves
    /// nothing when both already exist.
    /// </summary>
    private async Task CreateTestUsers(ApplicationDbContext context)
    {
        // Test Photographer
        if (!await context.Users.AnyAsync(u => u.Email == "photographer@test.com"))
        {
            var photographer = new User
            {
                Email = "photographer@test.com",
                PasswordHash = BCrypt.Net.BCrypt.HashPassword("Test@123"),
                Role = UserRole.Photographer,
                FirstName = "Test",
                LastName = "Photographer",
                Phone = "0800000002",
                IsActive = true,
                EmailVerified = true,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };

            context.Users.Add(photographer);
            _logger.LogInformation("Test photographer created: photographer@test.com");
        }

        // Test Customer
        if (!await context.Users.AnyAsync(u => u.Email == "customer@test.com"))
        {
            var customer = new User
            {
                Email = "customer@test.com",
                PasswordHash = BCrypt.Net.BCrypt.HashPassword("Test@123"),
                Role = UserRole.Customer,
                FirstName = "Test",
                LastName = "Customer",
                Phone = "0800000003",
                IsActive = true,
                EmailVerified = true,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };

            context.Users.Add(customer);
            _logger.LogInformation("Test customer created: customer@test.com");
        }

        await context.SaveChangesAsync();
    }
}
