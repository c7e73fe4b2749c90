using PelviFen.Core.Entities;

namespace PelviFen.Core.Interfaces;

public interface INotificationService
{
    Task SendToEventAsync(int eventId, string method, object data);
    Task NotifyOrderCreated(Order order);
    Task NotifyPaymentSuccess(Payment payment, Order order);
    Task NotifyPhotoProcessed(Photo photo);
    Task NotifyEventGoLive(Event eventInfo);
    Task SendSystemAlert(string level, string message, object? details = null);
    Task NotifySystemStartup();
    Task NotifySystemShutdown();
}
