namespace IxdeTec.Ship.Worker.Service.Services.LinkIntegration;

/// <summary>
/// Keeps the latest activation code. The field is volatile, as it is read and written from different threads.
/// </summary>
public class LinkActivationCodeCache
{
    /// <summary>
    /// Only whole reads and writes of the reference happen here, and volatile makes a write visible
    /// to other threads. A check followed by a set is not atomic.
    /// </summary>
    private volatile string? _activationCode;

    public string? ActivationCode
    {
        get => _activationCode;
        set => _activationCode = value;
    }
}
