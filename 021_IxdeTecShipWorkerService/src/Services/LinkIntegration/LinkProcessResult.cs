namespace IxdeTec.Ship.Worker.Service.Services.LinkIntegration;

/// <summary>
/// The outcome of processing a LinkMessage.
///
/// Succeeded tells whether the integration was completed, Error holds the reason when it was not.
/// </summary>
public record LinkProcessResult(bool Succeeded,
    string? Error)
{
    /// <summary>
    /// A single shared instance, since a success carries no data.
    /// </summary>
    public static LinkProcessResult Success { get; } = new(true, null);

    /// <summary>
    /// The error text is stored as it is given. Nothing here checks it for null or empty.
    /// </summary>
    public static LinkProcessResult Failed(string error)
        => new(false, error);
}
