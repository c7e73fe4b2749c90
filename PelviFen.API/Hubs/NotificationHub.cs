using System.Security.Claims;
using Microsoft.AspNetCore.SignalR;

namespace PelviFen.API.Hubs;

/// <summary>
/// A signed-in connection joins its user-{id} and role-{role} groups; any client may join an
/// event's group. Anonymous clients only get what is sent to all.
/// </summary>
public class NotificationHub : Hub
{
    public override async Task OnConnectedAsync()
    {
        var userId = Context.User?.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        if (userId != null)
        {
            await Groups.AddToGroupAsync(Context.ConnectionId, $"user-{userId}");
        }

        var role = Context.User?.FindFirst(ClaimTypes.Role)?.Value;
        if (role != null)
        {
            await Groups.AddToGroupAsync(Context.ConnectionId, $"role-{role}");
        }

        await base.OnConnectedAsync();
    }

    public Task JoinEvent(int eventId)
    {
        return Groups.AddToGroupAsync(Context.ConnectionId, $"event-{eventId}");
    }
}
