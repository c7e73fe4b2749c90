// Billing stand-in for the PayNoi PromptPay gateway. It answers PaymentController's and
// PaymentMonitoringService's JSON posts: "create" makes a transaction with a QR image of the
// invoice and amount, "check" answers its payment_status. Every transaction stays unpaid
// ("pending") unless a test's own call to POST {base}/test/{transId}/paid marks it paid.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using QRCoder;

namespace StandIns;

public class PayNoiGateway
{
    private readonly ConcurrentDictionary<string, bool> _paid = new();

    public void Map(WebApplication app)
    {
        app.MapPost("/paynoi", async (HttpRequest request) =>
        {
            using var body = await JsonDocument.ParseAsync(request.Body);
            var root = body.RootElement;
            switch (root.GetProperty("operator").GetString())
            {
                case "create":
                    var transId = "PN" + Guid.NewGuid().ToString("N")[..16].ToUpperInvariant();
                    var amount = root.GetProperty("amount").GetDecimal();
                    var payload = $"PROMPTPAY|{root.GetProperty("account").GetString()}|{root.GetProperty("invoice").GetString()}|{amount.ToString("0.00", CultureInfo.InvariantCulture)}";
                    using (var qr = new QRCodeGenerator().CreateQrCode(payload, QRCodeGenerator.ECCLevel.M))
                    {
                        _paid[transId] = false;
                        return Results.Ok(new
                        {
                            trans_id = transId,
                            amount,
                            expire_at = DateTime.UtcNow.AddMinutes(15).ToString("o"),
                            qr_image_base64 = Convert.ToBase64String(new PngByteQRCode(qr).GetGraphic(8))
                        });
                    }
                case "check":
                    var id = root.GetProperty("trans_id").GetString() ?? "";
                    return _paid.TryGetValue(id, out var paid)
                        ? Results.Ok(new { trans_id = id, payment_status = paid ? "completed" : "pending" })
                        : Results.NotFound(new { error = "unknown transaction" });
                default:
                    return Results.BadRequest(new { error = "unknown operator" });
            }
        });

        app.MapPost("/paynoi/test/{transId}/paid", (string transId) =>
            _paid.ContainsKey(transId) ? Results.Ok(_paid[transId] = true) : Results.NotFound());
    }
}
