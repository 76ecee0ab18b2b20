/*
 * Records, forwards and purges user activity rows stored through the application's DbContext. Both
 * StoreUserActivity overloads serialise the details to JSON and save a row at once; the first ties
 * it to the OpenIddict application found by client id, the second stores it with no application.
 * SendUserActivity later posts rows inside the retention window in JSON batches and deletes each
 * delivered batch. DeleteHistoricalUserActivity removes rows older than the window, and both
 * methods compute the cut-off the same way.
 */
using Access.Client.Shared;
using Access.Client.Shared.Dtos;
using BranoLin.Client.Configuration;
using BranoLin.Client.Data;
using BranoLin.Client.Domain;
using BranoLin.Client.Extensions;
using Mapster;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using UserActivity = BranoLin.Client.Domain.UserActivity;

namespace BranoLin.Client.Services;

public class UserActivityService : IUserActivityService
{
    private readonly IOpenIddictApplicationManager _openIddictApplicationManager;
    private readonly ApplicationDbContext _applicationDbContext;
    private readonly HttpClient _transferTaskSendMessageClient;
    private readonly IOptions<UserActivityOptions> _options;
    private readonly ILogger<IUserActivityService> _logger;

    public UserActivityService(
        IOpenIddictApplicationManager _applicationManager,
        ApplicationDbContext _applicationDbContext,
        HttpClient _httpClient, IOptions<UserActivityOptions> _userActivityOptions,
        ILogger<IUserActivityService> _logger)
    {
        _openIddictApplicationManager = _applicationManager;
        this._applicationDbContext = _applicationDbContext;
        _transferTaskSendMessageClient = _httpClient;
        _options = _userActivityOptions;
        this._logger = _logger;
    }

    public async Task<bool> DeleteHistoricalUserActivity(CancellationToken cancellationToken)
    {
        int rowsRemovedCount = 0;
        try
        {
            // Math.Abs makes the sign of RetentionCutoffDays irrelevant: 30 and -30 both give a
            // cut-off 30 days before now, in UTC.
            var retentionCutOffDate = DateTime.UtcNow.AddDays(-Math.Abs(_options.Value.RetentionCutoffDays));

            // ExecuteDeleteAsync issues one set-based DELETE in the database without loading rows
            // or using the change tracker, and returns the number of rows removed.
            rowsRemovedCount = await _applicationDbContext.UserActivities
                                  .Where(activity => activity.Timestamp < retentionCutOffDate)
                                  .ExecuteDeleteAsync();

            if (rowsRemovedCount > 0)
            {
                _logger.LogInformation(
                    "Historical user activities older than {RetentionCutOffDate} were removed: {RowsRemovedCount}",
                    retentionCutOffDate, rowsRemovedCount);
            }

            // Returns true even when no row was old enough to delete; only an exception yields
            // false.
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception occurred while removing historical user activities");
            return false;
        }
    }

    public async Task<bool> SendUserActivity(CancellationToken cancellationToken = default)
    {
        int activitiesSentCount = 0;
        try
        {
            var retentionCutOffDate = DateTime.UtcNow.AddDays(-Math.Abs(_options.Value.RetentionCutoffDays));

            int totalBatchSize = _options.Value.LinkTransferTaskBatchSize;
            // Rows are picked when their application has auditing enabled or when they have no
            // application, as the server-side overload stores them. Rows older than the cut-off
            // are left for DeleteHistoricalUserActivity, and rows of applications with auditing
            // disabled are neither sent nor removed here.
            var userActivities = _applicationDbContext.Set<UserActivity>()
                                         .Include(x => x.Application)
                                         .Where(x => (x.Application.UserActivityAuditEnabled || x.Application == null) && x.Timestamp >= retentionCutOffDate)
                                         .ToList();
            if (userActivities.Count == 0)
                return true;

            // Batches are built by SplitIntoBatches from LinkTransferTaskBatchSize, and each one
            // is sent as a single POST.
            var userActivitiesBatches = userActivities.SplitIntoBatches(totalBatchSize);

            foreach (var activitiesBatch in userActivitiesBatches)
            {
                // Details are stored as JSON text, so they are deserialised into the DTO here and
                // serialised again inside the batch payload.
                IEnumerable<LinkTransferUserActivityDto> activityPayloads = activitiesBatch.Select(x =>
                {
                    return new LinkTransferUserActivityDto
                    {
                        Timestamp = x.Timestamp,
                        ClientId = x.Application?.ClientId,
                        ApplicationDisplayName = x.Application?.DisplayName,
                        User = x.User.Adapt<UserActivityUserDto>(),
                        IsOAuth = x.IsOAuth,
                        Details = JsonSerializer.Deserialize<UserActivityDetailsDto>(x.Details)
                    };
                });

                var serializedData = JsonSerializer.Serialize(activityPayloads);

                // EnsureSuccessStatusCode throws on any non-success status, which ends the loop,
                // so later batches are not attempted on this run.
                var httpResponse = await _transferTaskSendMessageClient.PostAsync("/api/transfertask", new StringContent(serializedData, Encoding.UTF8));
                httpResponse.EnsureSuccessStatusCode();

                activitiesSentCount += activitiesBatch.Count;
                // Delivered rows are only marked for removal; SaveChangesAsync in the finally
                // block writes the deletes.
                _applicationDbContext.RemoveRange(activitiesBatch);
            }
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception occurred while sending the message to LinkTransfer");
            return false;
        }
        finally
        {
            // Saving in finally means batches delivered before a failure are not sent again. With
            // three batches where the second POST fails, the first batch's rows are deleted, the
            // second and third stay for the next run, and the method returns false.
            if (activitiesSentCount > 0)
            {
                _logger.LogInformation("User activities: {ActivitiesSentCount} successfully sent to LinkTransfer", activitiesSentCount);
                await _applicationDbContext.SaveChangesAsync();
            }
        }
    }

    /// <summary>
    /// Method to be used when storing user or client initiated activity
    /// </summary>
    /// <param name="details">Activity detials</param>
    /// <param name="user">Client principal</param>
    /// <param name="isOAuth">Flag indicating whether request comes from standard OAuth or legacy implement</param>
    /// <param name="clientId">The application client id issuing the activity</param>
    /// <param name="cancellationToken"></param>
    /// <returns>True or False</returns>
    public async Task<bool> StoreUserActivity(
        UserActivityDetailsDto details,
        ClaimsPrincipal user,
        bool isOAuth,
        string? clientId = null,
        CancellationToken cancellationToken = default)
    {
        var timestamp = DateTime.UtcNow;

        var userIdClaim = user.GetClaim(OpenIddictConstants.Claims.Subject);
        // A subject that is missing or not a number yields a null user id instead of failing; the
        // originsub claim is handled the same way below.
        var parsedUserId = long.TryParse(userIdClaim, out var userIdTempHolder) ? userIdTempHolder : (long?)null;
        var originIdClaim = user.GetClaim("originsub");
        var parsedOriginUserId = long.TryParse(originIdClaim, out var originUserIdTempHolder) ? originUserIdTempHolder : (long?)null;
        var userEmail = user.GetClaim(OpenIddictConstants.Claims.Email);
        var originUserEmail = user.GetClaim("originemail");

        // An explicit clientId argument wins; the client_id claim is only the fallback.
        clientId ??= user.GetClaim(OpenIddictConstants.Claims.ClientId);

        // A missing email, a missing client id or an unknown client id each log an error and
        // return false, and nothing is stored.
        if (string.IsNullOrEmpty(userEmail))
        {
            _logger.LogError("Error occurred while storing user activity: missing user email");
            return false;
        }

        if (string.IsNullOrEmpty(clientId))
        {
            _logger.LogError("Error occurred while storing user activity: missing client id");
            return false;
        }

        var application = await _openIddictApplicationManager.FindByClientIdAsync(clientId, cancellationToken);

        if (application is null)
        {
            _logger.LogError("Error occurred while storing user activity: missing application for given client id: {ClientId}", clientId);
            return false;
        }

        // The application returned by the manager is cast to AccessApplication so the row
        // references that stored entity.
        UserActivity activityData = new()
        {
            Details = JsonSerializer.Serialize(details),
            Timestamp = timestamp,
            User = new UserActivityUser()
            {
                Id = parsedUserId,
                Email = userEmail,
                OriginId = parsedOriginUserId,
                OriginEmail = originUserEmail,
                IsPersonalLoginToStationaryAccount = IsPersonalLoginToStationaryAccount(parsedUserId, parsedOriginUserId)
            },
            IsOAuth = isOAuth,
            Application = (AccessApplication)application
        };

        await _applicationDbContext.AddAsync(activityData);
        await _applicationDbContext.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Method to use for when storing a new server side activity
    /// </summary>
    /// <param name="details">The activity details</param>
    /// <param name="user">A user dto</param>
    /// <param name="isOAuth">Flag indicating whether request comes from standard OAuth or legacy implement</param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<bool> StoreUserActivity(UserActivityDetailsDto details, UserActivityUserDto user, bool isOAuth, CancellationToken cancellationToken = default)
    {

        // Stored with no application, so SendUserActivity sends these rows regardless of any audit
        // flag. The user fields are copied from the DTO as given, with no email check.
        UserActivity activityData = new()
        {
            Details = JsonSerializer.Serialize(details),
            Timestamp = DateTime.UtcNow,
            User = new UserActivityUser()
            {
                Id = user.Id,
                Email = user.Email,
                OriginId = user.OriginId,
                OriginEmail = user.OriginEmail,
                IsPersonalLoginToStationaryAccount = IsPersonalLoginToStationaryAccount(user.Id, user.OriginId)
            },
            IsOAuth = isOAuth,
            Application = null
        };

        await _applicationDbContext.AddAsync(activityData);
        await _applicationDbContext.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// True only for a non-null, non-zero origin id that differs from the user id. For example,
    /// user 5 with origin 7 gives true, while origin null, 0 or 5 gives false.
    /// </summary>
    private static bool IsPersonalLoginToStationaryAccount(long? userId, long? originUserId) => originUserId is not null and not 0 && originUserId != userId;
}
