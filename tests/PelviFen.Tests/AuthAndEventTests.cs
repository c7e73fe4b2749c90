/*
 * Checks sign-in, password change, and event creation, update, listing and photo listing against
 * the shared Kestrel host. Calls go through HTTP clients of several roles, with direct database
 * changes where a state cannot be reached through the API. All tests share one database with the
 * other collection classes. So each test makes its own users and events, and expected totals are
 * counted from the database instead of assumed.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using PelviFen.Shared.Enums;

namespace PelviFen.Tests;

[Collection("api")]
public class AuthAndEventTests
{
    private readonly ApiFixture _api;

    public AuthAndEventTests(ApiFixture api) => _api = api;

    [Fact]
    public async Task SeededUsersSignInAndWrongPasswordGets401()
    {
        var admin = await _api.AdminAsync();
        // These two helpers throw if login fails, so simply calling them checks that the seeded
        // photographer and customer can sign in.
        await _api.PhotographerAsync();
        await _api.CustomerAsync();
        Assert.NotNull(admin.DefaultRequestHeaders.Authorization);

        var anonymous = await ApiFixture.ClientAsync(_api.Factory);
        var wrong = await anonymous.PostAsJsonAsync("/api/auth/login", new { email = ApiFixture.AdminEmail, password = "wrong" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);

        var inactive = _api.CreateUser(UserRole.Customer);
        // The user is loaded through the tracked context so that Db's SaveChanges stores IsActive
        // = false. After that, a correct password gets the same 401 as a wrong one.
        _api.Db(c => c.Users.Find(inactive.Id)!.IsActive = false);
        var blocked = await anonymous.PostAsJsonAsync("/api/auth/login", new { email = inactive.Email, password = "Test@123" });
        Assert.Equal(HttpStatusCode.Unauthorized, blocked.StatusCode);
    }

    [Fact]
    public async Task PasswordChangeSignsInWithTheNewPasswordOnly()
    {
        var user = _api.CreateUser(UserRole.Customer, "Old@123");
        var client = await ApiFixture.ClientAsync(_api.Factory);
        // The body is a bare JSON string holding the new password. The three calls check that no
        // token gets 401, another customer gets 403, and only the user's own token succeeds.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PutAsJsonAsync($"/users/{user.Id}", "New@456")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await (await _api.CustomerAsync()).PutAsJsonAsync($"/users/{user.Id}", "New@456")).StatusCode);

        (await (await ApiFixture.ClientAsync(_api.Factory, user.Email, "Old@123")).PutAsJsonAsync($"/users/{user.Id}", "New@456")).EnsureSuccessStatusCode();

        // The same anonymous client signs in only to check status codes; it does not keep a token.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/auth/login", new { email = user.Email, password = "New@456" })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/auth/login", new { email = user.Email, password = "Old@123" })).StatusCode);
        // Id 0 is used as an id no user has, so the admin gets 404 and not a validation error.
        Assert.Equal(HttpStatusCode.NotFound, (await (await _api.AdminAsync()).PutAsJsonAsync("/users/0", "x")).StatusCode);
    }

    [Fact]
    public async Task CreateEventAsAdminMakesFourPackagesAndOthersAreRefused()
    {
        var admin = await _api.AdminAsync();
        var created = await admin.PostAsJsonAsync("/api/event", new { name = "Marathon", eventDate = "2026-12-20T07:00:00", location = "Chiang Mai", venue = "Old City" });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data").GetProperty("id").GetInt32();

        var anonymous = await ApiFixture.ClientAsync(_api.Factory);
        var one = await anonymous.GetFromJsonAsync<JsonElement>($"/api/event/{id}");
        // The event is readable anonymously, and its creator is the seeded admin's display name.
        Assert.Equal("System Administrator", one.GetProperty("creator").GetProperty("name").GetString());
        Assert.Equal(4, one.GetProperty("pricings").GetArrayLength());
        Assert.Equal("Draft", one.GetProperty("status").GetString());

        var packages = await anonymous.GetFromJsonAsync<JsonElement>($"/api/event/{id}/packages");
        // The packages come back in ascending price order; the next two lines pin the per-photo
        // prices of the second and last packages.
        Assert.Equal(new[] { 79m, 299m, 499m, 1499m }, packages.EnumerateArray().Select(p => p.GetProperty("price").GetDecimal()));
        Assert.Equal(59.8m, packages[1].GetProperty("pricePerPhoto").GetDecimal());
        Assert.Equal(0m, packages[3].GetProperty("pricePerPhoto").GetDecimal());

        var body = new { name = "x", eventDate = "2026-12-20T07:00:00" };
        // Refusals are checked from the customer (403), the anonymous client (401) and a missing
        // event (404).
        Assert.Equal(HttpStatusCode.Forbidden, (await (await _api.CustomerAsync()).PostAsJsonAsync("/api/event", body)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsJsonAsync("/api/event", body)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await anonymous.GetAsync("/api/event/0")).StatusCode);
    }

    [Fact]
    public async Task UpdateKeepsWhatThePartialBodyLeavesOutAndSkipsAnUnknownStatus()
    {
        var id = await _api.CreateEventAsync();
        var admin = await _api.AdminAsync();

        (await admin.PutAsJsonAsync($"/api/event/{id}", new { venue = "Hall 2", status = "Live", salesEnabled = true })).EnsureSuccessStatusCode();
        (await admin.PutAsJsonAsync($"/api/event/{id}", new { status = "Nonsense" })).EnsureSuccessStatusCode();

        var one = await admin.GetFromJsonAsync<JsonElement>($"/api/event/{id}");
        Assert.Equal("Hall 2", one.GetProperty("venue").GetString());
        Assert.Equal("Bangkok", one.GetProperty("location").GetString());
        Assert.StartsWith("Event ", one.GetProperty("name").GetString());
        Assert.Equal("Live", one.GetProperty("status").GetString());
        Assert.True(one.GetProperty("salesEnabled").GetBoolean());
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PutAsJsonAsync("/api/event/0", new { venue = "x" })).StatusCode);
    }

    [Fact]
    public async Task ListFiltersByStatusAndSalesAndPagesWithTotals()
    {
        // Three new Closed events guarantee at least three matches. CreateEventAsync never enables
        // sales, so they also fit the salesEnabled=false filter.
        for (var i = 0; i < 3; i++) await _api.CreateEventAsync("Closed");
        var client = await ApiFixture.ClientAsync(_api.Factory);
        // The expected total is counted after the inserts, because earlier tests may have left
        // other Closed events.
        var closedTotal = _api.Db(c => c.Events.Count(e => e.Status == EventStatus.Closed && !e.SalesEnabled));

        var page = await client.GetFromJsonAsync<JsonElement>("/api/event?status=Closed&salesEnabled=false&page=2&pageSize=2");
        Assert.Equal(closedTotal, page.GetProperty("total").GetInt32());
        // Pages round up: a total of 3 gives (3+1)/2 = 2 pages, and page 2 holds Math.Min(2, 1) =
        // 1 event; a total of 5 gives 3 pages with 2 on page 2.
        Assert.Equal((closedTotal + 1) / 2, page.GetProperty("totalPages").GetInt32());
        Assert.Equal(2, page.GetProperty("page").GetInt32());
        Assert.Equal(Math.Min(2, closedTotal - 2), page.GetProperty("data").GetArrayLength());
        Assert.All(page.GetProperty("data").EnumerateArray(), e => Assert.Equal("Closed", e.GetProperty("status").GetString()));

        // An unknown status is ignored: the list is the unfiltered one, with the defaults page 1 and 20.
        var all = await client.GetFromJsonAsync<JsonElement>("/api/event?status=Nonsense");
        // The expected total is every event in the database, since no filter applies.
        Assert.Equal(_api.Db(c => c.Events.Count()), all.GetProperty("total").GetInt32());
        Assert.Equal(20, all.GetProperty("pageSize").GetInt32());
        Assert.Equal(1, all.GetProperty("page").GetInt32());
    }

    [Fact]
    public async Task EventPhotosListsOnlyApprovedOnes()
    {
        var id = await _api.CreateEventAsync("Preparing");
        // Seeds 11 and 12 are approved; seed 13 stays unapproved and must not appear in the list.
        var approved = await _api.UploadAsync(id, true, 11, 12);
        await _api.UploadAsync(id, false, 13);

        // pageSize=1 over two approved photos gives 2 pages; the check only asks that the first
        // item is one of the approved ids, not which one.
        var list = await (await ApiFixture.ClientAsync(_api.Factory)).GetFromJsonAsync<JsonElement>($"/api/event/{id}/photos?pageSize=1");
        Assert.Equal(2, list.GetProperty("total").GetInt32());
        Assert.Equal(2, list.GetProperty("totalPages").GetInt32());
        Assert.Contains(list.GetProperty("data")[0].GetProperty("id").GetInt32(), approved);
    }
}
