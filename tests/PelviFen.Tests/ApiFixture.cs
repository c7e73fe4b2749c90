using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using PelviFen.Core.Entities;
using PelviFen.Infrastructure.Data;
using PelviFen.Shared.Enums;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace PelviFen.Tests;

/// <summary>
/// xUnit builds one ApiFixture for every class marked [Collection("api")] and runs those classes
/// one after another, so they share the single port-5000 server and its database.
/// </summary>
[CollectionDefinition("api")]
public class ApiCollection : ICollectionFixture<ApiFixture> { }

/// <summary>
/// The real Program on Kestrel at 127.0.0.1:5000, where the AI stand-in calls back, against the
/// services that stubs/services.sh starts.
/// </summary>
public class ApiFixture : IDisposable
{
    public const string AdminEmail = "admin@photo-shop.example";
    public const string AdminPassword = "CHANGE_ME_ADMIN_PASSWORD";
    /// <summary>
    /// Tests acting as the AI service send this as the X-API-Key header; without it those endpoints
    /// answer 401.
    /// </summary>
    public const string AiKey = "<AI_SERVICE_API_KEY>";

    public WebApplicationFactory<Program> Factory { get; }

    public ApiFixture()
    {
        // AdminSeeder reads the variable itself to seed the test photographer and customer.
        Environment.SetEnvironmentVariable("ASPNETCORE_ENVIRONMENT", "Development");
        Factory = new WebApplicationFactory<Program>();
        Factory.UseKestrel(options => options.Listen(IPAddress.Loopback, 5000));
        Factory.ClientOptions.BaseAddress = new Uri("http://127.0.0.1:5000");
        // Starting eagerly means the port is listening and startup work has begun before the first
        // test runs.
        Factory.StartServer();
    }

    public void Dispose() => Factory.Dispose();

    /// <summary>Another host of the real Program on a test server, with settings changed.</summary>
    public static WebApplicationFactory<Program> StartHost(params (string Key, string Value)[] settings)
    {
        // Each key/value overrides configuration for this host only, for example ("Smtp:Port",
        // "9"); the fixture's own host keeps its settings.
        var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
        {
            foreach (var (key, value) in settings) builder.UseSetting(key, value);
        });
        // Starting the host runs Program's startup, so seeding and background work happen again
        // for each host.
        factory.StartServer();
        return factory;
    }

    /// <summary>
    /// The default password matches the one CreateUser hashes by default. Redirects are never
    /// followed, so tests see redirect status codes as they are.
    /// </summary>
    public static async Task<HttpClient> ClientAsync(WebApplicationFactory<Program> factory, string? email = null, string password = "Test@123")
    {
        // The Kestrel host's own client follows redirects whatever it is told, so it gets a plain one.
        var client = factory.ClientOptions.BaseAddress.Host == "127.0.0.1"
            ? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = factory.ClientOptions.BaseAddress }
            : factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        // With no email the client stays anonymous.
        if (email != null)
        {
            var response = await client.PostAsJsonAsync("/api/auth/login", new { email, password });
            // A refused login throws here, so a helper such as CustomerAsync fails the calling
            // test if its user cannot sign in.
            response.EnsureSuccessStatusCode();
            var token = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        return client;
    }

    public Task<HttpClient> AdminAsync() => ClientAsync(Factory, AdminEmail, AdminPassword);
    public Task<HttpClient> PhotographerAsync() => ClientAsync(Factory, "photographer@test.com");
    public Task<HttpClient> CustomerAsync() => ClientAsync(Factory, "customer@test.com");

    public T Db<T>(Func<ApplicationDbContext, T> query) => Db(Factory, query);

    /// <summary>
    /// The query runs before SaveChanges, so an entity added inside it gets its generated Id before
    /// the result is returned; CreateUser and the photo insert in FaceSearchTests rely on this.
    /// </summary>
    public static T Db<T>(WebApplicationFactory<Program> factory, Func<ApplicationDbContext, T> query)
    {
        using var scope = factory.Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var result = query(context);
        context.SaveChanges();
        return result;
    }

    /// <summary>A user straight in the database, for tests that change or need one of their own.</summary>
    public User CreateUser(UserRole role, string password = "Test@123") => Db(context =>
    {
        // Role name plus a GUID gives a unique address per call, such as "customer-…@test.com".
        // The returned entity belongs to a disposed context, so later changes must go through
        // another Db call.
        var user = new User
        {
            Email = $"{role}-{Guid.NewGuid():N}@test.com".ToLowerInvariant(),
            PasswordHash = BCrypt.Net.BCrypt.HashPassword(password),
            Role = role, FirstName = "Other", LastName = role.ToString(),
            IsActive = true, EmailVerified = false, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow
        };
        context.Users.Add(user);
        return user;
    });

    /// <summary>
    /// Creation alone leaves the event in Draft, so a requested status is applied with a separate
    /// PUT. Tests also rely on the location "Bangkok" and the "Event " name prefix.
    /// </summary>
    public async Task<int> CreateEventAsync(string? status = null)
    {
        var admin = await AdminAsync();
        var created = await admin.PostAsJsonAsync("/api/event", new { name = $"Event {Guid.NewGuid():N}", eventDate = "2026-12-20T07:00:00", location = "Bangkok" });
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data").GetProperty("id").GetInt32();
        if (status != null) (await admin.PutAsJsonAsync($"/api/event/{id}", new { status })).EnsureSuccessStatusCode();
        return id;
    }

    /// <summary>A picture of 4x4 random blocks: each seed gives a different one.</summary>
    public static byte[] Picture(int seed, bool png = false, int width = 640, int height = 480)
    {
        // A fixed seed makes the bytes repeatable: Picture(62) always yields the same image, which
        // is why a selfie can match an uploaded photo.
        var random = new Random(seed);
        using var image = new Image<Rgb24>(width, height);
        var blocks = Enumerable.Range(0, 16).Select(_ => new Rgb24((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256))).ToArray();
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                image[x, y] = blocks[y * 4 / height * 4 + x * 4 / width];
        using var stream = new MemoryStream();
        if (png) image.SaveAsPng(stream); else image.SaveAsJpeg(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// The field names EventId, AutoApprove and Files are the names the upload endpoint binds.
    /// Every file goes under the same "Files" name, with its own filename and content type.
    /// </summary>
    public static MultipartFormDataContent UploadForm(int eventId, bool autoApprove, params (string Name, string Type, byte[] Bytes)[] files)
    {
        var form = new MultipartFormDataContent
        {
            { new StringContent(eventId.ToString()), "EventId" },
            { new StringContent(autoApprove.ToString()), "AutoApprove" }
        };
        foreach (var (name, type, bytes) in files)
        {
            var content = new ByteArrayContent(bytes);
            content.Headers.ContentType = new MediaTypeHeaderValue(type);
            form.Add(content, "Files", name);
        }
        return form;
    }

    /// <summary>Uploads pictures as the photographer and answers their ids; with autoApprove the admin approves them.</summary>
    public async Task<List<int>> UploadAsync(int eventId, bool autoApprove, params int[] seeds)
    {
        var photographer = await PhotographerAsync();
        var response = await photographer.PostAsync("/api/photo/upload",
            UploadForm(eventId, autoApprove, seeds.Select(s => ($"p{s}.jpg", "image/jpeg", Picture(s))).ToArray()));
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        // This reads uploaded[].photoId; if the body lacks that property, GetProperty throws.
        var ids = body.GetProperty("uploaded").EnumerateArray().Select(p => p.GetProperty("photoId").GetInt32()).ToList();
        // The flag is also sent in the form. When it is true, each returned id is approved by the
        // admin as well, and a failed approval throws.
        if (autoApprove)
        {
            var admin = await AdminAsync();
            foreach (var id in ids) (await admin.PostAsync($"/api/photo/{id}/approve", null)).EnsureSuccessStatusCode();
        }
        return ids;
    }

    public static async Task WaitUntil(Func<bool> condition, int seconds = 30)
    {
        // Polls every 250 ms for seconds*4 attempts, so the default 30 s allows 120 checks. An
        // exception thrown by the condition is not caught.
        for (var waited = 0; waited < seconds * 4; waited++)
        {
            if (condition()) return;
            await Task.Delay(250);
        }
        Assert.Fail($"Condition not met within {seconds} s");
    }

    /// <summary>A SignalR client of the Kestrel host, or of testHost through its test server.</summary>
    public static async Task<HubConnection> HubAsync(string? token = null, WebApplicationFactory<Program>? testHost = null)
    {
        var url = testHost == null ? "http://127.0.0.1:5000/hubs/notifications" : new Uri(testHost.Server.BaseAddress, "/hubs/notifications").ToString();
        var hub = new HubConnectionBuilder()
            .WithUrl(url, options =>
            {
                // A test server has no socket, so the connection goes through its in-memory
                // handler, and long polling is used because that handler carries plain HTTP
                // requests.
                if (testHost != null)
                {
                    options.HttpMessageHandlerFactory = _ => testHost.Server.CreateHandler();
                    options.Transports = HttpTransportType.LongPolling;
                }
                if (token != null) options.AccessTokenProvider = () => Task.FromResult<string?>(token);
            })
            .Build();
        // The connection is open once this returns; the caller owns it and disposes it.
        await hub.StartAsync();
        return hub;
    }

    /// <summary>
    /// Only works on a client from ClientAsync with an email; an anonymous client has no
    /// Authorization header.
    /// </summary>
    public static string Token(HttpClient client) => client.DefaultRequestHeaders.Authorization!.Parameter!;
}
