namespace IxdeTec.Transmission.Client.Dtos.v1;

using System.ComponentModel.DataAnnotations;

/// <summary>
/// Represents a request to enhance email content.
/// </summary>
public class EmailEnhanceRequestDto
{
    /// <summary>
    /// The email content to be enhanced (required).
    /// </summary>
    [Required]
    public string EmailContent { get; set; } = null!;

    /// <summary>
    /// The email subject line (required).
    /// </summary>
    [Required]
    public string EmailSubject { get; set; } = null!;
}

/// <summary>
/// Represents the response from email enhancement.
/// </summary>
public class EmailEnhanceResponseDto
{
    /// <summary>
    /// The enhanced email content.
    /// </summary>
    public string EnhancedContent { get; set; } = null!;

    /// <summary>
    /// Indicates whether the enhancement was successful.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Indicates whether the original content should be cleared.
    /// </summary>
    public bool Clear { get; set; }

    /// <summary>
    /// List of user-facing issues and warnings.
    /// </summary>
    public List<string> Issues { get; set; } = new();
}
