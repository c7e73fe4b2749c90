using System.Diagnostics.CodeAnalysis;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;

namespace PelviFen.API.Services;

/// <summary>
/// ImageSharp 2.1 has GetValue where later versions have TryGetValue; this bridges the one call.
/// </summary>
public static class ExifProfileExtensions
{
    public static bool TryGetValue<T>(this ExifProfile profile, ExifTag<T> tag, [NotNullWhen(true)] out IExifValue<T>? value)
    {
        value = profile.GetValue(tag);
        return value != null;
    }
}
