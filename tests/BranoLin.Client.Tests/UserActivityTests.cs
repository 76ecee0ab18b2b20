/*
 * Checks that user activity reports are stored and forwarded. One test posts an app-password
 * activity without a token and reads the stored row back. The other signs in through the browser
 * flow for shipgui and reports activity with the bearer token over HTTP and over gRPC, and it
 * expects the same reports without a token to be refused. It then runs SendUserActivityJob and
 * expects the batch to appear in LinkTransferOutput and the sent rows to be deleted.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Access.Client.Shared;
using Access.Client.Shared.Dtos;
using BranoLin.Client.Data;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using UserActivitySmtpDetails = Access.Client.Shared.Dtos.UserActivitySmtpDetails;

namespace BranoLin.Client.Tests;

/// <summary>
/// Shares the identity provider collection, so its fixture, database and stubs are common to the
/// other classes in that collection, and xUnit does not run their tests in parallel with these.
/// </summary>
[Collection("identity provider")]
public class UserActivityTests(IdentityProviderFixture fx)
{
    [Fact]
    public async Task An_app_password_activity_is_stored_for_the_posted_user()
    {
        using var http = new HttpClient { BaseAddress = new Uri(fx.Url) };
        // The posted user has an OriginId and OriginEmail besides its own, and the stored user
        // must come out flagged as a personal login to a stationary account.
        var response = await http.PostAsJsonAsync("useractivity/for-app-password", new UserActivityDetailsAndUser
        {
            User = new UserActivityUserDto { Id = 7, Email = "app-password@ship", OriginId = 3, OriginEmail = "crew@ship" },
            Details = new UserActivityDetailsDto { Smtp = new UserActivitySmtpDetails { Status = "Sent", Subject = "Hello", To = "shore@example.com" } },
        });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);

        await using var scope = fx.Services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // Include loads Application so that the null assert shows no OAuth client is linked to
        // this report.
        var stored = await db.UserActivities.Include(x => x.Application).SingleAsync(x => x.User.Email == "app-password@ship");
        Assert.False(stored.IsOAuth);
        Assert.Null(stored.Application);
        Assert.True(stored.User.IsPersonalLoginToStationaryAccount);
        // Details are stored as JSON text, so the subject is checked by deserialising it back into
        // the DTO.
        Assert.Equal("Hello", JsonSerializer.Deserialize<UserActivityDetailsDto>(stored.Details).Smtp.Subject);
    }

    [Fact]
    public async Task Bearer_reports_over_HTTP_and_gRPC_are_stored_and_SendUserActivityJob_hands_them_to_Link_Transfer()
    {
        using var browser = new Browser(fx.Url);
        await browser.Authorize("shipgui", "openid email profile api mail");
        // Submit posts the login form; the redirect it returns carries the code that RedeemCode
        // exchanges for the tokens.
        var redirect = await browser.Submit(("Input.Username", "crew@ship.example"), ("Input.Password", "Crew123!"), ("Input.Button", "Login"));
        var accessToken = (string)(await browser.RedeemCode(redirect, "shipgui"))["access_token"];

        using var http = new HttpClient { BaseAddress = new Uri(fx.Url) };
        var request = PagesTests.Bearer(HttpMethod.Post, "useractivity", accessToken);
        request.Content = JsonContent.Create(new UserActivityDetailsDto { Imap = new UserActivityImapDetails { Subject = "Read over IMAP" } });
        Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(request)).StatusCode);
        // The same endpoint without a bearer token must answer 401 and store nothing.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsJsonAsync("useractivity", new UserActivityDetailsDto())).StatusCode);

        // As the SMTP server and the Ship API report over gRPC (h2c), with the user's token.
        using var channel = GrpcChannel.ForAddress(fx.GrpcUrl);
        var client = new UserActivity.UserActivityClient(channel);
        // The token goes in as Authorization metadata, the gRPC counterpart of the HTTP bearer
        // header.
        await client.LogUserActivityAsync(new LogUserActivityRequest { Smtp = new Access.Client.Shared.UserActivitySmtpDetails { Status = "Sent", Subject = "Sent over SMTP" } },
            new Metadata { { "Authorization", "Bearer " + accessToken } });
        // Without metadata the call must fail with Unauthenticated, which the client raises as
        // RpcException.
        var refused = await Assert.ThrowsAsync<RpcException>(async () => await client.LogUserActivityAsync(new LogUserActivityRequest { ShipApi = new UserActivityShipApiDetails() }));
        Assert.Equal(StatusCode.Unauthenticated, refused.StatusCode);

        await using (var scope = fx.Services.CreateAsyncScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // Only OAuth reports for this account are loaded, and each must be tied to shipgui,
            // the client that issued the token.
            var stored = await db.UserActivities.Include(x => x.Application).Where(x => x.User.Email == "crew@ship.example" && x.IsOAuth).ToListAsync();
            Assert.Contains(stored, x => x.Details.Contains("Read over IMAP") && x.Application.ClientId == "shipgui");
            Assert.Contains(stored, x => x.Details.Contains("Sent over SMTP") && x.Application.ClientId == "shipgui");
        }

        // Link Transfer (009) takes the batch, which it refuses without its three headers; what was
        // sent is deleted.
        await fx.RunJob("SendUserActivityJob");
        // The job's delivery is seen only through the output lines; this one shows the batch was
        // accepted for the im-auditlogs-user topic as JSON.
        Assert.Contains(fx.LinkTransferOutput, line => line.Contains("Valid request for topic im-auditlogs-user with MIME application/json"));
        await using (var scope = fx.Services.CreateAsyncScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // Sent rows are deleted, so no row with the SMTP subject may remain after the job.
            Assert.False(await db.UserActivities.AnyAsync(x => x.Details.Contains("Sent over SMTP")));
        }
    }
}
