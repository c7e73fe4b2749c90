using PelviFen.Shared.Enums;

namespace PelviFen.Core.Entities;

public class Event
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public DateTime EventDate { get; set; }
    public string? Location { get; set; }
    public string? Venue { get; set; }
    public EventStatus Status { get; set; }
    public bool SalesEnabled { get; set; }
    public DateTime? SalesStartDate { get; set; }
    public DateTime? SalesEndDate { get; set; }
    public int TotalPhotos { get; set; }
    public int ApprovedPhotos { get; set; }
    public int RejectedPhotos { get; set; }
    public int CreatedById { get; set; }
    public User Creator { get; set; } = null!;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public ICollection<EventPricing> Pricings { get; set; } = new List<EventPricing>();
}

public class EventPricing
{
    public int Id { get; set; }
    public int EventId { get; set; }
    public string PackageType { get; set; } = string.Empty;
    public string PackageName { get; set; } = string.Empty;
    // null for the "all photos" package
    public int? PhotoCount { get; set; }
    public decimal Price { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
}
