using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelviFen.Core.Entities;
using PelviFen.Core.Interfaces;
using PelviFen.Infrastructure.Data;
using PelviFen.Shared.DTOs;
using PelviFen.Shared.Enums;

namespace PelviFen.API.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class OrderController : ControllerBase
{
    private readonly ApplicationDbContext _context;
    private readonly INotificationService _notificationService;
    private readonly ILogger<OrderController> _logger;

    public OrderController(ApplicationDbContext context, INotificationService notificationService, ILogger<OrderController> logger)
    {
        _context = context;
        _notificationService = notificationService;
        _logger = logger;
    }

    /// <summary>
    /// Orders a package for the current user; only approved photos of the package's event are
    /// taken from the ids, and the price is the package's.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> CreateOrder([FromBody] CreateOrderDto dto)
    {
        var package = await _context.EventPricings.FirstOrDefaultAsync(p => p.Id == dto.PackageId && p.IsActive);
        if (package == null)
            return NotFound(new { error = "Package not found" });

        var photoIds = await _context.Photos
            .Where(p => dto.PhotoIds.Contains(p.Id) && p.EventId == package.EventId && p.ApprovalStatus == ApprovalStatus.Approved)
            .Select(p => p.Id)
            .ToListAsync();

        if (!photoIds.Any())
            return BadRequest(new { error = "No approved photo of this event was chosen" });

        if (package.PhotoCount.HasValue && photoIds.Count > package.PhotoCount.Value)
            return BadRequest(new { error = $"The package {package.PackageName} holds {package.PhotoCount} photos at most" });

        var userId = int.Parse(User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "0");
        var order = new Order
        {
            OrderNumber = $"ORD-{DateTime.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid().ToString("N")[..6].ToUpperInvariant()}",
            CustomerId = userId,
            PackageId = package.Id,
            TotalAmount = package.Price,
            Status = OrderStatus.Pending,
            PaymentStatus = PaymentStatus.Pending,
            CreatedAt = DateTime.UtcNow,
            Items = photoIds.Select(id => new OrderItem { PhotoId = id }).ToList()
        };

        _context.Orders.Add(order);
        await _context.SaveChangesAsync();

        await _notificationService.NotifyOrderCreated(order);

        _logger.LogInformation("Order created: {OrderNumber} for user {UserId}", order.OrderNumber, userId);

        return Ok(new { success = true, orderId = order.Id, orderNumber = order.OrderNumber, amount = order.TotalAmount });
    }
}
