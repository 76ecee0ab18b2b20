/*
 * Describes who may reach an app integration: a required everyone flag, plus group id and rank
 * lists that may be left null.
 */
namespace Dorrano.Identity.Shared.Dtos;

#region

using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;

#endregion

[SuppressMessage("Style", "IDE0079:Remove unnecessary suppression")]
[SuppressMessage("Sonar Code Smell", "S4487:Unread \"private\" fields should be removed")]
[SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
public record AccessAssignmentDto
{
    public required bool AccessibleByEveryone { get; set; }
    public long[]? AccessibleGroupsIds { get; set; }
    public string[]? AccessibleRanks { get; set; }
}
