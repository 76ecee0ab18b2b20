namespace Access.Client.Shared.Dtos;

public class UserActivityUserDto
{
    public long? Id { get; set; }
    public string Email { get; set; }
    public long? OriginId { get; set; }
    public string? OriginEmail { get; set; }
}

/// <summary>Body of the app-password activity report: who did it and what.</summary>
public class UserActivityDetailsAndUser
{
    public UserActivityUserDto User { get; set; }
    public UserActivityDetailsDto Details { get; set; }
}

/// <summary>One stored activity as sent to Link Transfer.</summary>
public class LinkTransferUserActivityDto
{
    public DateTime Timestamp { get; set; }
    public string ClientId { get; set; }
    public string ApplicationDisplayName { get; set; }
    public UserActivityUserDto User { get; set; }
    public bool IsOAuth { get; set; }
    public UserActivityDetailsDto Details { get; set; }
}
