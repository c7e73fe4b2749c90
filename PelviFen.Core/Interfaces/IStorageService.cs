namespace PelviFen.Core.Interfaces;

public interface IStorageService
{
    Task UploadFileAsync(Stream stream, string path, string contentType);
    // a seekable copy of the stored file
    Task<Stream> GetFileStreamAsync(string path);
    Task<List<string>> ListFilesAsync(string prefix);
    Task<string> GetPresignedUrlAsync(string path, int expirySeconds);
    Task DeleteFileAsync(string path);
}
