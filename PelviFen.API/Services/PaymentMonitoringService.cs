/*
 * Polls every 30 seconds to settle pending payments against the PayNoi service and to expire
 * overdue ones. Each pass first asks PayNoi about recent pending payments that have a transaction
 * id. When PayNoi reports one as completed, the payment and its order are marked completed and a
 * notification is sent. The pass then marks pending payments whose ExpireAt has passed as Expired.
 * Each check opens its own DI scope, so its DbContext and services last for one check only.
 */
using Microsoft.EntityFrameworkCore;
using PelviFen.Infrastructure.Data;
using PelviFen.Core.Entities;
using PelviFen.Shared.Enums;
using PelviFen.Core.Interfaces;
namespace PelviFen.API.Services
{
 public class PaymentMonitoringService:BackgroundService
 {
 private readonly IServiceProvider _serviceProvider;
 private readonly ILogger<PaymentMonitoringService> _logger;
 private readonly HttpClient _httpClient;
 public PaymentMonitoringService(IServiceProvider serviceProvider,ILogger<PaymentMonitoringService> logger,HttpClient httpClient)
 {
 _serviceProvider=serviceProvider;
 _logger=logger;
 _httpClient=httpClient;
 }
 protected override async Task ExecuteAsync(CancellationToken stoppingToken)
 {
 _logger.LogInformation("Payment Monitoring Service started");
 while (!stoppingToken.IsCancellationRequested)
 {
 // An exception from either check is logged and the loop goes on. The delay takes stoppingToken,
 // so it throws on shutdown and ends ExecuteAsync.
 try
 {
 await CheckPendingPayments();
 await CheckExpiredPayments();
 }
 catch(Exception ex)
 {
 _logger.LogError(ex,"Error in payment monitoring");
 }
 await Task.Delay(TimeSpan.FromSeconds(30),stoppingToken);
 }
 }
 private async Task CheckPendingPayments()
 {
 using var scope=_serviceProvider.CreateScope();
 var context=scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
 var configuration=scope.ServiceProvider.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>();
 var notificationService=scope.ServiceProvider.GetRequiredService<INotificationService>();
 // Only payments created within the last hour are polled. Older pending payments are left to
 // CheckExpiredPayments, provided they have an ExpireAt.
 var pendingPayments=await context.Payments
 .Include(p=>p.Order)
 .Where(p=>p.Status==PaymentStatus.Pending&&
 p.TransactionId!=null&&
 p.CreatedAt>DateTime.UtcNow.AddHours(-1))
 .ToListAsync();
 foreach(var payment in pendingPayments)
 {
 try
 {
 //theo doi thanh toan
 var checkRequest = new 
 { 
     @operator="check", 
     apikey=configuration["PayNoi:ApiKey"], 
     trans_id=payment.TransactionId 
 };
 var response=await _httpClient.PostAsJsonAsync(configuration["PayNoi:BaseUrl"],checkRequest);
 // A non-success response leaves the payment unchanged, so the next pass retries it while it is
 // still inside the one-hour window.
 if(response.IsSuccessStatusCode)
 {
 var content=await response.Content.ReadAsStringAsync();
 // Deserializing to dynamic yields a JsonElement, which is why GetProperty is used. A missing
 // payment_status property throws, and the catch below handles it for this payment only.
 var result=System.Text.Json.JsonSerializer.Deserialize<dynamic>(content);
 // chinh sua neu co dieu kien
 if(result.GetProperty("payment_status").GetString()=="completed"&&payment.Status!=PaymentStatus.Completed)
 {
 payment.Status=PaymentStatus.Completed;
 payment.ProcessedAt=DateTime.UtcNow;
 payment.Order.PaymentStatus=PaymentStatus.Completed;
 payment.Order.Status=OrderStatus.Completed;
 // The save comes before the notification, so a failing notification still leaves the completed
 // status stored.
 await context.SaveChangesAsync();
 //thong bao
 await notificationService.NotifyPaymentSuccess(payment,payment.Order);
 _logger.LogInformation($"Payment {payment.TransactionId} marked as completed");
 }
 }
 }
 catch(Exception ex)
 {
 _logger.LogError(ex,$"Error checking payment {payment.TransactionId}");
 }
 }
 }
 private async Task CheckExpiredPayments()
 {
 using var scope=_serviceProvider.CreateScope();
 var context=scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
 var expiredPayments=await context.Payments
 .Include(p=>p.Order)
 .Where(p=>p.Status==PaymentStatus.Pending&&
 p.ExpireAt!=null&&
 p.ExpireAt<DateTime.UtcNow)
 .ToListAsync();
 // Only statuses change here; the order's Status field is left as it is.
 foreach(var payment in expiredPayments)
 {
 payment.Status=PaymentStatus.Expired;
 payment.Order.PaymentStatus=PaymentStatus.Expired;
 _logger.LogInformation($"Payment {payment.TransactionId} expired");
 }
 // All expirations are written in one save, and it is skipped when nothing expired.
 if(expiredPayments.Any())
 {
 await context.SaveChangesAsync();
 }
 }
 }
}
