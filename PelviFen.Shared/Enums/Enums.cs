namespace PelviFen.Shared.Enums;

public enum UserRole { Admin, Photographer, Customer }

public enum EventStatus { Draft, Preparing, Live, Closed, Archived }

public enum ApprovalStatus { Pending, Approved, Rejected }

public enum ProcessingStatus { Pending, Processing, Completed, Failed }

public enum ProcessingTaskType { Thumbnail, Watermark, FaceDetection, Full }

public enum PaymentStatus { Pending, Completed, Failed, Expired }

public enum OrderStatus { Pending, Paid, Completed }
