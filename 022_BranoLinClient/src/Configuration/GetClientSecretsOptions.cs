/*
 * Bindable settings holding a retry count (default 10) and a retry wait (default 5).
 */
namespace BranoLin.Client.Configuration;

public class GetClientSecretsOptions
{
    public int MaximumRetries { get; set; } = 10;

    public int WaitBeforeRetry { get; set; } = 5;
}
