/*
 * Processes photos from an in-memory queue with three concurrent workers. Callers add a
 * ProcessingTask through QueuePhotoAsync. A worker takes the task, opens a scope and marks the
 * photo Processing. Depending on TaskType it then makes thumbnails, a watermarked copy, a
 * face-detection request, or all three. Finally it marks the photo Completed and sends a
 * notification. Each step records its own Processing, Completed or Failed status and rethrows on
 * failure, so the worker then marks the whole photo Failed and raises a system alert.
 */
using Microsoft.EntityFrameworkCore;
using System.Threading.Channels;
using PelviFen.Infrastructure.Data;
using PelviFen.Core.Entities;
using PelviFen.Shared.Enums;
using PelviFen.Core.Interfaces;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Formats.Jpeg;
namespace PelviFen.API.Services
{
 public class PhotoProcessingService:BackgroundService
 {
 private readonly IServiceProvider _serviceProvider;
 private readonly ILogger<PhotoProcessingService> _logger;
 private readonly Channel<ProcessingTask> _queue;
 public PhotoProcessingService(IServiceProvider serviceProvider,ILogger<PhotoProcessingService> logger)
 {
 _serviceProvider=serviceProvider;
 _logger=logger;
 // The channel is unbounded, so WriteAsync never waits for room. Multiple readers are allowed
 // because three workers read from it.
 _queue=System.Threading.Channels.Channel.CreateUnbounded<ProcessingTask>(new UnboundedChannelOptions{SingleReader=false,SingleWriter=false});
 }
 public async Task QueuePhotoAsync(ProcessingTask task)
 {
 await _queue.Writer.WriteAsync(task);
 _logger.LogInformation($"Queued photo {task.PhotoId} for processing");
 }
 protected override async Task ExecuteAsync(CancellationToken stoppingToken)
 {
 _logger.LogInformation("Photo Processing Service started");
 // background processors
 var tasks=new List<Task>();
 // All three workers read the same channel, and each queued task goes to exactly one of them.
 for(int i=0;i<3;i++)
 {
 tasks.Add(ProcessQueueAsync(i,stoppingToken));
 }
 await Task.WhenAll(tasks);
 }
 private async Task ProcessQueueAsync(int workerId, CancellationToken cancellationToken)
 {
 _logger.LogInformation($"Worker {workerId} started");
 // Cancelling the stopping token ends this enumeration by throwing OperationCanceledException.
 await foreach(var task in _queue.Reader.ReadAllAsync(cancellationToken))
 {
 try
 {
 await ProcessPhotoAsync(task,workerId);
 }
 catch(Exception ex)
 {
 _logger.LogError(ex,$"Worker {workerId} failed to process photo {task.PhotoId}");
 // A failure while recording the failure must not end the worker.
 try
 {
 // This runs after the failed attempt's scope has been disposed.
 await HandleProcessingError(task,ex);
 }
 catch(Exception handlerEx)
 {
 _logger.LogError(handlerEx,$"Worker {workerId} failed to record the failure of photo {task.PhotoId}");
 }
 }
 }
 _logger.LogInformation($"Worker {workerId} stopped");
 }
 private async Task ProcessPhotoAsync(ProcessingTask task, int workerId)
 {
 _logger.LogInformation($"Worker {workerId} processing photo {task.PhotoId}");
 using var scope=_serviceProvider.CreateScope();
 var context=scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
 var storageService=scope.ServiceProvider.GetRequiredService<IStorageService>();
 var notificationService=scope.ServiceProvider.GetRequiredService<INotificationService>();
 // A missing photo is only logged. It gets no Failed status and no alert.
 var photo=await context.Photos.FindAsync(task.PhotoId);
 if(photo==null)
 {
 _logger.LogWarning($"Photo {task.PhotoId} not found");
 return;
 }
 photo.ProcessingStatus=ProcessingStatus.Processing;
 // Saving now makes the Processing state visible before the slow image work starts.
 await context.SaveChangesAsync();
 // Any other TaskType value does no work but still reaches the Completed marking below.
 switch(task.TaskType)
 {
 case ProcessingTaskType.Thumbnail:
 await GenerateThumbnails(photo,storageService,context);
 break;
 case ProcessingTaskType.Watermark:
 await AddWatermark(photo,storageService,context);
 break;
 case ProcessingTaskType.FaceDetection:
 await QueueFaceDetection(photo,context);
 break;
 // The steps run in order. A failure in one rethrows, which skips the later steps.
 case ProcessingTaskType.Full:
 await GenerateThumbnails(photo,storageService,context);
 await AddWatermark(photo,storageService,context);
 await QueueFaceDetection(photo,context);
 break;
 }
 photo.ProcessingStatus=ProcessingStatus.Completed;
 photo.ProcessedAt=DateTime.UtcNow;
 await context.SaveChangesAsync();
 // thong bao photo
 await notificationService.NotifyPhotoProcessed(photo);
 _logger.LogInformation($"Worker {workerId} completed processing photo {task.PhotoId}");
 }
 private async Task GenerateThumbnails(Photo photo,IStorageService storageService,ApplicationDbContext context)
 {
 try
 {
 photo.ThumbnailStatus=ProcessingStatus.Processing;
 await context.SaveChangesAsync();
 // tai anh xuong
 using var originalStream=await storageService.GetFileStreamAsync(photo.FilePath);
 // Each entry gives the bounding box width, the box height and the folder name for that size.
 var sizes=new[]
 {
 (150,150,"small"),
 (300,300,"medium"),
 (800,600,"large")
 };
 // Each size is resized from the one decoded original to fit its box, keeping the aspect ratio.
 using var original=await Image.LoadAsync(originalStream);
 foreach(var (width,height,size) in sizes)
 {
 // For example, events/5/original/a.jpg becomes events/5/thumbnails/small/a.jpg.
 var thumbnailPath=photo.FilePath.Replace("/original/",$"/thumbnails/{size}/");
 // ResizeMode.Max fits the image inside the box while keeping its aspect ratio. A 2000×1000
 // original gives 150×75, 300×150 and 800×400.
 using var thumbnail=original.Clone(x=>x.Resize(new ResizeOptions{Size=new Size(width,height),Mode=ResizeMode.Max}));
 await UploadJpegAsync(thumbnail,thumbnailPath,storageService);
 }
 photo.ThumbnailStatus=ProcessingStatus.Completed;
 await context.SaveChangesAsync();
 _logger.LogInformation($"Generated thumbnails for photo {photo.Id}");
 }
 catch(Exception ex)
 {
 _logger.LogError(ex,$"Failed to generate thumbnails for photo {photo.Id}");
 // The Failed status is saved before rethrowing, so the step status survives even though the whole
 // photo is then marked Failed.
 photo.ThumbnailStatus=ProcessingStatus.Failed;
 await context.SaveChangesAsync();
 throw;
 }
 }
 private async Task AddWatermark(Photo photo,IStorageService storageService,ApplicationDbContext context)
 {
 try
 {
 photo.WatermarkStatus=ProcessingStatus.Processing;
 await context.SaveChangesAsync();
 // tai anh goc
 using var originalStream=await storageService.GetFileStreamAsync(photo.FilePath);
 using var image=await Image.LoadAsync(originalStream);
 // A half-transparent white band across the middle fifth marks the preview.
 using var band=new Image<SixLabors.ImageSharp.PixelFormats.Rgba32>(image.Width,Math.Max(1,image.Height/5),Color.White);
 image.Mutate(x=>x.DrawImage(band,new Point(0,image.Height*2/5),0.5f));
 // luu anh da them
 var watermarkedPath=photo.FilePath.Replace("/original/","/watermarked/");
 // The result is uploaded to a separate watermarked path; the original file is not rewritten.
 await UploadJpegAsync(image,watermarkedPath,storageService);
 photo.WatermarkStatus=ProcessingStatus.Completed;
 await context.SaveChangesAsync();
 _logger.LogInformation($"Added watermark to photo {photo.Id}");
 }
 catch(Exception ex)
 {
 _logger.LogError(ex,$"Failed to add watermark to photo {photo.Id}");
 photo.WatermarkStatus=ProcessingStatus.Failed;
 await context.SaveChangesAsync();
 throw;
 }
 }
 private static async Task UploadJpegAsync(Image image,string path,IStorageService storageService)
 {
 using var stream=new MemoryStream();
 await image.SaveAsJpegAsync(stream,new JpegEncoder{Quality=85});
 // Rewinding is needed because encoding leaves the position at the end, and the upload would
 // otherwise read nothing.
 stream.Position=0;
 await storageService.UploadFileAsync(stream,path,"image/jpeg");
 }
 private async Task QueueFaceDetection(Photo photo,ApplicationDbContext context)
 {
 try
 {
 photo.FaceDetectionStatus=ProcessingStatus.Processing;
 await context.SaveChangesAsync();
 // goi API nhan dang khuon mat
 using var httpClient=new HttpClient();
httpClient.DefaultRequestHeaders.Add("X-API-Key", "YOUR_FACE_DETECTION_API_KEY");
var request=new
 {
 photoId=photo.Id,
 filePath=photo.FilePath,
 eventId=photo.EventId
 };
 var response=await httpClient.PostAsJsonAsync($"{_serviceProvider.GetRequiredService<IConfiguration>()["AiService:BaseUrl"]}/api/photos/detect-faces",request);
 if(response.IsSuccessStatusCode)
 {
 _logger.LogInformation($"Queued face detection for photo {photo.Id}");
 }
 else
 {
 // This throw lands in the catch below, which records Failed and rethrows.
 throw new Exception($"Face detection API returned {response.StatusCode}");
 }
 }
 catch(Exception ex)
 {
 _logger.LogError(ex,$"Failed to queue face detection for photo {photo.Id}");
 photo.FaceDetectionStatus=ProcessingStatus.Failed;
 await context.SaveChangesAsync();
 throw;
 }
 }
 private async Task HandleProcessingError(ProcessingTask task,Exception exception)
 {
 // thong bao loi
 using var scope=_serviceProvider.CreateScope();
 var context=scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
 var photo=await context.Photos.FindAsync(task.PhotoId);
 if(photo!=null)
 {
 photo.ProcessingStatus=ProcessingStatus.Failed;
 await context.SaveChangesAsync();
 var notificationService=scope.ServiceProvider.GetRequiredService<INotificationService>();
 await notificationService.SendSystemAlert("error",$"Photo processing failed for ID {task.PhotoId}",new{PhotoId=task.PhotoId,Error=exception.Message});
 }
 }
 }
 /// <summary>
 /// A unit of queued work. QueuedAt defaults to the UTC time the object is created.
 /// </summary>
 public class ProcessingTask
 {
 public int PhotoId{get;set;}
 public ProcessingTaskType TaskType{get;set;}
 public int RetryCount{get;set;}
 public DateTime QueuedAt{get;set;}=DateTime.UtcNow;
 public Dictionary<string,object>Metadata{get;set;}=new();
 }
}
