/*
 * Runs selfie-based face searches for an event asynchronously and stores detected face data for
 * photos. A search request is checked, recorded in Redis under face_search:{id} with a processing
 * status, and forwarded as base64 JSON to an external AI service. That service later posts its
 * matches back to SaveSearchResults, and clients poll GetSearchStatus, which reads both Redis
 * keys. The AI service also pushes face encodings for each photo into the database through
 * SavePhotoFaces and reads them back per event through GetEventFaces. The two endpoints the AI
 * service calls with a key accept a request only when its X-API-Key header equals a fixed value.
 */
using System.Text;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelviFen.Core.Entities;
using PelviFen.Infrastructure.Data;
using PelviFen.Shared.DTOs;

namespace PelviFen.API.Controllers;

[ApiController]
[Route("api/face")]
public class FaceSearchController : ControllerBase
{
    private readonly ApplicationDbContext _context;
    private readonly StackExchange.Redis.IConnectionMultiplexer _redis;
    private readonly HttpClient _httpClient;
    private readonly ILogger<FaceSearchController> _logger;

    public FaceSearchController(
        ApplicationDbContext context,
        StackExchange.Redis.IConnectionMultiplexer redis,
        HttpClient httpClient,
        ILogger<FaceSearchController> logger)
    {
        _context = context;
        _redis = redis;
        _httpClient = httpClient;
        _logger = logger;
    }

    /// <summary>
    /// Search faces by uploading a selfie
    /// This will trigger the AI service to search
    /// </summary>
    [HttpPost("search")]
    public async Task<IActionResult> SearchFaces([FromForm] FaceSearchDto dto)
    {
        if (dto.Image == null || dto.Image.Length == 0)
            return BadRequest(new { error = "No image provided" });

        // The content type is lowercased before the lookup, so "IMAGE/PNG" is accepted as
        // "image/png"; any type outside these three gets 400.
        var allowedTypes = new[] { "image/jpeg", "image/jpg", "image/png" };
        if (!allowedTypes.Contains(dto.Image.ContentType.ToLower()))
            return BadRequest(new { error = "Invalid image format" });

        // Verify event exists
        var eventExists = await _context.Events.AnyAsync(e => e.Id == dto.EventId);
        if (!eventExists)
            return NotFound(new { error = "Event not found" });

        // This GUID string is the only link between the client's request, both Redis keys and the
        // callback URL sent to the AI service.
        var searchId = Guid.NewGuid().ToString();

        // Store search request in Redis
        var db = _redis.GetDatabase();
        // The entry is written before forwarding, so the id handed back to the client resolves in
        // GetSearchStatus. It expires after 30 minutes, so a search the AI service never completes
        // later answers 404. If forwarding fails and the caller gets 502, the entry still stays
        // until it expires.
        await db.StringSetAsync(
            $"face_search:{searchId}",
            System.Text.Json.JsonSerializer.Serialize(new
            {
                EventId = dto.EventId,
                Status = "processing",
                CreatedAt = DateTime.UtcNow
            }),
            TimeSpan.FromMinutes(30) // Expire after 30 minutes
        );

        // Forward to AI service for processing
        if (!await SendToAIProcessing(searchId, dto.EventId, dto.Image))
            return StatusCode(502, new { error = "Face search service unavailable" });

        _logger.LogInformation($"Face search initiated: {searchId} for event {dto.EventId}");

        // statusUrl points to GetSearchStatus; the matches only appear there once the AI service
        // has called back.
        return Ok(new
        {
            success = true,
            searchId = searchId,
            message = "Face search initiated. Please check status.",
            statusUrl = $"/api/face/search/{searchId}/status"
        });
    }

    /// <summary>
    /// Check search status and get results
    /// </summary>
    [HttpGet("search/{searchId}/status")]
    public async Task<IActionResult> GetSearchStatus(string searchId)
    {
        var db = _redis.GetDatabase();
        var resultKey = $"face_search:{searchId}";
        var result = await db.StringGetAsync(resultKey);

        // The key is missing both for unknown ids and once it expires: 30 minutes after creation,
        // or 24 hours after SaveSearchResults rewrote it.
        if (!result.HasValue) return NotFound(new { error = "Search not found" });

        // With System.Text.Json, dynamic deserializes to a JsonElement, which is why the status is
        // later read through GetProperty and GetString.
        var searchData = System.Text.Json.JsonSerializer.Deserialize<dynamic>(result.ToString());

        // Check if results are ready
        var resultsKey = $"face_search_results:{searchId}";
        var resultsJson = await db.StringGetAsync(resultsKey);

        // The presence of the results key, not the stored Status field, decides that the search is
        // completed.
        if (resultsJson.HasValue)
        {
            // Results are ready
            var results = System.Text.Json.JsonSerializer.Deserialize<List<FaceSearchResult>>(resultsJson.ToString());

            // Each match gets thumbnail and preview URLs built from its photo id. For example,
            // three stored results with PhotoId 7 first give totalMatches 3 and a first
            // thumbnailUrl of /api/photo/7/thumbnail.
            return Ok(new
            {
                searchId,
                status = "completed",
                matches = results.Select(r => new
                {
                    photoId = r.PhotoId,
                    similarity = r.Similarity,
                    confidence = r.Confidence,
                    thumbnailUrl = $"/api/photo/{r.PhotoId}/thumbnail",
                    previewUrl = $"/api/photo/{r.PhotoId}/preview"
                }),
                totalMatches = results.Count
            });
        }

        // Until results arrive, this echoes the stored Status, which SearchFaces sets to
        // processing.
        return Ok(new
        {
            searchId,
            status = searchData.GetProperty("Status").GetString(),
            message = "Search in progress. Please check again."
        });
    }

    /// <summary>
    /// AI calls this to save detected faces for a photo
    /// </summary>
    [HttpPost("{photoId}/faces")]
    [Authorize(Policy = "AdminOnly")]
    public async Task<IActionResult> SavePhotoFaces(int photoId, [FromBody] SaveFacesDto dto)
    {
        // An unknown photo id gets 404 before any face is added.
        var photo = await _context.Photos.FindAsync(photoId);
        if (photo == null) return NotFound();

        // Save each detected face
        foreach (var face in dto.Faces)
        {
            // Each encoding arrives as base64 and is stored as raw bytes, the reverse of what
            // GetEventFaces sends out. Text that isn't valid base64 makes Convert.FromBase64String
            // throw before anything is saved. The bounding box is kept as a JSON string.
            var photoFace = new PhotoFace
            {
                PhotoId = photoId,
                Encoding = Convert.FromBase64String(face.EncodingBase64),
                BoundingBox = System.Text.Json.JsonSerializer.Serialize(face.BoundingBox),
                Confidence = face.Confidence,
                QualityScore = face.QualityScore,
                CreatedAt = DateTime.UtcNow
            };

            // Faces are appended and never matched against existing rows, so posting the same
            // faces twice for a photo stores them twice.
            _context.PhotoFaces.Add(photoFace);
        }

        // The status change and all added faces are committed by the single SaveChangesAsync
        // below, so they persist together.
        photo.FaceDetectionStatus = PelviFen.Shared.Enums.ProcessingStatus.Completed;
        await _context.SaveChangesAsync();

        _logger.LogInformation($"Saved {dto.Faces.Count} faces for photo {photoId}");

        // facesCount echoes the number of faces in the request. An empty list gives 0 and still
        // marks the photo Completed.
        return Ok(new { success = true, facesCount = dto.Faces.Count });
    }

    /// <summary>
    /// Get all faces for an event (used by AI service)
    /// </summary>
    [HttpGet("events/{eventId}/faces")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public async Task<IActionResult> GetEventFaces(int eventId)
    {
        // Verify API key
        var apiKey = Request.Headers["X-API-Key"].FirstOrDefault();
        // A missing header yields null, which also fails the comparison and returns 401.
        if (apiKey != "<AI_SERVICE_API_KEY>")
            return Unauthorized();

        // Faces are filtered by their photo's event, and each encoding is sent back as base64. An
        // event without faces, or an unknown event id, returns an empty faces array rather than
        // 404.
        var faces = await _context.PhotoFaces
            .Include(f => f.Photo)
            .Where(f => f.Photo.EventId == eventId)
            .Select(f => new
            {
                PhotoId = f.PhotoId,
                FaceId = f.Id,
                Encoding = Convert.ToBase64String(f.Encoding),
                BoundingBox = f.BoundingBox,
                Confidence = f.Confidence
            })
            .ToListAsync();

        return Ok(new { faces });
    }

    /// <summary>
    /// Save face search results (called by AI service)
    /// </summary>
    [HttpPost("search/{searchId}/results")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public async Task<IActionResult> SaveSearchResults(string searchId, [FromBody] List<FaceSearchResult> results)
    {
        // Verify API key
        var apiKey = Request.Headers["X-API-Key"].FirstOrDefault();
        // The same header check as in GetEventFaces.
        if (apiKey != "<AI_SERVICE_API_KEY>")
            return Unauthorized();

        // Store results in Redis
        var db = _redis.GetDatabase();
        // Results are written before the status entry, and GetSearchStatus checks this key first,
        // so a poll between the two writes already reports completed. The status entry is then
        // replaced with one that also lives 24 hours, matching the results' lifetime, so
        // GetSearchStatus, which needs that entry, keeps finding the search. The replacement no
        // longer carries EventId.
        await db.StringSetAsync(
            $"face_search_results:{searchId}",
            System.Text.Json.JsonSerializer.Serialize(results),
            TimeSpan.FromHours(24) // Keep results for 24 hours
        );

        // Update status
        await db.StringSetAsync(
            $"face_search:{searchId}",
            System.Text.Json.JsonSerializer.Serialize(new
            {
                Status = "completed",
                CompletedAt = DateTime.UtcNow,
                ResultsCount = results.Count
            }),
            TimeSpan.FromHours(24)
        );

        _logger.LogInformation($"Face search completed: {searchId} with {results.Count} matches");

        return Ok(new { success = true });
    }

    /// <summary>
    /// Reads the whole upload into memory and posts it base64-encoded to the AiService:BaseUrl
    /// setting plus /api/face/search. Returns true only on a success status. A failure status or
    /// any exception is logged and returns false, which SearchFaces turns into 502.
    /// </summary>
    private async Task<bool> SendToAIProcessing(string searchId, int eventId, IFormFile image)
    {
        try
        {
            using var ms = new MemoryStream();
            await image.CopyToAsync(ms);
            var imageBase64 = Convert.ToBase64String(ms.ToArray());

            // callbackUrl reuses the scheme and host of the incoming request and targets
            // SaveSearchResults, so the AI service posts results back to the address the client
            // reached.
            var request = new
            {
                searchId = searchId,
                eventId = eventId,
                imageBase64 = imageBase64,
                callbackUrl = $"{Request.Scheme}://{Request.Host}/api/face/search/{searchId}/results"
            };

            var json = System.Text.Json.JsonSerializer.Serialize(request);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            // Add API key for AI service
            _httpClient.DefaultRequestHeaders.Add("X-API-Key", "<API_TO_AI_SERVICE_KEY>");

            var response = await _httpClient.PostAsync(
                $"{HttpContext.RequestServices.GetRequiredService<IConfiguration>()["AiService:BaseUrl"]}/api/face/search",
                content
            );

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError($"Failed to send to AI processing: {response.StatusCode}");
            }
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            // Any exception, such as a network failure in PostAsync, is logged and becomes false
            // instead of propagating to SearchFaces.
            _logger.LogError(ex, "Error sending to AI processing");
            return false;
        }
    }
}
