using PelviFen.Shared.Enums;

namespace PelviFen.Core.Entities;

public class Photo
{
    public int Id { get; set; }
    public int EventId { get; set; }
    public Event Event { get; set; } = null!;
    public int PhotographerId { get; set; }
    public User Photographer { get; set; } = null!;
    public string OriginalFilename { get; set; } = string.Empty;
    public string Filename { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public string MimeType { get; set; } = string.Empty;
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
    public ProcessingStatus ProcessingStatus { get; set; }
    public ProcessingStatus ThumbnailStatus { get; set; }
    public ProcessingStatus WatermarkStatus { get; set; }
    public ProcessingStatus FaceDetectionStatus { get; set; }
    public ApprovalStatus ApprovalStatus { get; set; }
    public DateTime UploadedAt { get; set; }
    public DateTime? ApprovedAt { get; set; }
    public DateTime? ProcessedAt { get; set; }
    public ICollection<PhotoFace> PhotoFaces { get; set; } = new List<PhotoFace>();
}

public class PhotoFace
{
    public int Id { get; set; }
    public int PhotoId { get; set; }
    public Photo Photo { get; set; } = null!;
    public byte[] Encoding { get; set; } = Array.Empty<byte>();
    public string BoundingBox { get; set; } = string.Empty;
    public double Confidence { get; set; }
    public double QualityScore { get; set; }
    public DateTime CreatedAt { get; set; }
}
