using System.ComponentModel.DataAnnotations;

namespace BranoLin.Client.ViewModels.Shared;

/// <summary>
/// Filled from the error and error_description parameters of a rejected request.
/// </summary>
public class ErrorViewModel
{
    /// <summary>
    /// Gets or sets the error code returned by the authorization server.
    /// </summary>
    [Display(Name = "Error")]
    public string? Error { get; set; }
    
    [Display(Name = "Description")]
    public string? ErrorDescription { get; set; }
}
