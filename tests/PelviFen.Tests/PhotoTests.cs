/*
 * Integration tests cover photo upload, background processing, serving and moderation. They run
 * against the API and also use the storage and cache services from the same test host. Uploads go
 * through the API, and the tests then inspect the database row, the stored files and the images
 * behind redirect responses. Thumbnails, watermarks and faces appear only after processing, so
 * tests that need them first wait through ProcessedPhotoAsync or ApiFixture.WaitUntil. The
 * collection attribute places these tests with the order and payment tests, sharing one fixture.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using PelviFen.Core.Entities;
using PelviFen.Core.Interfaces;
using PelviFen.Shared.Enums;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;

namespace PelviFen.Tests;

[Collection("api")]
public class PhotoTests
{
    private readonly ApiFixture _api;

    public PhotoTests(ApiFixture api) => _api = api;

    /// <summary>
    /// Resolved from the test host's services, so the files listed or deleted here are the ones the
    /// API serves.
    /// </summary>
    private IStorageService Storage => _api.Factory.Services.GetRequiredService<IStorageService>();

    /// <summary>
    /// The waits below call this on every check so that each check reads the row again.
    /// </summary>
    private Photo Photo(int id) => _api.Db(c => c.Photos.Find(id)!);

    /// <summary>
    /// The redirect target is fetched with a plain HttpClient that has no base address, so the
    /// Location header has to be an absolute URL.
    /// </summary>
    private async Task<Image> DownloadImage(HttpResponseMessage redirect)
    {
        Assert.Equal(HttpStatusCode.Redirect, redirect.StatusCode);
        using var http = new HttpClient();
        return Image.Load(await http.GetByteArrayAsync(redirect.Headers.Location));
    }

    /// <summary>
    /// Uploads one photo with the flag true to a new Preparing event and returns only once its
    /// processing is Completed.
    /// </summary>
    private async Task<int> ProcessedPhotoAsync(int seed)
    {
        var id = (await _api.UploadAsync(await _api.CreateEventAsync("Preparing"), true, seed))[0];
        await ApiFixture.WaitUntil(() => Photo(id).ProcessingStatus == ProcessingStatus.Completed);
        return id;
    }

    [Fact]
    public async Task UploadStoresGoodFilesWithMetadataAndListsBadOnesAsFailed()
    {
        var eventId = await _api.CreateEventAsync("Preparing");
        using var withExif = Image.Load(ApiFixture.Picture(21));
        withExif.Metadata.ExifProfile = new ExifProfile();
        withExif.Metadata.ExifProfile.SetValue(ExifTag.Make, "Canon");
        // The FNumber is written as the ratio 28/10, which the upload turns into the aperture 2.8
        // checked below.
        withExif.Metadata.ExifProfile.SetValue(ExifTag.FNumber, new SixLabors.ImageSharp.Rational(28, 10));
        using var jpeg = new MemoryStream();
        withExif.SaveAsJpeg(jpeg);

        var photographer = await _api.PhotographerAsync();
        // Sends five files in one request: two real images and three that each break one rule.
        // Those three are a file with no bytes, a .txt name sent as image/jpeg, and a .jpg name
        // sent as text/plain, so the file extension and the content type are checked separately.
        var response = await photographer.PostAsync("/api/photo/upload", ApiFixture.UploadForm(eventId, false,
            ("exif.jpg", "image/jpeg", jpeg.ToArray()),
            ("plain.png", "image/png", ApiFixture.Picture(22, png: true)),
            ("empty.jpg", "image/jpeg", Array.Empty<byte>()),
            ("notes.txt", "image/jpeg", new byte[] { 1 }),
            ("fake.jpg", "text/plain", new byte[] { 1 })));

        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        // The request still gets 200. Rejected files come back in the failed list, in upload
        // order, with their messages, and only the two images get photo ids.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(new[] { "File is empty", "File type .txt is not allowed", "Invalid file type" },
            body.GetProperty("failed").EnumerateArray().Select(f => f.GetProperty("error").GetString()));
        var ids = body.GetProperty("uploaded").EnumerateArray().Select(p => p.GetProperty("photoId").GetInt32()).ToList();
        Assert.Equal(2, ids.Count);

        var exif = Photo(ids[0]);
        // Size and camera data are read from the file: 640 by 480 from the test picture, and Canon
        // and 2.8 from the EXIF written above.
        Assert.Equal((640, 480, "Canon", 2.8m), (exif.Width, exif.Height, exif.CameraMake, exif.Aperture));
        Assert.StartsWith($"events/{eventId}/original/", exif.FilePath);
        // The original is stored under the event's original folder, and a listing by its path
        // finds exactly one file.
        Assert.Single(await Storage.ListFilesAsync(exif.FilePath));
        // Both photos count toward the event total, but with the flag false neither counts as
        // approved.
        Assert.Equal((2, 0), _api.Db(c => { var e = c.Events.Find(eventId)!; return (e.TotalPhotos, e.ApprovedPhotos); }));

        // The details endpoint joins in the event, the photographer's name and the camera
        // metadata; an unknown id 0 gives 404.
        var details = await photographer.GetFromJsonAsync<JsonElement>($"/api/photo/{ids[0]}");
        Assert.Equal(eventId, details.GetProperty("event").GetProperty("id").GetInt32());
        Assert.Equal("Test Photographer", details.GetProperty("photographer").GetProperty("name").GetString());
        Assert.Equal("Canon", details.GetProperty("metadata").GetProperty("cameraMake").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await photographer.GetAsync("/api/photo/0")).StatusCode);
    }

    [Fact]
    public async Task UploadToClosedOrUnknownEventIsRefused()
    {
        var photographer = await _api.PhotographerAsync();
        var file = ("p.jpg", "image/jpeg", ApiFixture.Picture(23));
        var closed = await _api.CreateEventAsync("Closed");
        // A Closed event gives 400, an unknown event gives 404, and a customer gets 403 whatever
        // the event.
        Assert.Equal(HttpStatusCode.BadRequest, (await photographer.PostAsync("/api/photo/upload", ApiFixture.UploadForm(closed, false, file))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await photographer.PostAsync("/api/photo/upload", ApiFixture.UploadForm(0, false, file))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await (await _api.CustomerAsync()).PostAsync("/api/photo/upload", ApiFixture.UploadForm(closed, false, file))).StatusCode);
    }

    [Fact]
    public async Task ProcessingMakesResizedThumbnailsAWatermarkedPreviewAndFaces()
    {
        var id = await ProcessedPhotoAsync(24);
        var photo = Photo(id);
        Assert.Equal((ProcessingStatus.Completed, ProcessingStatus.Completed), (photo.ThumbnailStatus, photo.WatermarkStatus));
        // Face detection is awaited on its own, since the row can already be Completed overall
        // while face detection is still in progress. The single face found shows both in the
        // database and in the anonymous details response.
        await ApiFixture.WaitUntil(() => Photo(id).FaceDetectionStatus == ProcessingStatus.Completed);
        Assert.Equal(1, _api.Db(c => c.PhotoFaces.Count(f => f.PhotoId == id)));
        Assert.Equal(1, (await (await ApiFixture.ClientAsync(_api.Factory)).GetFromJsonAsync<JsonElement>($"/api/photo/{id}")).GetProperty("faces").GetInt32());

        var client = await ApiFixture.ClientAsync(_api.Factory);
        // Each size name maps to a fixed width: small 150, medium 300, large 800.
        foreach (var (size, width) in new[] { ("small", 150), ("medium", 300), ("large", 800) })
        {
            using var thumbnail = await DownloadImage(await client.GetAsync($"/api/photo/{id}/thumbnail?size={size}"));
            Assert.Equal(width, thumbnail.Width);
        }

        // The preview is the photo with a white band across its middle: brighter there, the same elsewhere.
        using var preview = (await DownloadImage(await client.GetAsync($"/api/photo/{id}/preview"))).CloneAs<SixLabors.ImageSharp.PixelFormats.Rgb24>();
        using var original = Image.Load<SixLabors.ImageSharp.PixelFormats.Rgb24>(ApiFixture.Picture(24));
        // Compares the pixel at x 10, y 240 with the same pixel of the source picture: the band
        // has to raise its RGB sum by more than 60. At x 10, y 10 the red channel may differ by no
        // more than 12 either way.
        var middle = preview[10, 240];
        Assert.True(middle.R + middle.G + middle.B > original[10, 240].R + original[10, 240].G + original[10, 240].B + 60);
        Assert.InRange(preview[10, 10].R - original[10, 10].R, -12, 12);
    }

    [Fact]
    public async Task AStepThatFailsLeavesThePhotoFailed()
    {
        var photographer = await _api.PhotographerAsync();
        var response = await photographer.PostAsync("/api/photo/upload",
            ApiFixture.UploadForm(await _api.CreateEventAsync("Preparing"), false, ("broken.jpg", "image/jpeg", new byte[] { 1, 2, 3 })));
        // Three bytes under a .jpg name and image/jpeg pass the upload checks and get a photo id;
        // only processing finds that they are not an image.
        var id = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("uploaded")[0].GetProperty("photoId").GetInt32();

        await ApiFixture.WaitUntil(() => Photo(id).ProcessingStatus == ProcessingStatus.Failed);
        // The failed thumbnail step shows on its own status as well as on the photo's overall
        // status.
        Assert.Equal(ProcessingStatus.Failed, Photo(id).ThumbnailStatus);
    }

    [Fact]
    public async Task ThumbnailIsCachedAndMadeOnDemandWhenMissing()
    {
        var id = await ProcessedPhotoAsync(25);
        var client = await ApiFixture.ClientAsync(_api.Factory);
        var cache = _api.Factory.Services.GetRequiredService<ICacheService>();
        // The small thumbnail's path is the original's with /original/ replaced by
        // /thumbnails/small/.
        var smallPath = Photo(id).FilePath.Replace("/original/", "/thumbnails/small/");

        var first = await client.GetAsync($"/api/photo/{id}/thumbnail?size=small");
        // The first request stores its redirect location in the cache under
        // photo:thumbnail:{id}:small.
        Assert.Equal(first.Headers.Location!.ToString(), await cache.GetStringAsync($"photo:thumbnail:{id}:small"));
        await Storage.DeleteFileAsync(smallPath);
        // Served from the cache: the deleted file is not looked for.
        Assert.Equal(first.Headers.Location, (await client.GetAsync($"/api/photo/{id}/thumbnail?size=small")).Headers.Location);

        // Once the cache entry is gone, the thumbnail is made again: the redirect leads to a
        // 150-pixel-wide image and the file is back in storage.
        await cache.RemoveAsync($"photo:thumbnail:{id}:small");
        using var remade = await DownloadImage(await client.GetAsync($"/api/photo/{id}/thumbnail?size=small"));
        Assert.Equal(150, remade.Width);
        Assert.Single(await Storage.ListFilesAsync(smallPath));
    }

    [Fact]
    public async Task PreviewFallsBackToTheLargeThumbnail()
    {
        var id = await ProcessedPhotoAsync(26);
        // The watermarked copy's path is the original's with /watermarked/; once it is deleted,
        // the preview redirects to the large thumbnail instead.
        await Storage.DeleteFileAsync(Photo(id).FilePath.Replace("/original/", "/watermarked/"));

        var response = await (await ApiFixture.ClientAsync(_api.Factory)).GetAsync($"/api/photo/{id}/preview");
        Assert.Contains("/thumbnails/large/", response.Headers.Location!.ToString());
        // An unknown photo id gives 404 for the preview.
        Assert.Equal(HttpStatusCode.NotFound, (await (await ApiFixture.ClientAsync(_api.Factory)).GetAsync("/api/photo/0/preview")).StatusCode);
    }

    [Fact]
    public async Task ApproveAndRejectMoveTheEventCounts()
    {
        var eventId = await _api.CreateEventAsync("Preparing");
        // A photographer's auto-approve flag leaves the photo for the admin.
        var upload = await (await _api.PhotographerAsync()).PostAsync("/api/photo/upload", ApiFixture.UploadForm(eventId, true, ("p27.jpg", "image/jpeg", ApiFixture.Picture(27))));
        var id = (await upload.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("uploaded")[0].GetProperty("photoId").GetInt32();
        var admin = await _api.AdminAsync();
        (int, int) Counts() => _api.Db(c => { var e = c.Events.Find(eventId)!; return (e.ApprovedPhotos, e.RejectedPhotos); });
        Assert.Equal((ApprovalStatus.Pending, (0, 0)), (Photo(id).ApprovalStatus, Counts()));

        (await admin.PostAsync($"/api/photo/{id}/approve", null)).EnsureSuccessStatusCode();
        Assert.Equal((1, 0), Counts());
        // Approving an approved photo is answered with a message containing "already".
        Assert.Contains("already", await (await admin.PostAsync($"/api/photo/{id}/approve", null)).Content.ReadAsStringAsync());

        (await admin.PostAsJsonAsync($"/api/photo/{id}/reject", new { reason = "blurred" })).EnsureSuccessStatusCode();
        // Rejecting moves the photo from one counter to the other: (1, 0) becomes (0, 1). A second
        // rejection is again answered with "already".
        Assert.Equal((0, 1), Counts());
        Assert.Contains("already", await (await admin.PostAsJsonAsync($"/api/photo/{id}/reject", new { reason = "again" })).Content.ReadAsStringAsync());

        (await admin.PostAsync($"/api/photo/{id}/approve", null)).EnsureSuccessStatusCode();
        // A rejected photo can be approved again, which moves the counters back to (1, 0); a
        // photographer trying to approve gets 403.
        Assert.Equal((1, 0), Counts());
        Assert.Equal(ApprovalStatus.Approved, Photo(id).ApprovalStatus);
        Assert.Equal(HttpStatusCode.Forbidden, (await (await _api.PhotographerAsync()).PostAsync($"/api/photo/{id}/approve", null)).StatusCode);
    }

    [Fact]
    public async Task DeleteRemovesFilesForOwnerButNotForOthersOrWhenPurchased()
    {
        var eventId = await _api.CreateEventAsync("Preparing");
        var ids = await _api.UploadAsync(eventId, true, 28, 29);
        // Both photos must be processed before counting, since their derived files only exist
        // afterwards.
        await ApiFixture.WaitUntil(() => ids.All(id => Photo(id).ProcessingStatus == ProcessingStatus.Completed));
        var names = ids.Select(id => Photo(id).Filename).ToList();
        async Task<int> Stored() => (await Storage.ListFilesAsync($"events/{eventId}/")).Count(f => names.Any(f.EndsWith));
        // Files are counted by names ending with either photo's Filename; 10 for two photos means
        // five per photo.
        Assert.Equal(10, await Stored());

        var other = _api.CreateUser(UserRole.Photographer);
        var stranger = await ApiFixture.ClientAsync(_api.Factory, other.Email);
        // A different photographer's delete gets 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await stranger.DeleteAsync($"/api/photo/{ids[0]}")).StatusCode);

        var owner = await _api.PhotographerAsync();
        (await owner.DeleteAsync($"/api/photo/{ids[0]}")).EnsureSuccessStatusCode();
        // The owner's delete removes all five files of the first photo and lowers both the event
        // total and the approved count to 1.
        Assert.Equal(5, await Stored());
        Assert.Equal((1, 1), _api.Db(c => { var e = c.Events.Find(eventId)!; return (e.TotalPhotos, e.ApprovedPhotos); }));

        // Orders the second photo under the event's first pricing package; once that order exists,
        // even an admin's delete is refused with 400.
        var order = await (await _api.CustomerAsync()).PostAsJsonAsync("/api/order", new { packageId = _api.Db(c => c.EventPricings.First(p => p.EventId == eventId).Id), photoIds = new[] { ids[1] } });
        order.EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.BadRequest, (await (await _api.AdminAsync()).DeleteAsync($"/api/photo/{ids[1]}")).StatusCode);
    }

    [Fact]
    public async Task MyPhotosListsOnlyTheCallersNewestFirst()
    {
        // A new photographer uploads three photos in the order 30, 31, 32, and one more photo
        // comes from the fixture's own upload, which must not appear in this photographer's list.
        var other = _api.CreateUser(UserRole.Photographer);
        var client = await ApiFixture.ClientAsync(_api.Factory, other.Email);
        var eventId = await _api.CreateEventAsync("Preparing");
        foreach (var seed in new[] { 30, 31, 32 })
            (await client.PostAsync("/api/photo/upload", ApiFixture.UploadForm(eventId, false, ($"p{seed}.jpg", "image/jpeg", ApiFixture.Picture(seed))))).EnsureSuccessStatusCode();
        await _api.UploadAsync(eventId, false, 33);

        // Page 1 with page size 2: three photos make two pages, and the two newest, p32 and p31,
        // come first.
        var page = await client.GetFromJsonAsync<JsonElement>("/api/photo/photographer/my-photos?page=1&pageSize=2");
        Assert.Equal(3, page.GetProperty("total").GetInt32());
        Assert.Equal(2, page.GetProperty("totalPages").GetInt32());
        Assert.Equal(new[] { "p32.jpg", "p31.jpg" }, page.GetProperty("data").EnumerateArray().Select(p => p.GetProperty("originalFilename").GetString()));
    }
}
