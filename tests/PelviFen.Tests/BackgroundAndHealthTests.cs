/*
 * Tests the work that happens outside a single request: startup seeding, the monitoring pass,
 * SignalR notifications and the health endpoints. Extra hosts from StartHost rerun startup, and
 * their effects are read back through the fixture's Db helper. Because this work runs
 * asynchronously, tests poll with WaitUntil or wait on TaskCompletionSource results with timeouts
 * instead of checking once.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using PelviFen.Core.Entities;
using PelviFen.Core.Interfaces;
using PelviFen.Shared.Enums;

namespace PelviFen.Tests;

[Collection("api")]
public class BackgroundAndHealthTests
{
    private readonly ApiFixture _api;

    public BackgroundAndHealthTests(ApiFixture api) => _api = api;

    [Fact]
    public async Task SeederCreatesTheAdminAndTestUsersOnceOnly()
    {
        var before = _api.Db(c => c.Users.Count());
        // Starting and disposing a second host reruns seeding; the unchanged user count shows it
        // adds nobody the second time.
        using (ApiFixture.StartHost()) { }
        Assert.Equal(before, _api.Db(c => c.Users.Count()));
        Assert.Equal(1, _api.Db(c => c.Users.Count(u => u.Email == ApiFixture.AdminEmail && u.Role == UserRole.Admin)));
        Assert.Equal(2, _api.Db(c => c.Users.Count(u => u.Email == "photographer@test.com" || u.Email == "customer@test.com")));
    }

    [Fact]
    public async Task MonitoringPassOpensReadyEventsMailsCustomersAndRecountsPhotos()
    {
        var photographerId = _api.Db(c => c.Users.Single(u => u.Email == "photographer@test.com").Id);
        // Inserts an event with TotalPhotos 0 and approved+pending photo rows. SaveChanges runs
        // first so e.Id exists before the photos reference it; ready, for example, gets 50
        // Approved rows then 2 Pending.
        int Event(EventStatus status, bool salesEnabled, int approved, int pending) => _api.Db(c =>
        {
            var e = new Event { Name = $"Monitored {Guid.NewGuid():N}", Status = status, SalesEnabled = salesEnabled, ApprovedPhotos = approved, TotalPhotos = 0, CreatedById = photographerId, EventDate = DateTime.UtcNow, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };
            c.Events.Add(e);
            c.SaveChanges();
            for (var i = 0; i < approved + pending; i++)
                c.Photos.Add(new Photo { EventId = e.Id, PhotographerId = photographerId, FilePath = "none", UploadedAt = DateTime.UtcNow, ApprovalStatus = i < approved ? ApprovalStatus.Approved : ApprovalStatus.Pending });
            return e.Id;
        });
        // Together these cases show that only a Preparing event with 50 approved photos and sales
        // off goes live. 49 photos, sales already on, or Draft status leave it unchanged, and an
        // Archived event is not recounted.
        var ready = Event(EventStatus.Preparing, false, 50, 2);
        var tooFew = Event(EventStatus.Preparing, false, 49, 0);
        var salesOn = Event(EventStatus.Preparing, true, 50, 0);
        var draft = Event(EventStatus.Draft, false, 50, 0);
        var archived = Event(EventStatus.Archived, false, 1, 1);
        Event Load(int id) => _api.Db(c => c.Events.Find(id)!);

        // The first pass runs when a host starts.
        using (var host = ApiFixture.StartHost())
            await ApiFixture.WaitUntil(() => Load(ready).TotalPhotos == 52);

        Assert.Equal((EventStatus.Live, true), (Load(ready).Status, Load(ready).SalesEnabled));
        Assert.NotNull(Load(ready).SalesStartDate);
        Assert.All(new[] { tooFew, salesOn }, id => Assert.Equal(EventStatus.Preparing, Load(id).Status));
        Assert.Equal(EventStatus.Draft, Load(draft).Status);
        // The archived event has two photo rows but keeps TotalPhotos 0.
        Assert.Equal(0, Load(archived).TotalPhotos);

        // A mail server that can't be reached does not keep the event from going live or the counts from updating.
        var unmailed = Event(EventStatus.Preparing, false, 50, 1);
        // Port 9 is meant to be unreachable for mail. The event still must become Live with its
        // count at 50 + 1 = 51.
        using (ApiFixture.StartHost(("Smtp:Port", "9")))
            await ApiFixture.WaitUntil(() => (Load(unmailed).Status, Load(unmailed).TotalPhotos) == (EventStatus.Live, 51));
        // The mail log directory comes from an environment variable, with a fixed default, and the
        // subject checked is the one mailed for the ready event in the first pass.
        var mailLog = Path.Combine(Environment.GetEnvironmentVariable("PELVIFEN_LOGS") ?? "/tmp/pelvifen", "smtp.log");
        await ApiFixture.WaitUntil(() => File.ReadAllText(mailLog).Contains($"Subject: {Load(ready).Name} is now live"), 10);
    }

    [Fact]
    public async Task HubDeliversToUsersRolesEventGroupsAndEveryone()
    {
        var photographer = await _api.PhotographerAsync();
        // One connection carries the photographer's token and one is anonymous, so user-targeted
        // and group-targeted messages can be told apart.
        await using var photographerHub = await ApiFixture.HubAsync(ApiFixture.Token(photographer));
        await using var anonymousHub = await ApiFixture.HubAsync();
        // TrySetResult keeps the first message; any repeats are ignored instead of throwing.
        var uploaded = new TaskCompletionSource<JsonElement>();
        var processed = new TaskCompletionSource<JsonElement>();
        var goLive = new TaskCompletionSource<JsonElement>();
        photographerHub.On<JsonElement>("PhotoUpdate", n => processed.TrySetResult(n));
        anonymousHub.On<JsonElement>("PhotosUploaded", n => uploaded.TrySetResult(n));
        anonymousHub.On<JsonElement>("EventGoLive", n => goLive.TrySetResult(n));

        var eventId = await _api.CreateEventAsync("Preparing");
        // The anonymous connection joins the event's group before the upload, so it receives the
        // group message sent during the upload.
        await anonymousHub.InvokeAsync("JoinEvent", eventId);
        var photoId = (await _api.UploadAsync(eventId, false, 71))[0];

        Assert.Equal(1, (await uploaded.Task.WaitAsync(TimeSpan.FromSeconds(10))).GetProperty("count").GetInt32());
        // PhotoUpdate arrives only after processing finishes, so it gets a longer wait than the
        // upload notice.
        Assert.Equal(photoId, (await processed.Task.WaitAsync(TimeSpan.FromSeconds(30))).GetProperty("photoId").GetInt32());

        using var scope = _api.Factory.Services.CreateScope();
        // The service is called directly with an unsaved Event that has only Id and Name set, so
        // no monitoring pass is needed to trigger go-live.
        await scope.ServiceProvider.GetRequiredService<INotificationService>().NotifyEventGoLive(new Event { Id = eventId, Name = "Go" });
        Assert.Equal(eventId, (await goLive.Task.WaitAsync(TimeSpan.FromSeconds(10))).GetProperty("eventId").GetInt32());
    }

    [Fact]
    public async Task AdminsGetTheStartupAlert()
    {
        // A fresh host is used so its startup alert is sent while this test is listening.
        using var host = ApiFixture.StartHost();
        var alert = new TaskCompletionSource<JsonElement>();
        // The admin token comes from the new host itself, and the connection goes through that
        // host's test server.
        await using var hub = await ApiFixture.HubAsync(ApiFixture.Token(await ApiFixture.ClientAsync(host, ApiFixture.AdminEmail, ApiFixture.AdminPassword)), host);
        hub.On<JsonElement>("SystemAlert", n => alert.TrySetResult(n));

        Assert.Equal("info", (await alert.Task.WaitAsync(TimeSpan.FromSeconds(15))).GetProperty("level").GetString());
    }

    [Fact]
    public async Task HealthListsEachCheckAndReadinessFollowsThem()
    {
        var client = await ApiFixture.ClientAsync(_api.Factory);
        var health = await client.GetFromJsonAsync<JsonElement>("/api/health");
        Assert.Equal(new[] { "database", "redis", "minio", "payment_gateway", "disk" }, health.GetProperty("checks").EnumerateArray().Select(c => c.GetProperty("name").GetString()));
        // Only the first four checks must be Healthy; the disk check may not be.
        Assert.All(health.GetProperty("checks").EnumerateArray().Take(4), c => Assert.Equal("Healthy", c.GetProperty("status").GetString()));
        Assert.Equal("alive", (await client.GetFromJsonAsync<JsonElement>("/api/health/live")).GetProperty("status").GetString());
        // Ready only when every check, the disk's too, is Healthy.
        var allHealthy = health.GetProperty("status").GetString() == "Healthy";
        Assert.Equal(allHealthy ? HttpStatusCode.OK : HttpStatusCode.ServiceUnavailable, (await client.GetAsync("/api/health/ready")).StatusCode);

        // Pointing the payment gateway at an unreachable port fails its check, which makes
        // readiness 503 with "not ready" and the full report 503 as well.
        using var host = ApiFixture.StartHost(("PayNoi:BaseUrl", "http://127.0.0.1:9"));
        var down = await (await ApiFixture.ClientAsync(host)).GetAsync("/api/health/ready");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, down.StatusCode);
        Assert.Contains("not ready", await down.Content.ReadAsStringAsync());
        var report = await (await ApiFixture.ClientAsync(host)).GetAsync("/api/health");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, report.StatusCode);
    }
}
