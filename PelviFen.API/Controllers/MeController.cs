/*
 * Lets a signed-in user set a new password for an account, storing only a BCrypt hash of it.
 */
using BCrypt.Net;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelviFen.Core.Entities;
using PelviFen.Infrastructure.Data;
using PelviFen.Shared.DTOs;

namespace PelviFen.API.Controllers;

public class MeController : ControllerBase
{
    private readonly ApplicationDbContext _context;
    private readonly IConfiguration _configuration;
    private readonly ILogger<AuthController> _logger;

    public MeController(
        ApplicationDbContext context,
        IConfiguration configuration,
        ILogger<AuthController> logger)
    {
        _context = context;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// The caller's NameIdentifier claim is compared as text with the route id, so id 42 passes for
    /// claim "42", and the Admin role passes for any id. Permission is checked before the lookup,
    /// so a non-admin asking for another id gets 403 even if no such user exists.
    /// </summary>
    [HttpPut("users/{id}")]
    [Authorize]
    public async Task<IActionResult> UpdateUserPassword(int id, [FromBody] string password)
    {
        // Only the user itself or an admin may set the password.
        if (User.FindFirst(ClaimTypes.NameIdentifier)?.Value != id.ToString() && !User.IsInRole("Admin"))
            return Forbid();
        var user = await _context.Users.FindAsync(id);
        if (user == null) return NotFound();
        // BCrypt.HashPassword generates a fresh salt and embeds it in the hash, so the plain
        // password is never stored.
        user.PasswordHash = BCrypt.Net.BCrypt.HashPassword(password);
        user.UpdatedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync();
        return Ok(new { success = true, message = "User status updated" });
    }
}
