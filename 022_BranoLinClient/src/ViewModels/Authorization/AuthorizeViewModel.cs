/*
 * Carries the application display name and scope text for the authorization view, with a display
 * label for each.
 */
using System.ComponentModel.DataAnnotations;

namespace BranoLin.Client.ViewModels.Authorization;

public class AuthorizeViewModel
{
    [Display(Name = "Application")]
    public string? ApplicationName { get; set; }
    
    [Display(Name = "Scope")]
    public string? Scope { get; set; }
}
