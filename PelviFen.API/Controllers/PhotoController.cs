/*
 * Takes photo uploads for an event and serves, moderates, deletes and lists those photos, handing
 * clients redirects to presigned storage URLs rather than streaming image bytes. Each upload is
 * validated, read with ImageSharp for size and EXIF data, stored under events/{eventId}/original/,
 * saved as a Photo row and queued for background processing. Thumbnail and watermarked paths are
 * built from the original path by replacing its /original/ segment, so derived files share the
 * original's file name. Upload, approve, reject and delete each adjust the event's TotalPhotos,
 * ApprovedPhotos and RejectedPhotos counters so they follow each photo's approval state.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelviFen.Infrastructure.Data;
using PelviFen.Core.Entities;
using PelviFen.Core.Interfaces;
using PelviFen.API.Services;
using PelviFen.Shared.DTOs;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;

namespace PelviFen.API.Controllers;

[ApiController]
[Route("api/[controller]")]
public class PhotoController : ControllerBase
{
    private readonly ApplicationDbContext _context;
    private readonly IStorageService _storageService;
    private readonly INotificationService _notificationService;
    private readonly PhotoProcessingService _processingService;
    private readonly ICacheService _cacheService;
    private readonly IConfiguration _configuration;
    private readonly ILogger<PhotoController> _logger;
    
    /// <summary>
    /// Matched against the lowercased result of Path.GetExtension, so each entry includes the
    /// leading dot and is lowercase.
    /// </summary>
    private readonly string[] _allowedExtensions = { ".jpg", ".jpeg", ".png", ".heic", ".webp" };
    /// <summary>
    /// This limit is per file: 50 * 1024 * 1024 = 52,428,800 bytes. The request limit on
    /// UploadPhotos is ten times that, so ten files at this limit fit in one request.
    /// </summary>
    private readonly long _maxFileSize = 50 * 1024 * 1024; // 50MB
    
    public PhotoController(
        ApplicationDbContext context,
        IStorageService storageService,
        INotificationService notificationService,
        PhotoProcessingService processingService,
        ICacheService cacheService,
        IConfiguration configuration,
        ILogger<PhotoController> logger)
    {
        _context = context;
        _storageService = storageService;
        _notificationService = notificationService;
        _processingService = processingService;
        _cacheService = cacheService;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Files are processed one at a time and independently. A failing file is recorded in the
    /// failed list and the loop moves on, so the response is 200 even when every file fails.
    /// </summary>
    [HttpPost("upload")]
    [Authorize(Roles = "Photographer,Admin")]
    [RequestSizeLimit(524288000)] // 500MB
    public async Task<IActionResult> UploadPhotos([FromForm] PhotoUploadDto dto)
    {
        // A missing or empty file list is rejected before any database access.
        if (dto.Files == null || !dto.Files.Any())
            return BadRequest(new { error = "No files uploaded" });

        var eventEntity = await _context.Events.FindAsync(dto.EventId);
        if (eventEntity == null)
            return NotFound(new { error = "Event not found" });

        // Only the Closed status blocks uploads; an event in any other status accepts them.
        if (eventEntity.Status == PelviFen.Shared.Enums.EventStatus.Closed)
            return BadRequest(new { error = "Event is closed for uploads" });

        // A missing NameIdentifier claim falls back to "0", so userId is 0; a claim that is not
        // numeric makes int.Parse throw.
        var userId = int.Parse(User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "0");
        // Approval is an admin's step: a photographer's auto-approve flag leaves the photos pending.
        var autoApprove = dto.AutoApprove && User.IsInRole("Admin");
        // Each successful file adds one entry here, and the event counters below are raised by
        // this list's count.
        var uploadedPhotos = new List<PhotoUploadResult>();
        var failedUploads = new List<PhotoUploadError>();

        foreach (var file in dto.Files)
        {
            try
            {
                // Validation du fichier
                var validationResult = ValidateFile(file);
                // Validation failures are reported with the file's original name and the first
                // rule it broke.
                if (!validationResult.IsValid)
                {
                    failedUploads.Add(new PhotoUploadError
                    {
                        Filename = file.FileName,
                        Error = validationResult.Error
                    });
                    // A rejected file is skipped before anything is written to storage or the
                    // database.
                    continue;
                }

                // Génération du nom de fichier unique
                var fileName = GenerateUniqueFileName(file.FileName);
                // Gives each event its own folder tree; the /original/ segment is what the other
                // endpoints replace to find thumbnails and watermarked copies.
                var filePath = $"events/{dto.EventId}/original/{fileName}";

                // Extraction des métadonnées EXIF
                var metadata = await ExtractImageMetadata(file);

                // Sauvegarde du fichier
                using (var stream = file.OpenReadStream())
                {
                    // ExtractImageMetadata opened and disposed its own stream, so this is a
                    // second, fresh read of the uploaded file. The object is stored before the
                    // database row is created.
                    await _storageService.UploadFileAsync(stream, filePath, file.ContentType);
                    
                    // Création de l'entité photo
                    var photo = new Photo
                    {
                        EventId = dto.EventId,
                        PhotographerId = userId,
                        OriginalFilename = file.FileName,
                        Filename = fileName,
                        FilePath = filePath,
                        FileSize = file.Length,
                        MimeType = file.ContentType,
                        
                        // Métadonnées
                        Width = metadata.Width,
                        Height = metadata.Height,
                        Orientation = metadata.Orientation,
                        
                        // EXIF
                        CameraMake = metadata.CameraMake,
                        CameraModel = metadata.CameraModel,
                        LensModel = metadata.LensModel,
                        FocalLength = metadata.FocalLength,
                        Aperture = metadata.Aperture,
                        ShutterSpeed = metadata.ShutterSpeed,
                        ISO = metadata.ISO,
                        Flash = metadata.Flash,
                        GpsLatitude = metadata.GpsLatitude,
                        GpsLongitude = metadata.GpsLongitude,
                        TakenAt = metadata.TakenAt,
                        
                        // Statut
                        ProcessingStatus = PelviFen.Shared.Enums.ProcessingStatus.Pending,
                        ThumbnailStatus = PelviFen.Shared.Enums.ProcessingStatus.Pending,
                        WatermarkStatus = PelviFen.Shared.Enums.ProcessingStatus.Pending,
                        FaceDetectionStatus = PelviFen.Shared.Enums.ProcessingStatus.Pending,
                        ApprovalStatus = autoApprove ? PelviFen.Shared.Enums.ApprovalStatus.Approved : PelviFen.Shared.Enums.ApprovalStatus.Pending,
                        
                        UploadedAt = DateTime.UtcNow,
                        ApprovedAt = autoApprove ? DateTime.UtcNow : null
                    };

                    // Saving each photo separately assigns its database Id here. The queue task
                    // and the result entry below both need that Id.
                    _context.Photos.Add(photo);
                    await _context.SaveChangesAsync();

                    // Envoi à la queue de traitement
                    await _processingService.QueuePhotoAsync(new ProcessingTask
                    {
                        PhotoId = photo.Id,
                        TaskType = PelviFen.Shared.Enums.ProcessingTaskType.Full, // Commence par les thumbnails
                        Metadata = new Dictionary<string, object>
                        {
                            ["Priority"] = dto.Priority ?? "normal",
                            ["AutoApprove"] = autoApprove
                        }
                    });

                    // Status "queued" means the processing task was enqueued, not that thumbnails
                    // or the watermark already exist.
                    uploadedPhotos.Add(new PhotoUploadResult
                    {
                        PhotoId = photo.Id,
                        Filename = photo.Filename,
                        OriginalFilename = photo.OriginalFilename,
                        Size = photo.FileSize,
                        Status = "queued"
                    });

                    _logger.LogInformation($"Photo uploaded: {photo.Filename} (ID: {photo.Id})");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to upload {file.FileName}");
                // A photo that failed to save must not be saved again with the next one.
                foreach (var failed in _context.ChangeTracker.Entries<Photo>().Where(e => e.State == EntityState.Added).ToList())
                    failed.State = EntityState.Detached;
                // The exception message is returned to the client in the failed list, next to the
                // file name.
                failedUploads.Add(new PhotoUploadError
                {
                    Filename = file.FileName,
                    Error = $"Upload failed: {ex.Message}"
                });
            }
        }

        // Mise à jour des stats de l'événement
        eventEntity.TotalPhotos += uploadedPhotos.Count;
        // Only auto-approved uploads count as approved. Otherwise the new photos stay Pending and
        // only TotalPhotos grows.
        if (autoApprove)
        {
            eventEntity.ApprovedPhotos += uploadedPhotos.Count;
        }
        // One save after the loop persists the counter changes for the whole batch.
        await _context.SaveChangesAsync();

        // Invalider le cache
        await _cacheService.InvalidatePatternAsync($"event:{dto.EventId}:*");

        // Notification temps réel
        await _notificationService.SendToEventAsync(dto.EventId, "PhotosUploaded", new
        {
            count = uploadedPhotos.Count,
            uploadedBy = userId
        });

        // The summary total counts every submitted file. For example, 5 files with 2 rejected give
        // "3 photos uploaded successfully" with successful 3 and failed 2.
        return Ok(new
        {
            success = true,
            message = $"{uploadedPhotos.Count} photos uploaded successfully",
            uploaded = uploadedPhotos,
            failed = failedUploads,
            summary = new
            {
                total = dto.Files.Count,
                successful = uploadedPhotos.Count,
                failed = failedUploads.Count
            }
        });
    }

    /// <summary>
    /// Returns photo details with relative URLs to the other endpoints. The download URL is filled
    /// in only for approved photos, and Faces is the number of linked PhotoFaces rows.
    /// </summary>
    [HttpGet("{id}")]
    public async Task<IActionResult> GetPhoto(int id)
    {
        // Event, Photographer and PhotoFaces are loaded up front because the response reads all
        // three.
        var photo = await _context.Photos
            .Include(p => p.Event)
            .Include(p => p.Photographer)
            .Include(p => p.PhotoFaces)
            .FirstOrDefaultAsync(p => p.Id == id);

        if (photo == null)
            return NotFound();

        return Ok(new
        {
            photo.Id,
            photo.Filename,
            photo.OriginalFilename,
            photo.FileSize,
            photo.Width,
            photo.Height,
            Status = photo.ProcessingStatus.ToString(),
            ApprovalStatus = photo.ApprovalStatus.ToString(),
            photo.UploadedAt,
            photo.ApprovedAt,
            Event = new
            {
                photo.Event.Id,
                photo.Event.Name
            },
            Photographer = new
            {
                photo.Photographer.Id,
                Name = $"{photo.Photographer.FirstName} {photo.Photographer.LastName}"
            },
            Faces = photo.PhotoFaces.Count,
            Urls = new
            {
                thumbnail = $"/api/photo/{id}/thumbnail",
                preview = $"/api/photo/{id}/preview",
                download = photo.ApprovalStatus == PelviFen.Shared.Enums.ApprovalStatus.Approved ? $"/api/photo/{id}/download" : null
            },
            Metadata = new
            {
                photo.CameraMake,
                photo.CameraModel,
                photo.LensModel,
                photo.FocalLength,
                photo.Aperture,
                photo.ShutterSpeed,
                photo.ISO,
                photo.TakenAt
            }
        });
    }

    /// <summary>
    /// Serves a thumbnail by redirecting to a presigned URL. A cached URL is used first; otherwise
    /// the thumbnail is generated if it is missing, a URL is signed, and that URL is cached.
    /// </summary>
    [HttpGet("{id}/thumbnail")]
    public async Task<IActionResult> GetThumbnail(int id, [FromQuery] string size = "medium")
    {
        // The key uses the raw size string, so "Small" and "small" are cached separately even
        // though both map to the small folder.
        var cacheKey = $"photo:thumbnail:{id}:{size}";
        
        // Vérifier le cache
        var cached = await _cacheService.GetStringAsync(cacheKey);
        // On a cache hit the redirect happens without loading the photo from the database.
        if (!string.IsNullOrEmpty(cached))
        {
            return Redirect(cached);
        }

        var photo = await _context.Photos.FindAsync(id);
        if (photo == null)
            return NotFound();

        try
        {
            // Obtenir l'URL pré-signée pour le thumbnail
            var sizeFolder = size.ToLower() switch
            {
                "small" => "small",
                "large" => "large",
                _ => "medium"
            };
            // For example, events/12/original/abc.jpg with size small becomes
            // events/12/thumbnails/small/abc.jpg.
            var thumbnailPath = photo.FilePath.Replace("/original/", $"/thumbnails/{sizeFolder}/");
            // The listing acts as an existence check: any returned entry counts as the thumbnail
            // being present.
            var files = await _storageService.ListFilesAsync(thumbnailPath);
            
            // The thumbnail is generated synchronously within this request, and the URL is signed
            // only afterwards.
            if (!files.Any())
            {
                // Si le thumbnail n'existe pas, le générer à la volée (fallback)
                await GenerateThumbnailOnDemand(photo, sizeFolder);
            }

            // The URL is signed for 3600 seconds but cached for 30 minutes, so a cached URL still
            // has at least 30 minutes of validity when it is served.
            var url = await _storageService.GetPresignedUrlAsync(thumbnailPath, 3600);
            
            // Mettre en cache
            await _cacheService.SetStringAsync(cacheKey, url, TimeSpan.FromMinutes(30));

            return Redirect(url);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to get thumbnail for photo {id}");
            // This also covers a failed on-demand generation, which GenerateThumbnailOnDemand
            // rethrows after logging.
            return StatusCode(500, new { error = "Failed to retrieve thumbnail" });
        }
    }

    /// <summary>
    /// Serves the watermarked copy when it exists and otherwise falls back to the large thumbnail
    /// through GetWatermarkedImage. These URLs are not cached.
    /// </summary>
    [HttpGet("{id}/preview")]
    public async Task<IActionResult> GetPreview(int id)
    {
        var photo = await _context.Photos.FindAsync(id);
        if (photo == null)
            return NotFound();

        try
        {
            // Obtenir la version watermarkée pour la preview
            var watermarkedPath = photo.FilePath.Replace("/original/", "/watermarked/");
            var files = await _storageService.ListFilesAsync(watermarkedPath);
            
            // A missing watermarked file is not an error; the large thumbnail is served in its
            // place.
            if (!files.Any())
            {
                // Fallback sur une version réduite si pas de watermark
                return await GetWatermarkedImage(photo);
            }

            var url = await _storageService.GetPresignedUrlAsync(watermarkedPath, 3600);
            return Redirect(url);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to get preview for photo {id}");
            return StatusCode(500, new { error = "Failed to retrieve preview" });
        }
    }

    /// <summary>
    /// Redirects to a short-lived URL for the original file. Access requires a completed-payment
    /// order item for this photo owned by the caller, or the Admin role.
    /// </summary>
    [HttpGet("{id}/download")]
    [Authorize]
    public async Task<IActionResult> DownloadPhoto(int id)
    {
        // Vérifier que l'utilisateur a acheté cette photo
        var userId = int.Parse(User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "0");
        
        // An order item only counts if it belongs to the caller's order and that order's payment
        // is Completed; pending orders do not grant access.
        var hasPurchased = await _context.OrderItems
            .Include(i => i.Order)
            .AnyAsync(i => i.PhotoId == id 
                && i.Order.CustomerId == userId 
                && i.Order.PaymentStatus == PelviFen.Shared.Enums.PaymentStatus.Completed);

        // The purchase check runs before the photo lookup. A non-admin asking for an id that does
        // not exist gets 403, while an admin gets 404.
        if (!hasPurchased && !User.IsInRole("Admin"))
        {
            return StatusCode(403, new { error = "You have not purchased this photo" });
        }

        var photo = await _context.Photos.FindAsync(id);
        if (photo == null)
            return NotFound();

        try
        {
            // Générer une URL pré-signée pour téléchargement (5 minutes)
            var url = await _storageService.GetPresignedUrlAsync(photo.FilePath, 300);
            // The URL points at the original file and expires after 300 seconds.
            return Redirect(url);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to generate download URL for photo {id}");
            return StatusCode(500, new { error = "Failed to generate download link" });
        }
    }

    /// <summary>
    /// Moves a photo to Approved and keeps the event counters in step. For example, a Rejected
    /// photo moves one count from RejectedPhotos to ApprovedPhotos, while a Pending photo only
    /// raises ApprovedPhotos.
    /// </summary>
    [HttpPost("{id}/approve")]
    [Authorize(Policy = "AdminOnly")]
    public async Task<IActionResult> ApprovePhoto(int id)
    {
        var photo = await _context.Photos
            .Include(p => p.Event)
            .FirstOrDefaultAsync(p => p.Id == id);

        if (photo == null)
            return NotFound();

        // Returning early keeps repeated approvals from counting the same photo twice.
        if (photo.ApprovalStatus == PelviFen.Shared.Enums.ApprovalStatus.Approved)
            return Ok(new { message = "Photo already approved" });

        // The previous state must be read before it is overwritten, because it decides which
        // counter to lower.
        var wasRejected = photo.ApprovalStatus == PelviFen.Shared.Enums.ApprovalStatus.Rejected;
        photo.ApprovalStatus = PelviFen.Shared.Enums.ApprovalStatus.Approved;
        photo.ApprovedAt = DateTime.UtcNow;

        if (photo.Event != null)
        {
            photo.Event.ApprovedPhotos++;
            if (wasRejected)
                photo.Event.RejectedPhotos--;
        }

        // The approval, timestamp and counter changes are saved together in one SaveChanges call.
        await _context.SaveChangesAsync();

        // Invalider le cache
        await _cacheService.RemoveAsync($"photo:thumbnail:{id}:*");

        // Notification temps réel
        await _notificationService.NotifyPhotoProcessed(photo);

        _logger.LogInformation($"Photo {id} approved");

        return Ok(new { success = true, message = "Photo approved" });
    }

    /// <summary>
    /// Mirror of ApprovePhoto: a repeated rejection changes nothing, and rejecting an approved
    /// photo moves one count from ApprovedPhotos to RejectedPhotos.
    /// </summary>
    [HttpPost("{id}/reject")]
    [Authorize(Policy = "AdminOnly")]
    public async Task<IActionResult> RejectPhoto(int id, [FromBody] RejectPhotoDto dto)
    {
        var photo = await _context.Photos
            .Include(p => p.Event)
            .FirstOrDefaultAsync(p => p.Id == id);

        if (photo == null)
            return NotFound();

        if (photo.ApprovalStatus == PelviFen.Shared.Enums.ApprovalStatus.Rejected)
            return Ok(new { message = "Photo already rejected" });

        var wasApproved = photo.ApprovalStatus == PelviFen.Shared.Enums.ApprovalStatus.Approved;
        photo.ApprovalStatus = PelviFen.Shared.Enums.ApprovalStatus.Rejected;

        if (photo.Event != null)
        {
            photo.Event.RejectedPhotos++;
            if (wasApproved)
                photo.Event.ApprovedPhotos--;
        }

        // The reason appears only in this log entry; nothing in this method stores it on the
        // photo.
        _logger.LogInformation($"Photo {id} rejected. Reason: {dto.Reason}");

        await _context.SaveChangesAsync();

        return Ok(new { success = true, message = "Photo rejected" });
    }

    /// <summary>
    /// Deletes a photo's stored files and its row. Only the uploader or an admin may do this, and
    /// only while no order item references the photo.
    /// </summary>
    [HttpDelete("{id}")]
    [Authorize(Roles = "Photographer,Admin")]
    public async Task<IActionResult> DeletePhoto(int id)
    {
        var userId = int.Parse(User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "0");
        
        var photo = await _context.Photos
            .Include(p => p.Event)
            .FirstOrDefaultAsync(p => p.Id == id);

        if (photo == null)
            return NotFound();

        // Vérifier les droits
        if (photo.PhotographerId != userId && !User.IsInRole("Admin"))
        {
            // Photographers can delete only their own uploads; the Admin role bypasses the
            // ownership check.
            return Forbid();
        }

        // Vérifier si la photo a été vendue
        var hasBeenPurchased = await _context.OrderItems.AnyAsync(i => i.PhotoId == id);
        if (hasBeenPurchased)
        {
            return BadRequest(new { error = "Cannot delete photo that has been purchased" });
        }

        try
        {
            // Supprimer les fichiers du stockage
            await _storageService.DeleteFileAsync(photo.FilePath);
            // These paths mirror the ones GetThumbnail and GetPreview build: three thumbnail sizes
            // and one watermarked copy.
            await _storageService.DeleteFileAsync(photo.FilePath.Replace("/original/", "/thumbnails/small/"));
            await _storageService.DeleteFileAsync(photo.FilePath.Replace("/original/", "/thumbnails/medium/"));
            await _storageService.DeleteFileAsync(photo.FilePath.Replace("/original/", "/thumbnails/large/"));
            await _storageService.DeleteFileAsync(photo.FilePath.Replace("/original/", "/watermarked/"));

            // Mettre à jour les stats
            if (photo.Event != null)
            {
                // A Pending photo lowers only TotalPhotos. Approved and Rejected photos also lower
                // their own counter, reversing what upload, approve or reject added.
                photo.Event.TotalPhotos--;
                if (photo.ApprovalStatus == PelviFen.Shared.Enums.ApprovalStatus.Approved)
                    photo.Event.ApprovedPhotos--;
                else if (photo.ApprovalStatus == PelviFen.Shared.Enums.ApprovalStatus.Rejected)
                    photo.Event.RejectedPhotos--;
            }

            _context.Photos.Remove(photo);
            // Removing the row and updating the counters share one save.
            await _context.SaveChangesAsync();

            _logger.LogInformation($"Photo {id} deleted by user {userId}");

            return Ok(new { success = true, message = "Photo deleted successfully" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to delete photo {id}");
            return StatusCode(500, new { error = "Failed to delete photo" });
        }
    }

    /// <summary>
    /// Lists the caller's own uploads, newest first. The filter is on the caller's id even for
    /// admins.
    /// </summary>
    [HttpGet("photographer/my-photos")]
    [Authorize(Roles = "Photographer,Admin")]
    public async Task<IActionResult> GetMyPhotos([FromQuery] int page = 1, [FromQuery] int pageSize = 20)
    {
        var userId = int.Parse(User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "0");

        var query = _context.Photos
            .Include(p => p.Event)
            .Where(p => p.PhotographerId == userId);

        var total = await query.CountAsync();
        // Pages are 1-based. For example, page 3 with pageSize 20 skips 40 rows and takes the next
        // 20.
        var items = await query
            .OrderByDescending(p => p.UploadedAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(p => new
            {
                p.Id,
                p.Filename,
                p.OriginalFilename,
                EventName = p.Event.Name,
                EventId = p.Event.Id,
                Status = p.ProcessingStatus.ToString(),
                ApprovalStatus = p.ApprovalStatus.ToString(),
                p.UploadedAt,
                p.ApprovedAt,
                ThumbnailUrl = $"/api/photo/{p.Id}/thumbnail?size=small"
            })
            .ToListAsync();

        // totalPages rounds up: 45 photos at 20 per page give ceil(2.25) = 3.
        return Ok(new
        {
            data = items,
            total,
            page,
            pageSize,
            totalPages = (int)Math.Ceiling(total / (double)pageSize)
        });
    }

    // Méthodes privées
    private FileValidationResult ValidateFile(IFormFile file)
    {
        // Checks run in order (empty, size, extension, MIME type), and the first failure is the
        // one reported.
        if (file.Length == 0)
            return new FileValidationResult { IsValid = false, Error = "File is empty" };

        // The message divides the limit back to megabytes: 52,428,800 / 1024 / 1024 = 50, giving
        // "50MB".
        if (file.Length > _maxFileSize)
            return new FileValidationResult { IsValid = false, Error = $"File size exceeds {_maxFileSize / 1024 / 1024}MB limit" };

        // A file name without an extension yields an empty string, which is not in the list and so
        // is rejected.
        var extension = Path.GetExtension(file.FileName).ToLower();
        if (!_allowedExtensions.Contains(extension))
            return new FileValidationResult { IsValid = false, Error = $"File type {extension} is not allowed" };

        // Vérification du type MIME
        var allowedMimeTypes = new[] { "image/jpeg", "image/jpg", "image/png", "image/heic", "image/webp" };
        // The file name and the Content-Type header must both pass. Both come from the request,
        // and the file's bytes are not examined here.
        if (!allowedMimeTypes.Contains(file.ContentType.ToLower()))
            return new FileValidationResult { IsValid = false, Error = "Invalid file type" };

        return new FileValidationResult { IsValid = true };
    }

    /// <summary>
    /// Builds a name from the UTC time to the second, an underscore and a 32-digit hex GUID,
    /// keeping the original extension and its case. "IMG_01.JPG" becomes fourteen digits, an
    /// underscore, 32 hex digits and ".JPG".
    /// </summary>
    private string GenerateUniqueFileName(string originalFileName)
    {
        var extension = Path.GetExtension(originalFileName);
        var uniqueId = DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "_" + Guid.NewGuid().ToString("N");
        return $"{uniqueId}{extension}";
    }

    /// <summary>
    /// Decodes the whole image to read its size and a few EXIF tags. Any decoding or reading error
    /// is logged, and whatever was filled in before the error is returned.
    /// </summary>
    private async Task<ImageMetadata> ExtractImageMetadata(IFormFile file)
    {
        var metadata = new ImageMetadata();

        try
        {
            using (var stream = file.OpenReadStream())
            using (var image = await Image.LoadAsync(stream))
            {
                metadata.Width = image.Width;
                metadata.Height = image.Height;

                // Extraction EXIF
                if (image.Metadata.ExifProfile != null)
                {
                    // Only make, model, f-number, orientation and capture time are read. The other
                    // EXIF fields copied onto Photo keep whatever ImageMetadata holds by default.
                    var exif = image.Metadata.ExifProfile;
                    
                    if (exif.TryGetValue(SixLabors.ImageSharp.Metadata.Profiles.Exif.ExifTag.Make, out var make))
                        metadata.CameraMake = make.Value?.ToString();
                    
                    if (exif.TryGetValue(SixLabors.ImageSharp.Metadata.Profiles.Exif.ExifTag.Model, out var model))
                        metadata.CameraModel = model.Value?.ToString();

                    if (exif.TryGetValue(SixLabors.ImageSharp.Metadata.Profiles.Exif.ExifTag.FNumber, out var fNumber))
                    {
                        var fNumberValue = fNumber.Value;
                        // The cast to decimal happens before the division, so a rational of 28/10
                        // gives 2.8 rather than integer 2. A zero denominator throws, and the
                        // outer catch then leaves orientation and capture time unset.
                        metadata.Aperture = (decimal?)fNumberValue.Numerator / fNumberValue.Denominator;
                    }

                    // Orientation defaults to 1 only when an EXIF profile exists without the tag;
                    // with no profile it keeps ImageMetadata's default.
                    if (exif.TryGetValue(SixLabors.ImageSharp.Metadata.Profiles.Exif.ExifTag.Orientation, out var orientation))
                        metadata.Orientation = Convert.ToInt32(orientation.Value);
                    else
                        metadata.Orientation = 1;

                    if (exif.TryGetValue(SixLabors.ImageSharp.Metadata.Profiles.Exif.ExifTag.DateTimeOriginal, out var dateTime))
                    {
                        // A date string that DateTime.TryParse cannot read leaves TakenAt unset
                        // instead of failing.
                        if (DateTime.TryParse(dateTime.Value?.ToString(), out var taken))
                            metadata.TakenAt = taken;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to extract image metadata");
        }

        return metadata;
    }

    /// <summary>
    /// Downloads the original, shrinks it to fit a size box, encodes it as JPEG and stores it at
    /// the matching thumbnail path. Callers pass the lowercase folder names "small", "medium" or
    /// "large".
    /// </summary>
    private async Task GenerateThumbnailOnDemand(Photo photo, string size)
    {
        try
        {
            using var sourceStream = await _storageService.GetFileStreamAsync(photo.FilePath);
            using var image = await Image.LoadAsync(sourceStream);

            var dimensions = size.ToLower() switch
            {
                "small" => (width: 150, height: 150),
                "large" => (width: 800, height: 600),
                _ => (width: 300, height: 300)
            };

            // ResizeMode.Max keeps the aspect ratio inside the box. With the large 800x600 box,
            // 4000x3000 becomes 800x600 and 3000x4000 becomes 450x600.
            image.Mutate(x => x.Resize(new ResizeOptions
            {
                Size = new Size(dimensions.width, dimensions.height),
                Mode = ResizeMode.Max
            }));

            using var outputStream = new MemoryStream();
            // The output is always JPEG at quality 85, while the stored path keeps the original
            // file's extension.
            await image.SaveAsJpegAsync(outputStream, new SixLabors.ImageSharp.Formats.Jpeg.JpegEncoder { Quality = 85 });
            // The stream is rewound so the upload reads the encoded image from its start instead
            // of from the end.
            outputStream.Position = 0;

            var thumbnailPath = photo.FilePath.Replace("/original/", $"/thumbnails/{size}/");
            await _storageService.UploadFileAsync(outputStream, thumbnailPath, "image/jpeg");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to generate thumbnail for photo {photo.Id}");
            // The exception is rethrown after logging so the calling endpoint's catch can return a
            // 500.
            throw;
        }
    }

    /// <summary>
    /// Serves the large, non-watermarked thumbnail as the preview fallback, generating it first if
    /// the listing finds nothing. Its URL is signed for 3600 seconds.
    /// </summary>
    private async Task<IActionResult> GetWatermarkedImage(Photo photo)
    {
        var previewPath = photo.FilePath.Replace("/original/", "/thumbnails/large/");
        var files = await _storageService.ListFilesAsync(previewPath);

        if (!files.Any())
        {
            await GenerateThumbnailOnDemand(photo, "large");
        }

        var url = await _storageService.GetPresignedUrlAsync(previewPath, 3600);
        return Redirect(url);
    }
}
