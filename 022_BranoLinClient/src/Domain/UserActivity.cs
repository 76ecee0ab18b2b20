using BranoLin.Client.Data;

namespace BranoLin.Client.Domain;

/// <summary>
/// One stored user activity, kept until SendUserActivityJob hands it to Link Transfer or the
/// retention cut-off removes it. Details holds the UserActivityDetailsDto as JSON.
/// </summary>
public class UserActivity
{
    public long Id { get; set; }
    public DateTime Timestamp { get; set; }
    public string Details { get; set; }
    public UserActivityUser User { get; set; }
    public bool IsOAuth { get; set; }
    public AccessApplication? Application { get; set; }
}
