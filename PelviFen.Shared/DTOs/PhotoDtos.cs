using Microsoft.AspNetCore.Http;

namespace PelviFen.Shared.DTOs;

public class PhotoUploadDto
{
    public List<IFormFile> Files { get; set; } = new();
    public int EventId { get; set; }
    public bool AutoApprove { get; set; }
    public string? Priority { get; set; }
}

public class RejectPhotoDto
{
    public string? Reason { get; set; }
}

public class PhotoUploadResult
{
    public int PhotoId { get; set; }
    public string Filename { get; set; } = string.Empty;
    public string OriginalFilename { get; set; } = string.Empty;
    public long Size { get; set; }
    public string Status { get; set; } = string.Empty;
}

public class PhotoUploadError
{
    public string Filename { get; set; } = string.Empty;
    public string? Error { get; set; }
}

public class FileValidationResult
{
    public bool IsValid { get; set; }
    public string? Error { get; set; }
}

public class ImageMetadata
{
    public int Width { get; set; }
    public int Height { get; set; }
    public int Orientation { get; set; }
    public string? CameraMake { get; set; }
    public string? CameraModel { get; set; }
    public string? LensModel { get; set; }
    public decimal? FocalLength { get; set; }
    public decimal? Aperture { get; set; }
    public string? ShutterSpeed { get; set; }
    public int? ISO { get; set; }
    public bool? Flash { get; set; }
    public decimal? GpsLatitude { get; set; }
    public decimal? GpsLongitude { get; set; }
    public DateTime? TakenAt { get; set; }
}
