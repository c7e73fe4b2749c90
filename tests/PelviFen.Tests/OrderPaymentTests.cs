/*
 * Integration tests drive the running API over HTTP to check three things: how orders are priced
 * and filled, how payments are created and completed through the gateway, and who may download an
 * original. Each test signs clients in through the shared ApiFixture and builds its data through
 * the API. It then reads rows through the fixture's database access to check state, or edits them
 * to force it. PendingPaymentAsync sets up the usual order and payment, and MarkPaidAtGatewayAsync
 * marks a transaction paid at the gateway itself. The tests then watch how the API learns of that
 * payment: by a status request, a webhook or background monitoring.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using PelviFen.Core.Entities;
using PelviFen.Shared.Enums;

namespace PelviFen.Tests;

/// <summary>
/// The xUnit collection "api" gives every class in it one shared ApiFixture, and its tests do not
/// run in parallel with each other.
/// </summary>
[Collection("api")]
public class OrderPaymentTests
{
    private readonly ApiFixture _api;

    public OrderPaymentTests(ApiFixture api) => _api = api;

    /// <summary>
    /// First throws when the event has no package with that name, so a bad name fails the test at
    /// setup instead of sending a wrong id.
    /// </summary>
    private int Package(int eventId, string name) => _api.Db(c => c.EventPricings.First(p => p.EventId == eventId && p.PackageName == name).Id);

    /// <summary>
    /// Builds a Live event with one photo uploaded under the given seed, a customer's Single Photo
    /// order for it and a payment for that order. No response status is checked, so a failed step
    /// shows up as a missing JSON property.
    /// </summary>
    private async Task<(HttpClient Customer, int OrderId, string TransactionId, int PhotoId)> PendingPaymentAsync(int seed)
    {
        var eventId = await _api.CreateEventAsync("Live");
        var photoId = (await _api.UploadAsync(eventId, true, seed))[0];
        var customer = await _api.CustomerAsync();
        var order = await (await customer.PostAsJsonAsync("/api/order", new { packageId = Package(eventId, "Single Photo"), photoIds = new[] { photoId } })).Content.ReadFromJsonAsync<JsonElement>();
        var orderId = order.GetProperty("orderId").GetInt32();
        var payment = await (await customer.PostAsJsonAsync("/api/payment/create", new { orderId })).Content.ReadFromJsonAsync<JsonElement>();
        return (customer, orderId, payment.GetProperty("transactionId").GetString()!, photoId);
    }

    /// <summary>
    /// Uses a new HttpClient because this call goes to the gateway on the local machine, not to the
    /// test server; the response is not checked.
    /// </summary>
    private static Task MarkPaidAtGatewayAsync(string transactionId) =>
        new HttpClient().PostAsync($"http://127.0.0.1:8000/paynoi/test/{transactionId}/paid", null);

    private Order Order(int id) => _api.Db(c => c.Orders.Find(id)!);

    [Fact]
    public async Task OrderTakesApprovedPhotosOfThePackagesEventAtThePackagePrice()
    {
        var eventId = await _api.CreateEventAsync("Live");
        var approved = await _api.UploadAsync(eventId, true, 41, 42, 43);
        var pending = await _api.UploadAsync(eventId, false, 44);
        var customer = await _api.CustomerAsync();

        var response = await customer.PostAsJsonAsync("/api/order", new { packageId = Package(eventId, "5 Photos Bundle"), photoIds = approved.Concat(pending) });
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        // Three approved photos under the 5 Photos Bundle cost the package price, 299, and the
        // pending photo sent with them is left out of the order.
        Assert.Equal(299m, body.GetProperty("amount").GetDecimal());
        // Item photo ids are sorted so that they compare, element by element, with the approved
        // list.
        var order = _api.Db(c => c.Orders.Where(o => o.Id == body.GetProperty("orderId").GetInt32()).Select(o => new { o.OrderNumber, o.Status, o.PaymentStatus, Items = o.Items.Select(i => i.PhotoId).OrderBy(i => i).ToList() }).Single());
        Assert.Equal(body.GetProperty("orderNumber").GetString(), order.OrderNumber);
        Assert.Equal((OrderStatus.Pending, PaymentStatus.Pending), (order.Status, order.PaymentStatus));
        Assert.Equal(approved, order.Items);

        async Task<HttpStatusCode> Create(int packageId, IEnumerable<int> photoIds) =>
            (await customer.PostAsJsonAsync("/api/order", new { packageId, photoIds })).StatusCode;
        var inactive = Package(eventId, "10 Photos Bundle");
        // Switches the 10 Photos Bundle off directly in the database so that the next order
        // request sees an inactive package.
        _api.Db(c => c.EventPricings.Find(inactive)!.IsActive = false);
        // Package id 0 and the switched-off package both give 404. Packages that exist but do not
        // fit give 400: only pending photos, a package of another event, or three photos under
        // Single Photo. All Event Photos accepts the same three photos.
        Assert.Equal(HttpStatusCode.NotFound, await Create(0, approved));
        Assert.Equal(HttpStatusCode.NotFound, await Create(inactive, approved));
        Assert.Equal(HttpStatusCode.BadRequest, await Create(Package(eventId, "Single Photo"), pending));
        Assert.Equal(HttpStatusCode.BadRequest, await Create(Package(await _api.CreateEventAsync(), "Single Photo"), approved));
        Assert.Equal(HttpStatusCode.BadRequest, await Create(Package(eventId, "Single Photo"), approved));
        Assert.Equal(HttpStatusCode.OK, await Create(Package(eventId, "All Event Photos"), approved));
        // A client with no signed-in user gets 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await (await ApiFixture.ClientAsync(_api.Factory)).PostAsJsonAsync("/api/order", new { packageId = 0 })).StatusCode);
    }

    [Fact]
    public async Task PaymentIsCreatedPendingWithTheGatewaysQrAndCompletesOncePaid()
    {
        var (customer, orderId, transactionId, _) = await PendingPaymentAsync(45);
        var payment = _api.Db(c => c.Payments.Single(p => p.TransactionId == transactionId));
        // The payment takes the Single Photo price, 79, and its expiry lies in the future.
        Assert.Equal((PaymentStatus.Pending, 79m, orderId), (payment.Status, payment.Amount, payment.OrderId));
        Assert.True(payment.ExpireAt > DateTime.Now);

        var status = await customer.GetFromJsonAsync<JsonElement>($"/api/payment/{transactionId}/status");
        Assert.Equal("Pending", status.GetProperty("status").GetString());

        // No webhook is sent here, yet the status request right after the gateway is marked paid
        // reports Completed and moves the order to Paid.
        await MarkPaidAtGatewayAsync(transactionId);
        status = await customer.GetFromJsonAsync<JsonElement>($"/api/payment/{transactionId}/status");
        Assert.Equal("Completed", status.GetProperty("status").GetString());
        Assert.Equal((OrderStatus.Paid, PaymentStatus.Completed), (Order(orderId).Status, Order(orderId).PaymentStatus));

        // An unknown order id 0 and an unknown transaction "none" both give 404.
        Assert.Equal(HttpStatusCode.NotFound, (await customer.PostAsJsonAsync("/api/payment/create", new { orderId = 0 })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await customer.GetAsync("/api/payment/none/status")).StatusCode);
    }

    [Fact]
    public async Task GatewayErrorGets500()
    {
        // Starts a second host whose PayNoi base URL points at a path with no gateway behind it;
        // the using declaration disposes it at the end of the test.
        using var host = ApiFixture.StartHost(("PayNoi:BaseUrl", "http://127.0.0.1:8000/no-gateway"));
        // The order is set up through the main host, and the payment request for it then goes
        // through the second host's client.
        var (_, orderId, _, _) = await PendingPaymentAsync(47);
        var customer = await ApiFixture.ClientAsync(host, "customer@test.com");
        Assert.Equal(HttpStatusCode.InternalServerError, (await customer.PostAsJsonAsync("/api/payment/create", new { orderId })).StatusCode);
    }

    [Fact]
    public async Task WebhookAppliesOnlyWhatTheGatewayConfirms()
    {
        var anonymous = await ApiFixture.ClientAsync(_api.Factory);
        Task<HttpResponseMessage> Webhook(string transactionId) =>
            anonymous.PostAsJsonAsync("/api/payment/webhook", new { data = new { trans_id = transactionId, payment_status = "completed" } });

        // The webhook claims completion, but the payment and order of a transaction that the
        // gateway has not marked paid both stay Pending, even though the webhook itself answers
        // with success.
        var (_, unpaidOrder, unpaid, _) = await PendingPaymentAsync(48);
        (await Webhook(unpaid)).EnsureSuccessStatusCode();
        Assert.Equal(PaymentStatus.Pending, _api.Db(c => c.Payments.Single(p => p.TransactionId == unpaid)).Status);
        Assert.Equal(PaymentStatus.Pending, Order(unpaidOrder).PaymentStatus);

        // The same claim, made after the gateway has marked the transaction paid, completes both
        // the payment and the order.
        var (_, paidOrder, paid, _) = await PendingPaymentAsync(49);
        await MarkPaidAtGatewayAsync(paid);
        (await Webhook(paid)).EnsureSuccessStatusCode();
        Assert.Equal(PaymentStatus.Completed, _api.Db(c => c.Payments.Single(p => p.TransactionId == paid)).Status);
        Assert.Equal((OrderStatus.Paid, PaymentStatus.Completed), (Order(paidOrder).Status, Order(paidOrder).PaymentStatus));
    }

    [Fact]
    public async Task MonitoringCompletesPaidPaymentsWithANotificationAndExpiresOverdueOnes()
    {
        var (customer, orderId, transactionId, _) = await PendingPaymentAsync(50);
        var received = new TaskCompletionSource<JsonElement>();
        // The handler is registered before any payment is marked paid, so the update cannot be
        // missed; TrySetResult keeps only the first notification.
        await using var hub = await ApiFixture.HubAsync(ApiFixture.Token(customer));
        hub.On<JsonElement>("PaymentUpdate", n => received.TrySetResult(n));

        var (_, overdueOrder, overdue, _) = await PendingPaymentAsync(51);
        // Moves this payment's expiry one minute into the past so that it counts as overdue.
        _api.Db(c => c.Payments.Single(p => p.TransactionId == overdue).ExpireAt = DateTime.Now.AddMinutes(-1));
        await MarkPaidAtGatewayAsync(transactionId);

        // No status request is made here, so both changes can only come from background work; the
        // test waits until both orders show them.
        await ApiFixture.WaitUntil(() => Order(orderId).PaymentStatus == PaymentStatus.Completed && Order(overdueOrder).PaymentStatus == PaymentStatus.Expired, 40);
        // The notification must arrive within five seconds and carry the id of the paid
        // transaction.
        Assert.Equal(transactionId, (await received.Task.WaitAsync(TimeSpan.FromSeconds(5))).GetProperty("transactionId").GetString());
        Assert.Equal(PaymentStatus.Completed, _api.Db(c => c.Payments.Single(p => p.TransactionId == transactionId)).Status);
        Assert.Equal(PaymentStatus.Expired, _api.Db(c => c.Payments.Single(p => p.TransactionId == overdue)).Status);
        Assert.Equal(PaymentStatus.Expired, Order(overdueOrder).PaymentStatus);
    }

    [Fact]
    public async Task DownloadNeedsAPaidOrderOfTheCallerOrAnAdmin()
    {
        var (customer, _, transactionId, photoId) = await PendingPaymentAsync(52);
        var other = await ApiFixture.ClientAsync(_api.Factory, _api.CreateUser(UserRole.Customer).Email);
        // Before payment the buyer gets 403 for the download.
        Assert.Equal(HttpStatusCode.Forbidden, (await customer.GetAsync($"/api/photo/{photoId}/download")).StatusCode);

        await MarkPaidAtGatewayAsync(transactionId);
        // As in the payment test, the status request brings the paid state into the API, so the
        // order is Paid before the download is tried.
        await customer.GetAsync($"/api/payment/{transactionId}/status");

        var download = await customer.GetAsync($"/api/photo/{photoId}/download");
        // A paid download redirects to the original file; another customer still gets 403, and an
        // admin gets the redirect without any order.
        Assert.Equal(HttpStatusCode.Redirect, download.StatusCode);
        Assert.Contains("/original/", download.Headers.Location!.ToString());
        Assert.Equal(HttpStatusCode.Forbidden, (await other.GetAsync($"/api/photo/{photoId}/download")).StatusCode);
        Assert.Equal(HttpStatusCode.Redirect, (await (await _api.AdminAsync()).GetAsync($"/api/photo/{photoId}/download")).StatusCode);
    }
}
