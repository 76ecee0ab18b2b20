/*
 * Static factories for the activity detail DTOs recorded for login outcomes and hire requests,
 * each returning a fresh instance.
 */
using Access.Client.Shared;
using Access.Client.Shared.Dtos;
using System.Text.Json;

namespace BranoLin.Client.Utils;

public static class UserActivityAccessDetailsHelper
{
    public static UserActivityDetailsDto Failed(string? message)
    {
        return new UserActivityDetailsDto()
        {
            Access = new UserActivityAccessDetails()
            {
                Status = "Failed login",
                FailureReason = message
            }
        };
    }

    /// <summary>
    /// Each read of this property builds a new DTO, so callers never share one instance.
    /// </summary>
    public static UserActivityDetailsDto Success
    {
        get { return new UserActivityDetailsDto() { Access = new UserActivityAccessDetails() { Status = "Successful login" } }; }
    }

    public static UserActivityDetailsDto HireRequested(RegisterHireReply hireDto)
    {
        // The hire's from and to dates and its status text are serialised together as one JSON
        // object into Arguments.
        var data = new { FromDate = hireDto.FromDate.ToDateTime(), ToDate = hireDto.ToDate.ToDateTime(), Status = hireDto.Status.ToString() };
        return new UserActivityDetailsDto()
        {
            ShipApi = new UserActivityShipApiDetails()
            {
                Arguments = JsonSerializer.Serialize(data),
                Description = "Sign-on request for user created"
            }
        };
    }
}
