// Plain stand-in for the outside AI face service. Real face recognition would outgrow its callers,
// so each image counts as one face filling the whole frame, and its encoding is the image shrunk
// to 8x8 grey pixels (FaceEncoding below). Both calls answer at once and work afterwards:
// - POST /api/photos/detect-faces reads the photo from the S3 server and saves its face through
//   the API's POST /api/face/{photoId}/faces, signed in as the seeded admin;
// - POST /api/face/search compares a selfie with the event's faces and posts the matches to the
//   callbackUrl it was given.
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Minio;
using Minio.DataModel.Args;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace StandIns;

public class FaceService
{
    private readonly IConfiguration _configuration;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<FaceService> _logger;
    private readonly IMinioClient _minio;

    public FaceService(IConfiguration configuration, IHttpClientFactory httpClientFactory, ILogger<FaceService> logger)
    {
        _configuration = configuration;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _minio = new MinioClient()
            .WithEndpoint(configuration["MinIO:Endpoint"])
            .WithCredentials(configuration["MinIO:AccessKey"], configuration["MinIO:SecretKey"])
            .Build();
    }

    public record DetectRequest(int PhotoId, string FilePath);
    public record SearchRequest(string SearchId, int EventId, string ImageBase64, string CallbackUrl);
    public record EventFace(int PhotoId, string Encoding, double Confidence);
    public record EventFaces(List<EventFace> Faces);

    public void Map(WebApplication app)
    {
        app.MapPost("/api/photos/detect-faces", (DetectRequest request) =>
        {
            RunInBackground(() => DetectAsync(request), $"face detection of photo {request.PhotoId}");
            return Results.Accepted();
        });
        app.MapPost("/api/face/search", (SearchRequest request) =>
        {
            RunInBackground(() => SearchAsync(request), $"face search {request.SearchId}");
            return Results.Accepted();
        });
    }

    private void RunInBackground(Func<Task> work, string what)
    {
        _ = Task.Run(async () =>
        {
            try { await work(); _logger.LogInformation("Done: {What}", what); }
            catch (Exception ex) { _logger.LogError(ex, "Failed: {What}", what); }
        });
    }

    private async Task DetectAsync(DetectRequest request)
    {
        using var photo = new MemoryStream();
        await _minio.GetObjectAsync(new GetObjectArgs()
            .WithBucket(_configuration["MinIO:BucketName"])
            .WithObject(request.FilePath)
            .WithCallbackStream((stream, token) => stream.CopyToAsync(photo, token)));
        using var image = Image.Load<L8>(photo.ToArray());
        var face = new
        {
            encodingBase64 = Convert.ToBase64String(FaceEncoding.ToBytes(FaceEncoding.Compute(image, out var contrast))),
            boundingBox = new { x = 0, y = 0, width = image.Width, height = image.Height },
            confidence = Math.Min(1.0, contrast / 64.0),
            qualityScore = Math.Min(1.0, image.Width * (double)image.Height / 1_000_000)
        };

        var client = _httpClientFactory.CreateClient();
        var login = await client.PostAsJsonAsync($"{_configuration["Api:BaseUrl"]}/api/auth/login",
            new { email = _configuration["Api:AdminEmail"], password = _configuration["Api:AdminPassword"] });
        login.EnsureSuccessStatusCode();
        var token = (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var saved = await client.PostAsJsonAsync($"{_configuration["Api:BaseUrl"]}/api/face/{request.PhotoId}/faces", new { faces = new[] { face } });
        saved.EnsureSuccessStatusCode();
    }

    private async Task SearchAsync(SearchRequest request)
    {
        using var selfie = Image.Load<L8>(Convert.FromBase64String(request.ImageBase64));
        var selfieEncoding = FaceEncoding.Compute(selfie, out _);

        var client = _httpClientFactory.CreateClient();
        client.DefaultRequestHeaders.Add("X-API-Key", _configuration["Api:Key"]);
        var eventFaces = await client.GetFromJsonAsync<EventFaces>($"{_configuration["Api:BaseUrl"]}/api/face/events/{request.EventId}/faces");
        var threshold = double.Parse(_configuration["FaceSearch:Threshold"] ?? "0.8", System.Globalization.CultureInfo.InvariantCulture);
        var matches = eventFaces!.Faces
            .Select(f => new
            {
                photoId = f.PhotoId,
                similarity = FaceEncoding.Similarity(selfieEncoding, FaceEncoding.FromBytes(Convert.FromBase64String(f.Encoding))),
                confidence = f.Confidence
            })
            .Where(m => m.similarity >= threshold)
            .OrderByDescending(m => m.similarity)
            .ToList();

        var posted = await client.PostAsJsonAsync(request.CallbackUrl, matches);
        posted.EnsureSuccessStatusCode();
    }
}

/// <summary>
/// The one face encoding, for detection and search alike: the image shrunk to 8x8 grey pixels, less
/// their mean, scaled to unit length, so the cosine similarity of two encodings is their dot product.
/// </summary>
public static class FaceEncoding
{
    private const int Side = 8;

    public static float[] Compute(Image<L8> image, out double contrast)
    {
        using var small = image.Clone(x => x.Resize(Side, Side));
        var values = new float[Side * Side];
        for (var y = 0; y < Side; y++)
            for (var x = 0; x < Side; x++)
                values[y * Side + x] = small[x, y].PackedValue;

        var mean = values.Average();
        for (var i = 0; i < values.Length; i++) values[i] -= mean;
        var length = Math.Sqrt(values.Sum(v => (double)v * v));
        contrast = length / Side;
        if (length > 0)
            for (var i = 0; i < values.Length; i++) values[i] = (float)(values[i] / length);
        return values;
    }

    public static double Similarity(float[] a, float[] b) => a.Zip(b, (x, y) => (double)x * y).Sum();

    public static byte[] ToBytes(float[] encoding) => System.Runtime.InteropServices.MemoryMarshal.AsBytes(encoding.AsSpan()).ToArray();

    public static float[] FromBytes(byte[] bytes) => System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(bytes).ToArray();
}
