using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Access.Client.Shared.Dtos;
using BranoLin.Client.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BranoLin.Client.Tests;

[Collection("identity provider")]
public class UserActivityTests(IdentityProviderFixture fx)
{
    [Fact]
    public async Task An_app_password_activity_is_stored_for_the_posted_user()
    {
        using var http = new HttpClient { BaseAddress = new Uri(fx.Url) };
        var response = await http.PostAsJsonAsync("useractivity/for-app-password", new UserActivityDetailsAndUser
        {
            User = new UserActivityUserDto { Id = 7, Email = "app-password@ship", OriginId = 3, OriginEmail = "crew@ship" },
            Details = new UserActivityDetailsDto { Smtp = new UserActivitySmtpDetails { Status = "Sent", Subject = "Hello", To = "shore@example.com" } },
        });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);

        await using var scope = fx.Services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var stored = await db.UserActivities.Include(x => x.Application).SingleAsync(x => x.User.Email == "app-password@ship");
        Assert.False(stored.IsOAuth);
        Assert.Null(stored.Application);
        Assert.True(stored.User.IsPersonalLoginToStationaryAccount);
        Assert.Equal("Hello", JsonSerializer.Deserialize<UserActivityDetailsDto>(stored.Details).Smtp.Subject);
    }
}
