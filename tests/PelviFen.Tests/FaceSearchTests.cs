using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using PelviFen.Core.Entities;
using PelviFen.Shared.Enums;

namespace PelviFen.Tests;

[Collection("api")]
public class FaceSearchTests
{
    private readonly ApiFixture _api;

    public FaceSearchTests(ApiFixture api) => _api = api;

    /// <summary>
    /// The content type is set separately from the bytes, so type validation can be tested with a
    /// valid picture.
    /// </summary>
    private static MultipartFormDataContent Selfie(int eventId, string type, byte[] bytes)
    {
        var image = new ByteArrayContent(bytes);
        image.Headers.ContentType = new MediaTypeHeaderValue(type);
        return new MultipartFormDataContent { { new StringContent(eventId.ToString()), "EventId" }, { image, "Image", "selfie" } };
    }

    [Fact]
    public async Task SelfieFindsItsPhotoFirstThroughTheAiService()
    {
        var eventId = await _api.CreateEventAsync("Live");
        var ids = await _api.UploadAsync(eventId, true, 61, 62, 63);
        // Searching before detection completes could miss photos, so the test waits until all
        // three are marked Completed.
        await ApiFixture.WaitUntil(() => _api.Db(c => c.Photos.Count(p => ids.Contains(p.Id) && p.FaceDetectionStatus == ProcessingStatus.Completed)) == 3);

        var client = await ApiFixture.ClientAsync(_api.Factory);
        // The selfie is exactly the bytes of seed 62, the second upload, so ids[1] must be the
        // best match.
        var search = await (await client.PostAsync("/api/face/search", Selfie(eventId, "image/jpeg", ApiFixture.Picture(62)))).Content.ReadFromJsonAsync<JsonElement>();
        var statusUrl = search.GetProperty("statusUrl").GetString()!;

        JsonElement status = default;
        // WaitUntil takes a synchronous condition, so .Result blocks here; the last response is
        // kept in status for the checks below.
        await ApiFixture.WaitUntil(() => (status = client.GetFromJsonAsync<JsonElement>(statusUrl).Result).GetProperty("status").GetString() == "completed");
        var best = status.GetProperty("matches")[0];
        Assert.Equal(ids[1], best.GetProperty("photoId").GetInt32());
        Assert.True(best.GetProperty("similarity").GetDouble() > 0.99);
        Assert.Equal($"/api/photo/{ids[1]}/preview", best.GetProperty("previewUrl").GetString());
    }

    [Fact]
    public async Task SearchIsProcessingUntilResultsArriveAndBadRequestsAreRefused()
    {
        // The AI stand-in can't call back to this test-server host: the test plays its part.
        using var host = ApiFixture.StartHost();
        var client = await ApiFixture.ClientAsync(host);
        var eventId = await _api.CreateEventAsync("Live");
        var picture = ApiFixture.Picture(64, png: true);

        var search = await (await client.PostAsync("/api/face/search", Selfie(eventId, "image/png", picture))).Content.ReadFromJsonAsync<JsonElement>();
        var searchId = search.GetProperty("searchId").GetString();
        var status = await client.GetFromJsonAsync<JsonElement>($"/api/face/search/{searchId}/status");
        Assert.Equal("processing", status.GetProperty("status").GetString());

        var results = new[] { new { photoId = 7, similarity = 0.93, confidence = 0.8 } };
        // Without the key, posting results is refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync($"/api/face/search/{searchId}/results", results)).StatusCode);
        // The header stays in the client's defaults, so every later request from this client
        // carries it.
        client.DefaultRequestHeaders.Add("X-API-Key", ApiFixture.AiKey);
        (await client.PostAsJsonAsync($"/api/face/search/{searchId}/results", results)).EnsureSuccessStatusCode();
        status = await client.GetFromJsonAsync<JsonElement>($"/api/face/search/{searchId}/status");
        Assert.Equal("completed", status.GetProperty("status").GetString());
        Assert.Equal(0.93, status.GetProperty("matches")[0].GetProperty("similarity").GetDouble());

        // The rest checks refusals: an unknown search id gives 404, an empty image or a GIF gives
        // 400, and event 0 gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/face/search/unknown/status")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/face/search", Selfie(eventId, "image/png", Array.Empty<byte>()))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/face/search", Selfie(eventId, "image/gif", picture))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("/api/face/search", Selfie(0, "image/png", picture))).StatusCode);
    }

    [Fact]
    public async Task AiServiceCallsNeedTheKeyOrAnAdmin()
    {
        var eventId = await _api.CreateEventAsync("Live");
        // A photo row of its own, so that no processing marks its face detection meanwhile.
        var photoId = _api.Db(c => c.Photos.Add(new Photo { EventId = eventId, PhotographerId = c.Users.Single(u => u.Email == "photographer@test.com").Id, FilePath = "none", UploadedAt = DateTime.UtcNow }).Entity).Id;
        var admin = await _api.AdminAsync();
        // One face whose encoding is the base64 of bytes 1 to 4, so it can be found again in the
        // listing.
        var faces = new { faces = new[] { new { encodingBase64 = Convert.ToBase64String(new byte[] { 1, 2, 3, 4 }), boundingBox = new { x = 1, y = 2, width = 30, height = 40 }, confidence = 0.9, qualityScore = 0.5 } } };

        // An admin can post faces without the key, but gets 404 for a missing photo; a customer
        // gets 403.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsJsonAsync("/api/face/0/faces", faces)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await (await _api.CustomerAsync()).PostAsJsonAsync($"/api/face/{photoId}/faces", faces)).StatusCode);
        (await admin.PostAsJsonAsync($"/api/face/{photoId}/faces", faces)).EnsureSuccessStatusCode();
        // A successful post marks the photo's face detection Completed.
        Assert.Equal(ProcessingStatus.Completed, _api.Db(c => c.Photos.Find(photoId)!.FaceDetectionStatus));

        var client = await ApiFixture.ClientAsync(_api.Factory);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync($"/api/face/events/{eventId}/faces")).StatusCode);
        client.DefaultRequestHeaders.Add("X-API-Key", ApiFixture.AiKey);
        var listed = await client.GetFromJsonAsync<JsonElement>($"/api/face/events/{eventId}/faces");
        // Faces are picked out by the same base64 string the test sent, since the event may list
        // other faces.
        var saved = listed.GetProperty("faces").EnumerateArray().Single(f => f.GetProperty("encoding").GetString() == "AQIDBA==");
        Assert.Equal(photoId, saved.GetProperty("photoId").GetInt32());
        // The bounding box comes back as a JSON string with PascalCase names, so it is checked as
        // text.
        Assert.Contains("\"Width\":30", saved.GetProperty("boundingBox").GetString());
    }
}
