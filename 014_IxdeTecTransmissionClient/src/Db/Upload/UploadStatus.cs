/*
 * Lists the upload states. NotStarted comes first, so it is the enum's default value.
 */
namespace IxdeTec.Transmission.Client.Db.Upload;

public enum UploadStatus
{
    NotStarted,
    InProgress,
    Failed,
    Succeeded
}
