/*
 * Serves the REST endpoints for photo events. Public actions list events, return one event with
 * its creator and pricing, list approved photos and list active packages, while create and update
 * are admin-only. Each action works directly on the injected ApplicationDbContext and returns
 * anonymous objects rather than entities. The list endpoints share one paging scheme: page is
 * 1-based, and totalPages is total divided by pageSize, rounded up. Creating an event saves it
 * first so its generated Id can seed four default pricing rows, which the packages endpoint later
 * reads back sorted by price.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelviFen.Infrastructure.Data;
using PelviFen.Core.Entities;
using PelviFen.Shared.DTOs;
using PelviFen.Shared.Enums;

namespace PelviFen.API.Controllers;

[ApiController]
[Route("api/[controller]")]
public class EventController : ControllerBase
{
    /// <summary>
    /// Request-scoped context shared by all actions; every write is committed through
    /// SaveChangesAsync on it.
    /// </summary>
    private readonly ApplicationDbContext _context;
    private readonly ILogger<EventController> _logger;

    public EventController(ApplicationDbContext context, ILogger<EventController> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Get all events (public)
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetEvents([FromQuery] EventFilterDto filter)
    {
        var query = _context.Events.AsQueryable();

        // A status string that fails to parse as EventStatus is ignored, so the list comes back
        // unfiltered rather than with an error; the generic TryParse overload used here is
        // case-sensitive.
        if (!string.IsNullOrEmpty(filter.Status) && Enum.TryParse<EventStatus>(filter.Status, out var status))
        {
            query = query.Where(e => e.Status == status);
        }

        if (filter.SalesEnabled.HasValue)
        {
            query = query.Where(e => e.SalesEnabled == filter.SalesEnabled.Value);
        }

        // Newest events come first. Because page is 1-based, page 3 with pageSize 10 skips 30 rows
        // and takes the next 10. Status is returned as its enum name.
        var events = await query
            .OrderByDescending(e => e.EventDate)
            .Skip((filter.Page - 1) * filter.PageSize)
            .Take(filter.PageSize)
            .Select(e => new
            {
                e.Id,
                e.Name,
                e.Description,
                e.EventDate,
                e.Location,
                e.Venue,
                Status = e.Status.ToString(),
                e.SalesEnabled,
                e.TotalPhotos,
                e.ApprovedPhotos,
                e.CreatedAt
            })
            .ToListAsync();
        // Counts the filtered query without Skip and Take, so total covers all matching events,
        // not just this page.
        var total = await query.CountAsync();

        // totalPages rounds up: 45 matching events at pageSize 20 gives 45/20 = 2.25, reported as
        // 3.
        return Ok(new
        {
            data = events,
            total = total,
            page = filter.Page,
            pageSize = filter.PageSize,
            totalPages = (int)Math.Ceiling(total / (double)filter.PageSize)
        });
    }

    /// <summary>
    /// Get event by ID (public)
    /// </summary>
    [HttpGet("{id}")]
    public async Task<IActionResult> GetEvent(int id)
    {
        // Creator and Pricings are loaded eagerly because the response reads both navigation
        // properties; Creator is flattened to its Id and the first and last names joined by a
        // space.
        var eventEntity = await _context.Events
            .Include(e => e.Creator)
            .Include(e => e.Pricings)
            .FirstOrDefaultAsync(e => e.Id == id);

        if (eventEntity == null)
        {
            return NotFound();
        }

        return Ok(new
        {
            eventEntity.Id,
            eventEntity.Name,
            eventEntity.Description,
            eventEntity.EventDate,
            eventEntity.Location,
            eventEntity.Venue,
            Status = eventEntity.Status.ToString(),
            eventEntity.SalesEnabled,
            eventEntity.SalesStartDate,
            eventEntity.SalesEndDate,
            eventEntity.TotalPhotos,
            eventEntity.ApprovedPhotos,
            Creator = new { eventEntity.Creator.Id, Name = eventEntity.Creator.FirstName + " " + eventEntity.Creator.LastName },
            Pricings = eventEntity.Pricings.Select(p => new
            {
                p.Id,
                p.PackageType,
                p.PackageName,
                p.PhotoCount,
                p.Price,
                p.IsActive
            })
        });
    }

    /// <summary>
    /// Create new event (admin only)
    /// </summary>
    [HttpPost]
    [Authorize(Policy = "AdminOnly")]
    public async Task<IActionResult> CreateEvent([FromBody] CreateEventDto dto)
    {
        // The caller's id comes from the NameIdentifier claim; when that claim is absent the
        // fallback string makes the id 0.
        var userId = int.Parse(User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "0");

        // New events always start as Draft, with CreatedAt and UpdatedAt both stamped with the
        // current UTC time.
        var eventEntity = new Event
        {
            Name = dto.Name,
            Description = dto.Description,
            EventDate = dto.EventDate,
            Location = dto.Location,
            Venue = dto.Venue,
            Status = EventStatus.Draft,
            CreatedById = userId,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        _context.Events.Add(eventEntity);
        // This first save assigns eventEntity.Id, and the pricing rows below copy it as their
        // EventId, so they must be built after this call.
        await _context.SaveChangesAsync();

        // Create default pricing tiers
        var defaultPricings = new[]
        {
            new EventPricing { EventId = eventEntity.Id, PackageType = "single", PackageName = "Single Photo", PhotoCount = 1, Price = 79, IsActive = true, CreatedAt = DateTime.UtcNow },
            new EventPricing { EventId = eventEntity.Id, PackageType = "bundle", PackageName = "5 Photos Bundle", PhotoCount = 5, Price = 299, IsActive = true, CreatedAt = DateTime.UtcNow },
            new EventPricing { EventId = eventEntity.Id, PackageType = "bundle", PackageName = "10 Photos Bundle", PhotoCount = 10, Price = 499, IsActive = true, CreatedAt = DateTime.UtcNow },
            new EventPricing { EventId = eventEntity.Id, PackageType = "all", PackageName = "All Event Photos", Price = 1499, IsActive = true, CreatedAt = DateTime.UtcNow }
        };

        // The "all" tier leaves PhotoCount unset, and GetEventPackages then reports 0 as its
        // per-photo price.
        _context.EventPricings.AddRange(defaultPricings);
        await _context.SaveChangesAsync();

        _logger.LogInformation("Event created: {EventName} (ID: {EventId})", eventEntity.Name, eventEntity.Id);

        // Returns 201 with a location pointing at GetEvent for the new id, and a body holding only
        // Id and Name.
        return CreatedAtAction(nameof(GetEvent), new { id = eventEntity.Id }, new { success = true, data = new { eventEntity.Id, eventEntity.Name } });
    }

    /// <summary>
    /// Update event (admin only)
    /// </summary>
    [HttpPut("{id}")]
    [Authorize(Policy = "AdminOnly")]
    public async Task<IActionResult> UpdateEvent(int id, [FromBody] UpdateEventDto dto)
    {
        // FindAsync looks the event up by primary key; no related data is loaded, since only
        // scalar fields change.
        var eventEntity = await _context.Events.FindAsync(id);

        if (eventEntity == null)
        {
            return NotFound();
        }

        // A null DTO field keeps the current value, so a partial body changes only what it
        // supplies; an explicit null cannot clear a field this way.
        eventEntity.Name = dto.Name ?? eventEntity.Name;
        eventEntity.Description = dto.Description ?? eventEntity.Description;
        eventEntity.EventDate = dto.EventDate ?? eventEntity.EventDate;
        eventEntity.Location = dto.Location ?? eventEntity.Location;
        eventEntity.Venue = dto.Venue ?? eventEntity.Venue;
        eventEntity.UpdatedAt = DateTime.UtcNow;

        // As with the list filter, an unrecognised status string is skipped silently and the rest
        // of the update is still saved.
        if (!string.IsNullOrEmpty(dto.Status) && Enum.TryParse<EventStatus>(dto.Status, out var newStatus))
        {
            eventEntity.Status = newStatus;
        }

        // SalesEnabled is nullable in the DTO so that omitting it leaves the flag unchanged;
        // SalesStartDate and SalesEndDate are not changed by this action.
        if (dto.SalesEnabled.HasValue)
        {
            eventEntity.SalesEnabled = dto.SalesEnabled.Value;
        }

        await _context.SaveChangesAsync();

        return Ok(new { success = true, message = "Event updated successfully" });
    }

    /// <summary>
    /// Get event photos (public)
    /// </summary>
    [HttpGet("{id}/photos")]
    public async Task<IActionResult> GetEventPhotos(int id, [FromQuery] int page = 1, [FromQuery] int pageSize = 20)
    {
        // Lists only approved photos for the event, newest upload first. Thumbnail and preview
        // URLs are built from the photo id, and HasFaces is true when at least one PhotoFaces row
        // exists. An unknown event id yields an empty page, not a 404.
        var photos = await _context.Photos
            .Where(p => p.EventId == id && p.ApprovalStatus == ApprovalStatus.Approved)
            .OrderByDescending(p => p.UploadedAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(p => new
            {
                p.Id,
                p.Filename,
                ThumbnailUrl = $"/api/photo/{p.Id}/thumbnail",
                PreviewUrl = $"/api/photo/{p.Id}/preview",
                p.Width,
                p.Height,
                p.UploadedAt,
                HasFaces = p.PhotoFaces.Any()
            })
            .ToListAsync();

        // Applies the same filter without paging to get the total used for totalPages.
        var total = await _context.Photos
            .CountAsync(p => p.EventId == id && p.ApprovalStatus == ApprovalStatus.Approved);

        return Ok(new
        {
            data = photos,
            total = total,
            page = page,
            pageSize = pageSize,
            totalPages = (int)Math.Ceiling(total / (double)pageSize)
        });
    }

    /// <summary>
    /// Get event pricing packages (public)
    /// </summary>
    [HttpGet("{id}/packages")]
    public async Task<IActionResult> GetEventPackages(int id)
    {
        // Returns only active tiers, cheapest first. PricePerPhoto divides Price by PhotoCount, so
        // the 5 Photos Bundle at 299 is divided by 5; tiers with no PhotoCount, such as the "all"
        // tier, report 0.
        var packages = await _context.EventPricings
            .Where(p => p.EventId == id && p.IsActive)
            .OrderBy(p => p.Price)
            .Select(p => new
            {
                p.Id,
                p.PackageType,
                p.PackageName,
                p.PhotoCount,
                p.Price,
                PricePerPhoto = p.PhotoCount.HasValue ? p.Price / p.PhotoCount.Value : 0
            })
            .ToListAsync();

        return Ok(packages);
    }
}
