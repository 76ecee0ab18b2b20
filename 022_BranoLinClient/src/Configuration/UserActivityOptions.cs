/*
 * Settings for activity retention in days (default 30) and transfer batch size (default 100).
 */
namespace BranoLin.Client.Configuration;

public class UserActivityOptions
{
    public int RetentionCutoffDays { get; set; } = 30;
    
    public int LinkTransferTaskBatchSize { get; set; } = 100;
}
