using Microsoft.EntityFrameworkCore;
using PelviFen.Core.Entities;

namespace PelviFen.Infrastructure.Data;

public class ApplicationDbContext : DbContext
{
    static ApplicationDbContext()
    {
        // DateTime maps to timestamp without time zone, so parsed and unspecified values save as
        // they are, next to the UTC ones.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
    }

    public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options) : base(options)
    {
    }

    public DbSet<User> Users => Set<User>();
    public DbSet<Event> Events => Set<Event>();
    public DbSet<EventPricing> EventPricings => Set<EventPricing>();
    public DbSet<Photo> Photos => Set<Photo>();
    public DbSet<PhotoFace> PhotoFaces => Set<PhotoFace>();
    public DbSet<Order> Orders => Set<Order>();
    public DbSet<OrderItem> OrderItems => Set<OrderItem>();
    public DbSet<Payment> Payments => Set<Payment>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Event>().HasOne(e => e.Creator).WithMany().HasForeignKey(e => e.CreatedById);
        modelBuilder.Entity<Event>().HasMany(e => e.Pricings).WithOne().HasForeignKey(p => p.EventId);
        modelBuilder.Entity<Photo>().HasOne(p => p.Photographer).WithMany().HasForeignKey(p => p.PhotographerId);
        modelBuilder.Entity<Order>().HasOne(o => o.Package).WithMany().HasForeignKey(o => o.PackageId);
    }
}
