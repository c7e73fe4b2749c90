using Microsoft.AspNetCore.Http;

namespace PelviFen.Shared.DTOs;

public class FaceSearchDto
{
    public IFormFile? Image { get; set; }
    public int EventId { get; set; }
}

public class SaveFacesDto
{
    public List<DetectedFaceDto> Faces { get; set; } = new();
}

public class DetectedFaceDto
{
    public string EncodingBase64 { get; set; } = string.Empty;
    public BoundingBoxDto? BoundingBox { get; set; }
    public double Confidence { get; set; }
    public double QualityScore { get; set; }
}

public class BoundingBoxDto
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}

public class FaceSearchResult
{
    public int PhotoId { get; set; }
    public double Similarity { get; set; }
    public double Confidence { get; set; }
}
