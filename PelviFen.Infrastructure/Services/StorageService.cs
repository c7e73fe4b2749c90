using Microsoft.Extensions.Configuration;
using Minio;
using Minio.DataModel.Args;
using PelviFen.Core.Interfaces;

namespace PelviFen.Infrastructure.Services;

/// <summary>
/// IStorageService on an S3 server through the MinIO client, settings MinIO:* as MinioHealthCheck
/// reads them.
/// </summary>
public class StorageService : IStorageService
{
    private readonly IMinioClient _minioClient;
    private readonly string _bucketName;

    public StorageService(IConfiguration configuration)
    {
        _bucketName = configuration["MinIO:BucketName"] ?? "pelvifen";
        _minioClient = new MinioClient()
            .WithEndpoint(configuration["MinIO:Endpoint"] ?? "localhost:9000")
            .WithCredentials(
                configuration["MinIO:AccessKey"] ?? "minioadmin",
                configuration["MinIO:SecretKey"] ?? "minioadmin")
            .WithSSL(bool.Parse(configuration["MinIO:UseSSL"] ?? "false"))
            .Build();
    }

    public async Task UploadFileAsync(Stream stream, string path, string contentType)
    {
        await _minioClient.PutObjectAsync(new PutObjectArgs()
            .WithBucket(_bucketName)
            .WithObject(path)
            .WithStreamData(stream)
            .WithObjectSize(stream.Length - stream.Position)
            .WithContentType(contentType));
    }

    public async Task<Stream> GetFileStreamAsync(string path)
    {
        var copy = new MemoryStream();
        await _minioClient.GetObjectAsync(new GetObjectArgs()
            .WithBucket(_bucketName)
            .WithObject(path)
            .WithCallbackStream((stream, cancellationToken) => stream.CopyToAsync(copy, cancellationToken)));
        copy.Position = 0;
        return copy;
    }

    public async Task<List<string>> ListFilesAsync(string prefix)
    {
        var files = new List<string>();
        var args = new ListObjectsArgs().WithBucket(_bucketName).WithPrefix(prefix).WithRecursive(true);
        await foreach (var item in _minioClient.ListObjectsEnumAsync(args))
        {
            files.Add(item.Key);
        }
        return files;
    }

    public Task<string> GetPresignedUrlAsync(string path, int expirySeconds)
    {
        return _minioClient.PresignedGetObjectAsync(new PresignedGetObjectArgs()
            .WithBucket(_bucketName)
            .WithObject(path)
            .WithExpiry(expirySeconds));
    }

    public async Task DeleteFileAsync(string path)
    {
        await _minioClient.RemoveObjectAsync(new RemoveObjectArgs().WithBucket(_bucketName).WithObject(path));
    }
}
