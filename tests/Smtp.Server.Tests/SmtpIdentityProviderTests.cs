/*
 * Signs in to 001 twice: first with a 022 token over XOAUTH2, then with a role app password over
 * AUTH PLAIN. One mail is sent each time, and 022's database is read to check the user activity
 * each mail left. Unique subjects tie each activity row to its mail. The finally block deletes the
 * stored mail files named by every pending-mail row.
 */
using System.Text;
using BranoLin.Client.Data;
using BranoLin.Client.Tests;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Smtp.Server.Tests;

/// <summary>Signing in with a token of 022 (introspected as 001's client) and the user activity each mail leaves in 022.</summary>
public class SmtpIdentityProviderTests(IdentityProviderSmtpFixture fx) : IClassFixture<IdentityProviderSmtpFixture>
{
    private static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    private async Task<SmtpClientConnection> Connect()
    {
        var client = fx.Smtp.Connect();
        Assert.Equal("220 Smtp.Server", await client.ReadLine());
        Assert.Equal("250 AUTH PLAIN XOAUTH2", await client.Send("EHLO client.example"));
        return client;
    }

    /// <summary>
    /// The body ends with "\r\n." and Send adds CRLF, so the last line is the end-of-data line. The
    /// reply read is therefore the one for the whole mail.
    /// </summary>
    private static async Task SendMail(SmtpClientConnection client, string from, string subject)
    {
        Assert.Equal("250 OK", await client.Send($"MAIL FROM:<{from}>"));
        Assert.Equal("250 OK", await client.Send("RCPT TO:<office@shore.example>"));
        Assert.StartsWith("354 ", await client.Send("DATA"));
        Assert.Equal("250 OK", await client.Send($"From: <{from}>\r\nTo: <office@shore.example>\r\nSubject: {subject}\r\n\r\nHello\r\n."));
    }

    /// <summary>
    /// A token from 022's code flow (scope mail, which names smtp as a resource) signs in; a bogus
    /// one is inactive: 535. A mail of the token's sender is reported over gRPC with the token, one
    /// of a role app password sender over HTTP with the creator as origin.
    /// </summary>
    [Fact]
    public async Task XOAUTH2_signs_in_with_a_token_of_022_and_each_mail_is_a_user_activity_there()
    {
        // Runs the code flow as the shipgui client: authorize, submit the login form, then redeem
        // the returned code for the access token.
        using var browser = new Browser(fx.Url);
        await browser.Authorize("shipgui", "openid email profile mail");
        var redirect = await browser.Submit(("Input.Username", "crew@ship.example"), ("Input.Password", "Crew123!"), ("Input.Button", "Login"));
        var token = (string)(await browser.RedeemCode(redirect, "shipgui"))["access_token"];
        // Random suffixes keep the SingleAsync lookups below from matching activity rows of other
        // mails.
        var oauthSubject = "OAuth " + Guid.NewGuid().ToString("N");
        var appPasswordSubject = "App password " + Guid.NewGuid().ToString("N");

        using (var client = await Connect())
        {
            Assert.Equal("535 5.7.8 Authentication credentials invalid",
                await client.Send("AUTH XOAUTH2 " + Base64("user=crew@ship.example\u0001auth=Bearer bogus\u0001\u0001")));
            Assert.StartsWith("235 ", await client.Send("AUTH XOAUTH2 " + Base64($"user=crew@ship.example\u0001auth=Bearer {token}\u0001\u0001")));
            await SendMail(client, "crew@ship.example", oauthSubject);
        }

        var appPassword = "App-" + Guid.NewGuid().ToString("N");
        // Inserts a row for vessel 7 with creator 7000000002 and target 7000000001, which the
        // assertions below expect to be captain and admin. RAP_PASSWORD holds an ASP.NET Core
        // Identity hash of the clear password.
        await fx.Execute("INSERT INTO DV_ROLEAPPPASSWORD (RAP_ROLEAPPPASSWORDID, VES_VESSELID, USR_USERID_CREATOR, USR_USERID_TARGET, " +
            "RAP_PASSWORD, RAP_CREATED_AT, RAP_LASTUPDATED_AT) VALUES (7000000900, 7, 7000000002, 7000000001, @hash, now(), now())",
            ("hash", new Microsoft.AspNetCore.Identity.PasswordHasher<object>().HashPassword(null, appPassword)));
        using (var client = await Connect())
        {
            // The AUTH PLAIN payload carries an empty authorization identity, then the username
            // and password, each after a NUL.
            Assert.StartsWith("235 ", await client.Send("AUTH PLAIN " + Base64($"\0admin@ship.example\0{appPassword}")));
            await SendMail(client, "admin@ship.example", appPasswordSubject);
        }

        try
        {
            await using var scope = fx.Services.CreateAsyncScope();
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            var oauth = await db.UserActivities.Include(x => x.Application).SingleAsync(x => x.Details.Contains(oauthSubject));
            Assert.True(oauth.IsOAuth);
            Assert.Equal("crew@ship.example", oauth.User.Email);
            Assert.Equal("shipgui", oauth.Application.ClientId);
            var appPasswordActivity = await db.UserActivities.Include(x => x.Application).SingleAsync(x => x.Details.Contains(appPasswordSubject));
            Assert.False(appPasswordActivity.IsOAuth);
            Assert.Equal(("admin@ship.example", 7000000001L, "captain@ship.example", 7000000002L),
                (appPasswordActivity.User.Email, appPasswordActivity.User.Id, appPasswordActivity.User.OriginEmail, appPasswordActivity.User.OriginId));
            Assert.Contains("office@shore.example", appPasswordActivity.Details);
        }
        finally
        {
            // Deletes the files of all pending mails in this database, not only the two sent here.
            foreach (var file in await fx.Strings("SELECT PEM_FILENAME FROM DV_PENDINGMAIL")) File.Delete(file);
        }
    }
}
