namespace PelviFen.Shared.DTOs;

public class EventFilterDto
{
    public string? Status { get; set; }
    public bool? SalesEnabled { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}

public class CreateEventDto
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public DateTime EventDate { get; set; }
    public string? Location { get; set; }
    public string? Venue { get; set; }
}

public class UpdateEventDto
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public DateTime? EventDate { get; set; }
    public string? Location { get; set; }
    public string? Venue { get; set; }
    public string? Status { get; set; }
    public bool? SalesEnabled { get; set; }
}
