namespace Access.Client.Shared.Dtos;

/// <summary>
/// What a user did, as stored and forwarded as JSON; one part is set per activity. ShipApi uses
/// the contract message of the same shape, so a gRPC report can be stored as it came.
/// </summary>
public class UserActivityDetailsDto
{
    public UserActivityAccessDetails Access { get; set; }
    public UserActivityShipApiDetails ShipApi { get; set; }
    public UserActivitySmtpDetails Smtp { get; set; }
    public UserActivityImapDetails Imap { get; set; }
}

public class UserActivityAccessDetails
{
    public string Status { get; set; }
    public string? FailureReason { get; set; }
}

public class UserActivitySmtpDetails
{
    public string Status { get; set; }
    public string Subject { get; set; }
    public string To { get; set; }
    public string Cc { get; set; }
    public string Bcc { get; set; }
}

public class UserActivityImapDetails
{
    public long? MessageInFolderId { get; set; }
    public string Subject { get; set; }
    public string From { get; set; }
    public string To { get; set; }
    public string Cc { get; set; }
    public string Bcc { get; set; }
}
