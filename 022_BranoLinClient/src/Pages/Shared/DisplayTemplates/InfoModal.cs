/*
 * Holds the title, message, OK-button text and visibility flag for an informational modal.
 */
namespace BranoLin.Client.Pages.Shared.DisplayTemplates;

public class InfoModal
{
    public string? Title { get; set; }

    public string? Message { get; set; }

    public string? OkButton { get; set; }

    public bool Show { get; set; }
}
