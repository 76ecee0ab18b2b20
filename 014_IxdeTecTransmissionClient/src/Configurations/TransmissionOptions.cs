/*
 * Holds the upload retry interval and the gRPC call deadline, which default to 30 and 600 seconds.
 */
namespace IxdeTec.Transmission.Client.Configurations;

public class TransmissionOptions
{
    public int UploadRetryIntervalSeconds { get; set; } = 30;
    public int GrpcCallDeadlineSeconds { get; set; } = 600;
}
