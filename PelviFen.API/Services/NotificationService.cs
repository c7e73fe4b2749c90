/*
 * Pushes application events to connected clients through SignalR and copies selected ones to
 * Discord webhooks. Each public Notify method builds an anonymous payload and sends it to SignalR
 * groups keyed by user, role or event, or to all clients. It then posts either a plain message or
 * an embed through two private helpers that serialize JSON for the Discord webhook API. SignalR
 * sends are awaited without a catch, so a failure there propagates and the Discord post is
 * skipped. The Discord helpers log and swallow their own errors.
 */
using Microsoft.AspNetCore.SignalR;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using PelviFen.API.Hubs;
using PelviFen.Core.Entities;
using PelviFen.Core.Interfaces;

namespace PelviFen.API.Services
{
    public class NotificationService : INotificationService
    {
        private readonly IHubContext<NotificationHub> _hubContext;
        private readonly ILogger<NotificationService> _logger;
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Read once from Discord:WebhookUrl in the constructor and may be null; the helpers use it
        /// only when they receive a null or empty URL.
        /// </summary>
        private readonly string? _discordWebhookUrl;

        public NotificationService(
            IHubContext<NotificationHub> hubContext,
            ILogger<NotificationService> logger,
            HttpClient httpClient,
            IConfiguration configuration)
        {
            _hubContext = hubContext;
            _logger = logger;
            _httpClient = httpClient;
            _discordWebhookUrl = configuration["Discord:WebhookUrl"];
        }

        // SignalR Methods
        public async Task SendToUserAsync(string userId, string method, object data)
        {
            // Targets the group named user-{userId}, so a connection receives this only if it was
            // added to that exact group name. The log line is written only after the send finishes
            // without throwing.
            await _hubContext.Clients.Group($"user-{userId}").SendAsync(method, data);
            _logger.LogInformation($"Sent {method} notification to user {userId}");
        }

        public async Task SendToRoleAsync(string role, string method, object data)
        {
            // Same pattern as the user send, using the group named role-{role}.
            await _hubContext.Clients.Group($"role-{role}").SendAsync(method, data);
            _logger.LogInformation($"Sent {method} notification to role {role}");
        }

        public async Task SendToEventAsync(int eventId, string method, object data)
        {
            // Same pattern, using the group named event-{eventId} built from the numeric id.
            await _hubContext.Clients.Group($"event-{eventId}").SendAsync(method, data);
            _logger.LogInformation($"Sent {method} notification to event {eventId}");
        }

        public async Task SendToAllAsync(string method, object data)
        {
            // Broadcasts to every connection on the hub with no group filter.
            await _hubContext.Clients.All.SendAsync(method, data);
            _logger.LogInformation($"Sent {method} notification to all users");
        }

        // Discord Webhook Methods
        private async Task SendDiscordMessageAsync(string? url, string message, string? username = null)
        {
            // A null or empty url falls back to the configured webhook.
            if (string.IsNullOrEmpty(url))
            {
                url = _discordWebhookUrl;
            }

            try
            {
                // The username defaults to "PelviFen Bot" when none is given.
                var payload = new
                {
                    content = message,
                    username = username ?? "PelviFen Bot"
                };

                // Anonymous-type property names serialize exactly as written, so the JSON keys are
                // content and username, which are the fields a Discord webhook reads for a plain
                // message.
                var json = JsonSerializer.Serialize(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                
                // The HTTP response is not examined. Only exceptions reach the catch, which logs
                // them and returns normally, so callers never see a Discord failure.
                await _httpClient.PostAsync(url, content);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to send Discord message");
            }
        }

        private async Task SendDiscordEmbedAsync(string? url, string title, string description, 
            int color = 0x00FF00, Dictionary<string, string>? fields = null)
        {
            if (string.IsNullOrEmpty(url))
            {
                url = _discordWebhookUrl;
            }

            try
            {
                // The timestamp is UTC in ISO-8601 form with a trailing Z. Each dictionary entry
                // becomes an inline field, and a null dictionary serializes fields as null.
                var embed = new
                {
                    title = title,
                    description = description,
                    color = color,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    fields = fields?.Select(f => new { name = f.Key, value = f.Value, inline = true }).ToArray()
                };

                // Discord reads embeds as an array, so the single embed is wrapped in a
                // one-element array.
                var payload = new
                {
                    embeds = new[] { embed }
                };

                var json = JsonSerializer.Serialize(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                
                await _httpClient.PostAsync(url, content);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to send Discord embed");
            }
        }

        // Event-specific notifications
        public async Task NotifyOrderCreated(Order order)
        {
            var notification = new
            {
                type = "OrderCreated",
                orderId = order.Id,
                orderNumber = order.OrderNumber,
                amount = order.TotalAmount,
                timestamp = DateTime.UtcNow
            };

            // The customer gets OrderUpdate on their user group and admins get NewOrder with the
            // same payload; both sends are awaited before the Discord post.
            await SendToUserAsync(order.CustomerId.ToString(), "OrderUpdate", notification);
            await SendToRoleAsync("Admin", "NewOrder", notification);

            // Discord notification
            var discordMessage = $"💰 **New Order Created**\n" +
                $"Order: #{order.OrderNumber}\n" +
                $"Amount: {order.TotalAmount:C2}\n" +
                $"Customer ID: {order.CustomerId}";
            
            // The message uses Discord markdown bold for its header and formats the amount with
            // C2, meaning currency with two decimals in the current culture. This call passes its
            // own webhook URL, so the configured fallback is not used.
            var webhookUrl = "https://discord.com/api/webhooks/ORDERS_WEBHOOK_ID/ORDERS_WEBHOOK_TOKEN";
            await SendDiscordMessageAsync(webhookUrl, discordMessage);
        }

        public async Task NotifyPaymentSuccess(Payment payment, Order order)
        {
            var notification = new
            {
                type = "PaymentSuccess",
                orderId = order.Id,
                orderNumber = order.OrderNumber,
                transactionId = payment.TransactionId,
                amount = payment.Amount,
                timestamp = DateTime.UtcNow
            };

            // The customer sees PaymentUpdate and admins see PaymentReceived, both carrying the
            // payment's transaction id and amount alongside the order identifiers.
            await SendToUserAsync(order.CustomerId.ToString(), "PaymentUpdate", notification);
            await SendToRoleAsync("Admin", "PaymentReceived", notification);

            // Discord embed
            var fields = new Dictionary<string, string>
            {
                { "Order Number", order.OrderNumber },
                { "Transaction ID", payment.TransactionId },
                { "Amount", payment.Amount.ToString("C2") }
            };

            // Each field becomes an inline name/value pair in the embed; Amount is
            // currency-formatted the same way as the order message.
            var webhookUrl = "https://discord.com/api/webhooks/PAYMENTS_WEBHOOK_ID/PAYMENTS_WEBHOOK_TOKEN";
            await SendDiscordEmbedAsync(webhookUrl, "✅ Payment Successful", 
                $"Payment received for order #{order.OrderNumber}", 
                0x00FF00, fields);
        }

        public async Task NotifyPhotoProcessed(Photo photo)
        {
            var notification = new
            {
                type = "PhotoProcessed",
                photoId = photo.Id,
                filename = photo.Filename,
                status = photo.ProcessingStatus.ToString(),
                timestamp = DateTime.UtcNow
            };

            await SendToUserAsync(photo.PhotographerId.ToString(), "PhotoUpdate", notification);
            await SendToEventAsync(photo.EventId, "PhotoProcessed", notification);

            // ProcessingStatus is compared by its name, so only the Completed value posts to
            // Discord. Every status still reaches the photographer's user group and the event
            // group above.
            if (photo.ProcessingStatus.ToString() == "Completed")
            {
                var discordMessage = $"📸 Photo processed successfully\n" +
                    $"File: {photo.Filename}\n" +
                    $"Event ID: {photo.EventId}";
                
                var webhookUrl = "https://discord.com/api/webhooks/PHOTOS_WEBHOOK_ID/PHOTOS_WEBHOOK_TOKEN";
                await SendDiscordMessageAsync(webhookUrl, discordMessage);
            }
        }

        public async Task NotifyFaceSearchComplete(string searchId, int resultCount, string userId)
        {
            var notification = new
            {
                type = "FaceSearchComplete",
                searchId = searchId,
                resultCount = resultCount,
                timestamp = DateTime.UtcNow
            };

            await SendToUserAsync(userId, "FaceSearchComplete", notification);
            
            // Every result count goes to the user, but only searches returning more than 50
            // photos, so 51 and up, are posted to Discord.
            if (resultCount > 50)
            {
                var discordMessage = $"🔍 Large face search completed\n" +
                    $"Search ID: {searchId}\n" +
                    $"Results: {resultCount} photos\n" +
                    $"User ID: {userId}";
                
                var webhookUrl = "https://discord.com/api/webhooks/SEARCH_WEBHOOK_ID/SEARCH_WEBHOOK_TOKEN";
                await SendDiscordMessageAsync(webhookUrl, discordMessage);
            }
        }

        public async Task NotifyEventGoLive(Event eventInfo)
        {
            var notification = new
            {
                type = "EventGoLive",
                eventId = eventInfo.Id,
                eventName = eventInfo.Name,
                photoCount = eventInfo.ApprovedPhotos,
                timestamp = DateTime.UtcNow
            };

            // Unlike the other notifications, this one is broadcast to all connected clients
            // rather than to a group.
            await SendToAllAsync("EventGoLive", notification);

            var fields = new Dictionary<string, string>
            {
                { "Event ID", eventInfo.Id.ToString() },
                { "Photo Count", eventInfo.ApprovedPhotos.ToString() },
                { "Status", "Live" }
            };

            var webhookUrl = "https://discord.com/api/webhooks/SYSTEM_WEBHOOK_ID/SYSTEM_WEBHOOK_TOKEN";
            await SendDiscordEmbedAsync(webhookUrl, "🎉 Event Gone Live!", 
                $"**{eventInfo.Name}** is now live with {eventInfo.ApprovedPhotos} photos!", 
                0x0099FF, fields);
        }

        public async Task NotifyBatchProcessingComplete(int eventId, int processedCount, int failedCount)
        {
            var notification = new
            {
                type = "BatchProcessingComplete",
                eventId = eventId,
                processedCount = processedCount,
                failedCount = failedCount,
                timestamp = DateTime.UtcNow
            };

            await SendToEventAsync(eventId, "BatchProcessingComplete", notification);
            await SendToRoleAsync("Admin", "BatchProcessingComplete", notification);

            // 0xFFA500 is chosen when at least one item failed (for example 120 processed and 3
            // failed), and 0x00FF00 when failedCount is zero or less.
            var color = failedCount > 0 ? 0xFFA500 : 0x00FF00;
            var fields = new Dictionary<string, string>
            {
                { "Event ID", eventId.ToString() },
                { "Processed", processedCount.ToString() },
                { "Failed", failedCount.ToString() }
            };

            var webhookUrl = "https://discord.com/api/webhooks/SYSTEM_WEBHOOK_ID/SYSTEM_WEBHOOK_TOKEN";
            await SendDiscordEmbedAsync(webhookUrl, "⚡ Batch Processing Complete", 
                $"Batch processing finished for Event {eventId}", 
                color, fields);
        }

        public async Task SendSystemAlert(string level, string message, object? details = null)
        {
            var notification = new
            {
                level = level,
                message = message,
                details = details,
                timestamp = DateTime.UtcNow
            };

            await SendToRoleAsync("Admin", "SystemAlert", notification);

            // ToLower makes the match case-insensitive, so Warning and WARNING both map to the
            // warning emoji, and unknown levels take the default arm. A null level throws here,
            // after the SignalR alert has already gone out.
            var emoji = level.ToLower() switch
            {
                "critical" => "🚨",
                "error" => "🔴",
                "warning" => "⚠️",
                "info" => "ℹ️",
                _ => "📢"
            };

            // Uses the same level mapping for the embed color, so level Error gives 0xFF0000 and
            // the title built below ends with System Alert - ERROR.
            var color = level.ToLower() switch
            {
                "critical" => 0x8B0000,
                "error" => 0xFF0000,
                "warning" => 0xFFA500,
                "info" => 0x0099FF,
                _ => 0x808080
            };

            var discordMessage = $"{emoji} System Alert - {level.ToUpper()}";
            var description = message;
            
            // When details is present, it is serialized as indented JSON and appended inside a
            // Markdown code block under a bold Details heading; otherwise the description is just
            // the message.
            if (details != null)
            {
                description += $"\n\n**Details:**\n```{JsonSerializer.Serialize(details, new JsonSerializerOptions { WriteIndented = true })}```";
            }

            var webhookUrl = "https://discord.com/api/webhooks/SYSTEM_WEBHOOK_ID/SYSTEM_WEBHOOK_TOKEN";
            // No fields are passed, so the embed carries only title, description, color and
            // timestamp.
            await SendDiscordEmbedAsync(webhookUrl, discordMessage, description, color);
        }

        public async Task NotifySystemStartup()
        {
            // Startup and shutdown notices go only to Discord; no SignalR clients are notified.
            var webhookUrl = "https://discord.com/api/webhooks/SYSTEM_WEBHOOK_ID/SYSTEM_WEBHOOK_TOKEN";
            await SendDiscordEmbedAsync(webhookUrl, "🚀 System Startup", 
                "PelviFen system has started successfully", 0x00FF00);
        }

        public async Task NotifySystemShutdown()
        {
            var webhookUrl = "https://discord.com/api/webhooks/SYSTEM_WEBHOOK_ID/SYSTEM_WEBHOOK_TOKEN";
            await SendDiscordEmbedAsync(webhookUrl, "🔴 System Shutdown", 
                "PelviFen system is shutting down", 0xFF0000);
        }
    }
}
