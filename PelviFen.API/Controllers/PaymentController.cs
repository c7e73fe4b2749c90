/*
 * Creates payments for orders through an external payment gateway, then tracks whether they are
 * paid, by polling and by gateway callbacks. CreatePayment asks the gateway for a QR payment and
 * stores a Pending Payment row keyed by the gateway's transaction id. CheckPaymentStatus and
 * PaymentWebhook both look that row up by transaction id, ask the gateway for the current status,
 * and then update the payment and its order. The gateway URL and credentials come from the PayNoi
 * configuration section, and every gateway call posts JSON to the same BaseUrl with a different
 * operator value.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelviFen.Core.Entities;
using PelviFen.Core.Interfaces;
using PelviFen.Shared.DTOs;
using PelviFen.Shared.Enums;
using PelviFen.Infrastructure.Data;
using System.Net.Http.Json;
using System.Text.Json;

namespace PelviFen.API.Controllers;

[ApiController]
[Route("api/[controller]")]
public class PaymentController : ControllerBase
{
    private readonly ApplicationDbContext _context;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// All three gateway calls share this injected client and post to one URL, so timeouts and
    /// headers set on it apply to create and check requests alike.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ILogger<PaymentController> _logger;

    public PaymentController(
        ApplicationDbContext context,
        IConfiguration configuration,
        HttpClient httpClient,
        ILogger<PaymentController> logger)
    {
        _context = context;
        _configuration = configuration;
        _httpClient = httpClient;
        _logger = logger;
    }

    [HttpPost("create")]
    [Authorize]
    public async Task<IActionResult> CreatePayment([FromBody] CreatePaymentDto dto)
    {
        // The package is loaded eagerly because the response reads its name and photo count.
        var order = await _context.Orders
            .Include(o => o.Package)
            .FirstOrDefaultAsync(o => o.Id == dto.OrderId);

        if (order == null)
        {
            return NotFound(new { message = "Order not found" });
        }

        // Call PayNoi API to create dynamic QR
        var paynoiRequest = new
        {
            @operator = "create",
            apikey = _configuration["PayNoi:ApiKey"],
            amount = order.TotalAmount,
            invoice = order.OrderNumber,
            keyid = _configuration["PayNoi:KeyId"],
            account = _configuration["PayNoi:Account"],
            ewallet = "1"
        };

        // The amount and invoice sent to the gateway come from the stored order, not from the
        // request body, so the client cannot choose the charged amount.
        var content = new StringContent(
            JsonSerializer.Serialize(paynoiRequest),
            System.Text.Encoding.UTF8,
            "application/json"
        );

        var response = await _httpClient.PostAsync(_configuration["PayNoi:BaseUrl"], content);

        // On a gateway failure nothing is written, so no Payment row exists for that attempt.
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError($"PayNoi API error: {response.StatusCode}");
            return StatusCode(500, new { message = "Payment gateway error" });
        }

        var responseJson = await response.Content.ReadAsStringAsync();
        // The response is bound as dynamic, so each GetProperty call below is resolved at run
        // time; a missing trans_id, expire_at or qr_image_base64 throws and ends the request with
        // an unhandled exception after the gateway has already created the transaction.
        var paynoiResponse = JsonSerializer.Deserialize<dynamic>(responseJson);

        // Save payment
        var payment = new Payment
        {
            OrderId = order.Id,
            TransactionId = paynoiResponse!.GetProperty("trans_id").GetString()!,
            Amount = order.TotalAmount,
            Status = PaymentStatus.Pending,
            Gateway = "paynoi",
            PaymentMethod = "promptpay",
            CreatedAt = DateTime.UtcNow,
            ExpireAt = DateTime.Parse(paynoiResponse!.GetProperty("expire_at").GetString())
        };

        // The payment is saved only after the gateway has returned its transaction id, which later
        // lookups in this controller use as the key.
        _context.Payments.Add(payment);
        await _context.SaveChangesAsync();

        _logger.LogInformation($"Payment created: {payment.TransactionId} for order {order.OrderNumber}");

        // The QR image is returned to the caller but is never stored, so it cannot be fetched
        // again from this API.
        return Ok(new
        {
            success = true,
            transactionId = payment.TransactionId,
            qrCode = paynoiResponse!.GetProperty("qr_image_base64").GetString(),
            amount = payment.Amount,
            expireAt = payment.ExpireAt,
            order = new
            {
                orderNumber = order.OrderNumber,
                package = order.Package.PackageName,
                photoCount = order.Package.PhotoCount
            }
        });
    }

    /// <summary>
    /// Polls the gateway and only moves a payment forward to Completed; any other gateway status,
    /// or a failed gateway call, leaves the stored record unchanged and returns it as it is.
    /// </summary>
    [HttpGet("{transactionId}/status")]
    [Authorize]
    public async Task<IActionResult> CheckPaymentStatus(string transactionId)
    {
        var payment = await _context.Payments
            .FirstOrDefaultAsync(p => p.TransactionId == transactionId);

        if (payment == null)
            return NotFound();

        // Check status from PayNoi
        var checkRequest = new
        {
            @operator = "check",
            apikey = _configuration["PayNoi:ApiKey"],
            trans_id = transactionId
        };

        var content = new StringContent(
            JsonSerializer.Serialize(checkRequest),
            System.Text.Encoding.UTF8,
            "application/json"
        );

        var response = await _httpClient.PostAsync(_configuration["PayNoi:BaseUrl"], content);

        if (response.IsSuccessStatusCode)
        {
            var responseJson = await response.Content.ReadAsStringAsync();
            var result = JsonSerializer.Deserialize<dynamic>(responseJson);

            var paymentStatus = result!.GetProperty("payment_status").GetString();

            // The second condition makes repeated polls idempotent: an already completed payment
            // is not stamped again and its order is not rewritten.
            if (paymentStatus == "completed" && payment.Status != PaymentStatus.Completed)
            {
                payment.Status = PaymentStatus.Completed;
                payment.ProcessedAt = DateTime.UtcNow;

                // Update order
                var order = await _context.Orders.FindAsync(payment.OrderId);
                // The payment and order changes are saved together in one SaveChangesAsync call,
                // so the order is marked Paid only together with its payment.
                if (order != null)
                {
                    order.Status = OrderStatus.Paid;
                    order.PaymentStatus = PaymentStatus.Completed;
                }

                await _context.SaveChangesAsync();

                _logger.LogInformation($"Payment completed: {transactionId}");
            }
        }

        return Ok(new
        {
            transactionId = payment.TransactionId,
            status = payment.Status.ToString(),
            amount = payment.Amount,
            createdAt = payment.CreatedAt,
            processedAt = payment.ProcessedAt
        });
    }

    /// <summary>
    /// Receives gateway callbacks without authentication and uses the callback's own status only
    /// for logging; the stored state follows the status returned by a fresh gateway query.
    /// </summary>
    [HttpPost("webhook")]
    [AllowAnonymous]
    public async Task<IActionResult> PaymentWebhook([FromBody] dynamic webhook)
    {
        try
        {
            // Both ids are read from the data object of the callback body; if either is missing,
            // the exception is caught below and 500 is returned.
            string transactionId = webhook.GetProperty("data").GetProperty("trans_id").GetString();
            string paymentStatus = webhook.GetProperty("data").GetProperty("payment_status").GetString();

            var payment = await _context.Payments
                .FirstOrDefaultAsync(p => p.TransactionId == transactionId);

            // An unknown transaction id is still answered with result 1, so the callback is
            // acknowledged without any change.
            if (payment != null)
            {
                // Confirm the reported status with PayNoi before updating the payment
                string? confirmedStatus = await QueryGatewayPaymentStatusAsync(transactionId);
                // Returning 500 here leaves the payment untouched.
                if (confirmedStatus == null)
                {
                    _logger.LogError($"Unable to confirm payment status with PayNoi: {transactionId}");
                    return StatusCode(500);
                }

                if (confirmedStatus != paymentStatus)
                {
                    _logger.LogWarning($"Payment webhook status {paymentStatus} differs from gateway status {confirmedStatus} for {transactionId}");
                }

                // Example: the callback says completed but the gateway says pending; a warning is
                // logged and the method returns below with no change.
                paymentStatus = confirmedStatus;
                // Pending is not final, and a completed payment stays completed.
                if (paymentStatus == "pending" || payment.Status == PaymentStatus.Completed)
                    return Ok(new { result = 1 });
                // Any confirmed status other than completed or pending, such as failed or expired,
                // is stored as Failed.
                payment.Status = paymentStatus == "completed" ? PaymentStatus.Completed : PaymentStatus.Failed;
                payment.ProcessedAt = DateTime.UtcNow;

                // Only a completed payment updates the order; a failed payment leaves the order's
                // status as it was.
                if (payment.Status == PaymentStatus.Completed)
                {
                    var order = await _context.Orders.FindAsync(payment.OrderId);
                    if (order != null)
                    {
                        order.Status = OrderStatus.Paid;
                        order.PaymentStatus = PaymentStatus.Completed;
                    }
                }

                await _context.SaveChangesAsync();

                _logger.LogInformation($"Payment webhook processed: {transactionId} - {paymentStatus}");
            }

            // The result value 1 is the acknowledgement sent back on every successful path,
            // including no-op ones.
            return Ok(new { result = 1 });
        }
        catch (Exception ex)
        {
            // Every exception, including lookup, gateway and database errors, turns into a 500
            // response.
            _logger.LogError(ex, "Error processing payment webhook");
            return StatusCode(500);
        }
    }

    /// <summary>
    /// Returns the gateway's payment_status string, or null when the gateway answers with a
    /// non-success HTTP status; a missing payment_status property throws rather than returning
    /// null.
    /// </summary>
    private async Task<string?> QueryGatewayPaymentStatusAsync(string transactionId)
    {
        var checkRequest = new
        {
            @operator = "check",
            apikey = _configuration["PayNoi:ApiKey"],
            trans_id = transactionId
        };

        var content = new StringContent(
            JsonSerializer.Serialize(checkRequest),
            System.Text.Encoding.UTF8,
            "application/json"
        );

        var response = await _httpClient.PostAsync(_configuration["PayNoi:BaseUrl"], content);
        if (!response.IsSuccessStatusCode)
            return null;

        var responseJson = await response.Content.ReadAsStringAsync();
        // JsonDocument is disposed at the end of the method, which is why the status is copied out
        // as a string first.
        using var result = JsonDocument.Parse(responseJson);
        return result.RootElement.GetProperty("payment_status").GetString();
    }
}
