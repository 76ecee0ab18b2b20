using Access.Client.Shared;
using Dapper;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Grpc.Reflection.V1Alpha;
using IxdeTec.Client.AddressBook;
using IxdeTec.Client.Config;
using IxdeTec.Client.FeatureFlag;
using IxdeTec.Client.KestrelPort;
using IxdeTec.Client.LinkIntegration;
using IxdeTec.Client.Mail;
using IxdeTec.Client.Ship;
using IxdeTec.Client.UserActivity;

namespace IxdeTec.Ship.API.Tests;

/// <summary>The gRPC services through the generated clients, as 001, 012, 014 and 022 call them.</summary>
[Collection(nameof(ShipApiCollection))]
public class GrpcTests(ShipApiFixture fixture)
{
    [Fact]
    public async Task AccountServiceAuthenticatesAndDescribesAccounts()
    {
        var account = new Account.AccountClient(fixture.Channel);

        var good = await account.AuthenticateAsync(new AuthenticationRequest { Username = "crew@ship.example", Password = "Crew123!" });
        Assert.Equal(AuthenticationReply.ReplyOneofCase.SuccessfulAuthenticationReply, good.ReplyCase);
        Assert.Equal(7000000003, good.SuccessfulAuthenticationReply.AccountDto.Id);
        Assert.Equal("B-12", good.SuccessfulAuthenticationReply.AccountDto.UserFields["Cabin"]);
        var bad = await account.AuthenticateAsync(new AuthenticationRequest { Username = "crew@ship.example", Password = "wrong" });
        Assert.Equal(AuthenticationReply.ReplyOneofCase.None, bad.ReplyCase);

        var details = await account.GetAccountDetailsAsync(new GetAccountDetailsRequest { Email = "captain@ship.example" });
        Assert.Equal("Anna Captain", details.AccountDto.Name);
        Assert.True(details.AccountDto.HasHire);
        // The captain's rank holds the role of the stationary admin account.
        var roles = await account.GetAccountRolesAsync(new GetAccountRolesRequest { AccountId = 7000000002 });
        Assert.Contains(roles.AccountRoles, r => r.Email == "admin@ship.example");
        var hire = await account.GetAccountHireAsync(new GetAccountHireRequest { Username = "crew@ship.example" });
        Assert.True(hire.ValidAccount);
        Assert.Equal(7000000003, hire.AccountId);
        Assert.True(hire.ToDate.ToDateTime() > DateTime.UtcNow);
        var officers = await account.ListAccountDetailsAsync(new ListAccountDetailsRequest { GroupIds = { 7000000002 } });
        Assert.Equal(["captain@ship.example"], officers.AccountDtos.Select(a => a.Email));
        Assert.Contains((await account.ListAccountsAsync(new ListAccountsRequest())).AccountDtos, a => a.Email == "crew@ship.example");
        Assert.Equal(8, (await account.GetAccountPasswordPolicyAsync(new GetAccountPasswordPolicyRequest())).MinPasswordLength);
        Assert.True((await account.VerifyAliasAsync(new VerifyAliasRequest { AuthenticatedAsEmail = "captain@ship.example", Alias = "master@ship.example" })).Valid);
        Assert.False((await account.VerifyAliasAsync(new VerifyAliasRequest { AuthenticatedAsEmail = "crew@ship.example", Alias = "master@ship.example" })).Valid);
        Assert.Equal(["Ship Admin"], (await account.GetApproversOfRequestResetPasswordAsync(new GetApproversOfRequestResetPasswordRequest())).Names);
        Assert.True((await account.GetWebmailAccessAsync(new GetWebmailAccessRequest { AccountId = 7000000003 })).HasAccess);
        var registered = await account.RegisterHireAsync(new RegisterHireRequest
        {
            AccountId = 7000000002, ToDate = Timestamp.FromDateTime(DateTime.UtcNow.Date.AddDays(30))
        });
        Assert.Equal(7000000002, registered.HireId);
        Assert.Empty((await account.ListDisabledOrDeletedAccountsAsync(new ListDisabledOrDeletedAccountsRequest())).AccountIds);
    }

    [Fact]
    public async Task AccountServiceChangesPasswordsAndTakesResetRequests()
    {
        var account = new Account.AccountClient(fixture.Channel);
        try
        {
            var changed = await account.ChangeAccountPasswordAsync(new ChangeAccountPasswordRequest { Username = "crew@ship.example", NewPassword = "Deckhand#99" });
            Assert.Equal(ChangeAccountPasswordReply.ReplyOneofCase.SuccessfulChangeAccountPasswordReply, changed.ReplyCase);
            Assert.Equal(AuthenticationReply.ReplyOneofCase.SuccessfulAuthenticationReply,
                (await account.AuthenticateAsync(new AuthenticationRequest { Username = "crew@ship.example", Password = "Deckhand#99" })).ReplyCase);

            await account.RequestPasswordChangeAsync(new RequestPasswordChangeRequest { Email = "admin@ship.example" });
            Assert.Equal(1, await ShipApiFixture.Database(db => db.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM DV_RESETPASSWORD WHERE USR_USERID = 7000000001 AND RSP_STATUS = 0")));
        }
        finally
        {
            await ShipApiFixture.Database(db => db.ExecuteAsync(
                "UPDATE DV_USER SET USR_HASHEDANDSALTEDPWD = NULL WHERE USR_USERID = 7000000003; DELETE FROM DV_RESETPASSWORD WHERE USR_USERID = 7000000001"));
        }
    }

    [Fact]
    public async Task ShipConfigFlagsPortsAndActivityServicesAnswer()
    {
        var ship = await new IxdeTec.Client.Ship.Ship.ShipClient(fixture.Channel).GetShipInfoAsync(new Empty());
        Assert.Equal("MV Example", ship.Name);
        Assert.Equal(fixture.DataDir, ship.DataDir);
        Assert.Equal(new DateTime(2024, 3, 1, 0, 0, 0, DateTimeKind.Utc), ship.InstallationDate.ToDateTime());

        Assert.Equal("roundcube", (await new Config.ConfigClient(fixture.Channel).GetConfigValueAsync(new GetConfigValueRequest { Key = "ROUNDCUBE_CLIENT_ID" })).Value);
        var secrets = await new ConfigKeyValue.ConfigKeyValueClient(fixture.Channel).GenerateClientSecretsAsync(
            new GenerateClientSecretsRequest { ClientIds = { "roundcube", "shipapi" } });
        Assert.Equal("roundcube-secret", secrets.ClientDetails.Single(c => c.ClientId == "roundcube").ClientSecret);
        Assert.True(Guid.TryParse(secrets.ClientDetails.Single(c => c.ClientId == "shipapi").ClientSecret, out _));

        Assert.Equal(2525, (await new KestrelPort.KestrelPortClient(fixture.Channel).GetKestrelPortAsync(new GetKestrelPortRequest { ServerName = "VES_SMTPPORT" })).Port);
        Assert.False((await new FeatureFlag.FeatureFlagClient(fixture.Channel).GetFeatureFlagValueAsync(new GetFeatureFlagValueRequest { FeatureFlagName = "OAuthDisabled" })).Enabled);
        Assert.True((await new IxdeTec.Client.UserActivity.UserActivity.UserActivityClient(fixture.Channel).GetUserActivityConfigurationAsync(new Empty())).UserActivityAuditEnabled);
    }

    [Fact]
    public async Task MailServiceServesCarriersPendingMailAndImapHeaders()
    {
        var mail = new Mail.MailClient(fixture.Channel);
        var carriers = new List<GetPermissionCarrierReply>();
        using (var call = mail.GetPermissionCarrier(new Empty()))
        {
            while (await call.ResponseStream.MoveNext(default)) carriers.Add(call.ResponseStream.Current);
        }
        Assert.NotEmpty(carriers);
        Assert.True((await mail.GetSmtpAuthenticationSupportAsync(new Empty())).IsSupported);

        try
        {
            await mail.AddNewMailAsync(new AddNewMailRequest
            {
                From = "Carl Crew <crew@ship.example>", To = "office@shore.example", Subject = "grpc pending mail",
                Size = 1234, Filename = "mail-1.eml", MailId = "m-1", GarratoMailId = "g-1"
            });
            Assert.Equal(7000000003, await ShipApiFixture.Database(db => db.ExecuteScalarAsync<long>(
                "SELECT USR_USERID FROM DV_PENDINGMAIL WHERE PEM_SUBJECT = 'grpc pending mail'")));

            await ShipApiFixture.Database(db => db.ExecuteAsync(@"
                INSERT INTO DV_IMAPMESSAGE (IMM_IMAPMESSAGEID, IMM_FROM, IMM_TO, IMM_SUBJECT) VALUES (990001, 'a@shore.example', 'crew@ship.example', 'Hello');
                INSERT INTO DV_IMAPMSGINFOLDER (MIF_IMAPMSGINFOLDERID, IMM_IMAPMESSAGEID, IMF_IMAPFOLDERID) VALUES (990002, 990001, 1)"));
            var header = await mail.GetImapMessageAsync(new GetImapMessageRequest { MessageInFolderId = 990002 });
            Assert.Equal(("a@shore.example", "Hello", ""), (header.From, header.Subject, header.Cc));
            Assert.Equal("", (await mail.GetImapMessageAsync(new GetImapMessageRequest { MessageInFolderId = 990001 })).Subject);
        }
        finally
        {
            await ShipApiFixture.Database(db => db.ExecuteAsync(@"
                DELETE FROM DV_PENDINGMAIL WHERE PEM_SUBJECT = 'grpc pending mail';
                DELETE FROM DV_IMAPMSGINFOLDER WHERE MIF_IMAPMSGINFOLDERID = 990002;
                DELETE FROM DV_IMAPMESSAGE WHERE IMM_IMAPMESSAGEID = 990001"));
        }
    }

    [Fact]
    public async Task AddressBookSavesOnceForKnownSendersAndRefusesUnknownOnes()
    {
        var book = new AddressBook.AddressBookClient(fixture.Channel);
        Assert.True((await book.IsAddressSavingEnabledAsync(new IsAddressSavingEnabledRequest { SenderEmailAddress = "crew@ship.example" })).Enabled);
        Assert.False((await book.IsAddressSavingEnabledAsync(new IsAddressSavingEnabledRequest { SenderEmailAddress = "admin@ship.example" })).Enabled);

        var add = new AddAddressRequest { SenderEmailAddress = "crew@ship.example", RecipientEmailAddress = "friend@test.example", RecipientAddressName = "Friend" };
        await book.AddAddressAsync(add);
        await book.AddAddressAsync(add);
        Assert.Equal(1, await ShipApiFixture.Database(db => db.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM DV_ADDRESS WHERE ADR_EMAIL = 'friend@test.example' AND USR_USERID = 7000000003")));

        // An unknown sender is refused rather than filed under user 0.
        var unknown = await Assert.ThrowsAsync<RpcException>(() => book.AddAddressAsync(new AddAddressRequest
        {
            SenderEmailAddress = "stranger@elsewhere.example", RecipientEmailAddress = "other@test.example"
        }).ResponseAsync);
        Assert.Equal(StatusCode.NotFound, unknown.StatusCode);
        Assert.Equal(0, await ShipApiFixture.Database(db => db.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM DV_ADDRESS WHERE ADR_EMAIL = 'other@test.example'")));
    }

    [Fact]
    public async Task LinkIntegrationIsMappedAndKeepsTheInstallationsState()
    {
        var link = new LinkIntegration.LinkIntegrationClient(fixture.Channel);
        var installation = Guid.NewGuid().ToString();
        try
        {
            await link.UpsertLinkIntegrationDataAsync(new UpsertLinkIntegrationDataRequest
            {
                LinkInstallationId = installation, Status = LinkIntegrationStatus.Failure, ErrorText = "no route"
            });
            var data = await link.GetLinkIntegrationDataAsync(new GetLinkIntegrationDataRequest { LinkInstallationId = installation });
            Assert.Equal((7L, LinkIntegrationStatus.Failure, "no route"), (data.VesselId, data.Status, data.ErrorText));

            var missing = await Assert.ThrowsAsync<RpcException>(() =>
                link.GetLinkIntegrationDataAsync(new GetLinkIntegrationDataRequest { LinkInstallationId = "none" }).ResponseAsync);
            Assert.Equal(StatusCode.NotFound, missing.StatusCode);
        }
        finally
        {
            await ShipApiFixture.Database(db => db.ExecuteAsync("DELETE FROM DV_LINKINTEGRATION WHERE LIN_INSTALLATIONID = :installation", new { installation }));
        }
    }

    [Fact]
    public async Task ReflectionListsTheServices()
    {
        using var call = new ServerReflection.ServerReflectionClient(fixture.Channel).ServerReflectionInfo();
        await call.RequestStream.WriteAsync(new ServerReflectionRequest { ListServices = "" });
        await call.RequestStream.CompleteAsync();
        Assert.True(await call.ResponseStream.MoveNext(default));
        var services = call.ResponseStream.Current.ListServicesResponse.Service.Select(s => s.Name).ToList();
        foreach (var name in new[]
                 {
                     "Access.Client.Shared.Account", "Access.Client.Shared.ConfigKeyValue", "IxdeTec.Client.Ship.Ship",
                     "IxdeTec.Client.Mail.Mail", "IxdeTec.Client.AddressBook.AddressBook", "IxdeTec.Client.Config.Config",
                     "IxdeTec.Client.KestrelPort.KestrelPort", "IxdeTec.Client.FeatureFlag.FeatureFlag",
                     "IxdeTec.Client.UserActivity.UserActivity", "IxdeTec.Client.LinkIntegration.LinkIntegration",
                     "IxdeTec.Client.Carrier.Carrier", "IxdeTec.Client.GarratoHost.GarratoHost",
                     "ConnectionSuite.Client.LiveConnection.LiveConnection"
                 })
        {
            Assert.Contains(name, services);
        }
    }
}
