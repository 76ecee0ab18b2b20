/*
 * Integration tests for the crew Internet endpoints under api/v1/Internet: gateway login and
 * logout, the reasons a login is refused, quota purchase, sale and top-up limits, traffic
 * accounting across the usage answers, and terms published from the cloud. Each test signs users
 * in through the shared fixture and changes the ship database directly with Dapper to set up or
 * undo state. It cleans up in a finally block so later tests find the seeded rows again. The
 * Network Control process is a class fixture, which the refusal test stops and restarts to reach
 * the unavailable case.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Dapper;
using IxdeTec.Ship.Application.Services.TermsAndConditions;
using Microsoft.Extensions.DependencyInjection;

namespace IxdeTec.Ship.API.Tests;

/// <summary>Crew Internet login, quota, traffic and terms through 013, with stubs/NetworkControl running.</summary>
[Collection(nameof(ShipApiCollection))]
public class InternetTests(ShipApiFixture fixture, NetworkControlStandIn networkControl) : IClassFixture<NetworkControlStandIn>
{
    private const string Api = "api/v1/Internet/";
    /// <summary>
    /// Carrier vessel id of the VSAT gateway used throughout; the same literal also marks the
    /// seeded rows that the cleanup statements keep.
    /// </summary>
    private const long Gateway = 7000000001;

    /// <summary>
    /// Removes every login except the row with id 7000000001. It runs both before and after a test,
    /// because a failed assertion can leave rows behind.
    /// </summary>
    private static Task DeleteLogins() =>
        ShipApiFixture.Database(db => db.ExecuteAsync("DELETE FROM DV_LOGIN WHERE LOG_LOGINID <> 7000000001"));

    [Fact]
    public async Task CrewLogsInIsSeenRenewsAndLogsOut()
    {
        await DeleteLogins();
        var crew = await fixture.SignedIn("crew@ship.example", "Crew123!");
        try
        {
            // Before login both checks answer with the bare text false, which is why they are
            // compared as strings.
            Assert.Equal("false", await crew.GetStringAsync(Api + "Login/IsLoggedIn"));
            Assert.Equal("false", await crew.GetStringAsync(Api + "Login/IsSomeoneLoggedIn"));

            // No IP given: the requester's own address (127.0.0.1); Network Control re-reads the database.
            var login = await crew.PostAsync(Api + $"Login?carrierVesselId={Gateway}", null);
            Assert.Equal(HttpStatusCode.OK, login.StatusCode);
            // The response body is the new login id, which every lookup below uses.
            var id = await login.Content.ReadFromJsonAsync<long>();

            var row = (await crew.GetFromJsonAsync<JsonObject>(Api + $"Login/{id}"))!;
            Assert.Equal("127.0.0.1", row["ipAddress"]!.GetValue<string>());
            Assert.Equal(Gateway, row["carrierVesselId"]!.GetValue<long>());
            // The crew price item caps the speed at 125000 bytes/s; the timeout is the Crew group's 60 minutes.
            Assert.Equal(1000000, row["throttleBitsPerSec"]!.GetValue<long>());
            // Sixty minutes is 3600 s; the 3500–3660 range leaves room for time elapsed since
            // login and for rounding.
            Assert.InRange(row["remainingTimeSec"]!.GetValue<int>(), 3500, 3660);
            Assert.Equal(id, (await crew.GetFromJsonAsync<JsonObject>(Api + "Login/IsLoggedIn"))!["id"]!.GetValue<long>());
            var someone = (await crew.GetFromJsonAsync<JsonObject>(Api + "Login/IsSomeoneLoggedIn"))!;
            Assert.Equal("crew@ship.example", someone["userInfo"]!["email"]!.GetValue<string>());
            Assert.Equal(id, someone["loginInfo"]!["id"]!.GetValue<long>());
            Assert.Contains((await crew.GetFromJsonAsync<JsonArray>(Api + "Login/Active"))!, l => l!["id"]!.GetValue<long>() == id);
            // An unknown login id answers NotFound rather than an empty object.
            Assert.Equal(HttpStatusCode.NotFound, (await crew.GetAsync(Api + "Login/1")).StatusCode);

            // Renew answers with the same id, so it extends the existing login instead of creating
            // a new row.
            Assert.Equal(id, await (await crew.PostAsync(Api + "Login/Renew", null)).Content.ReadFromJsonAsync<long>());
            Assert.Equal("true", await (await crew.PostAsync(Api + "Login/Logout", null)).Content.ReadAsStringAsync());
            Assert.Equal("false", await crew.GetStringAsync(Api + "Login/IsLoggedIn"));
            // After logout the row is still readable and now carries a logoutTime, so logout
            // closes the row rather than deleting it.
            Assert.NotNull((await crew.GetFromJsonAsync<JsonObject>(Api + $"Login/{id}"))!["logoutTime"]);
        }
        finally
        {
            await DeleteLogins();
        }
    }

    [Fact]
    public async Task LoginIsRefusedForATakenIpAForbiddenGatewayUsedUpQuotaAndUnacceptedTerms()
    {
        await DeleteLogins();
        var crew = await fixture.SignedIn("crew@ship.example", "Crew123!");
        var captain = await fixture.SignedIn("captain@ship.example", "Captain123!");
        // The terms service is taken from the host so a revision can be set and cleared directly,
        // without the cloud round trip.
        var terms = fixture.Services.GetRequiredService<ITermsAndConditionsService>();
        try
        {
            // The crew may use the VSAT gateway (its group has a price item there), the captain none.
            var gateway = Assert.Single((await crew.GetFromJsonAsync<JsonArray>(Api + "Login/Gateways"))!)!;
            Assert.Equal(Gateway, gateway["id"]!.GetValue<long>());
            Assert.Equal("VSAT", gateway["carrier"]!.GetValue<string>());
            Assert.Equal(500, gateway["freeQuota"]!.GetValue<double>());
            Assert.True(gateway["topUpAllowed"]!.GetValue<bool>());
            Assert.Equal(1000, gateway["maxSpeedHintKbps"]!.GetValue<long>());
            // The captain sees no gateways, and naming the gateway anyway is rejected as invalid.
            Assert.Empty((await captain.GetFromJsonAsync<JsonArray>(Api + "Login/Gateways"))!);
            var refused = await captain.PostAsync(Api + $"Login?ipAddress=10.0.0.42&carrierVesselId={Gateway}", null);
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Contains("Invalid gateway provided", await refused.Content.ReadAsStringAsync());

            // An address someone else holds (the seeded crew login on 10.0.0.23).
            var taken = await captain.PostAsync(Api + "Login?ipAddress=10.0.0.23", null);
            // The conflict is reported even though the query names no gateway.
            Assert.Equal(HttpStatusCode.Conflict, taken.StatusCode);
            Assert.Contains("Someone else is logged in", await taken.Content.ReadAsStringAsync());

            // 500 MB free a month less this month's traffic; with 10 MB free the seeded traffic uses it up.
            await ShipApiFixture.Database(db => db.ExecuteAsync("UPDATE DV_QUOTAPRICEITEM SET QPI_FREEALLOWANCE = 10 WHERE QPI_QUOTAPRICEITEMID = 7000000001"));
            var overQuota = await crew.PostAsync(Api + $"Login?ipAddress=10.0.0.43&carrierVesselId={Gateway}", null);
            Assert.Equal(HttpStatusCode.Forbidden, overQuota.StatusCode);
            await ShipApiFixture.Database(db => db.ExecuteAsync("UPDATE DV_QUOTAPRICEITEM SET QPI_FREEALLOWANCE = 500 WHERE QPI_QUOTAPRICEITEMID = 7000000001"));

            // Terms with a revision the crew member has not accepted.
            await terms.UpdateTermsAndConditions("rev-login", "Be nice.");
            var unaccepted = await crew.PostAsync(Api + $"Login?ipAddress=10.0.0.43&carrierVesselId={Gateway}", null);
            Assert.Equal(HttpStatusCode.Forbidden, unaccepted.StatusCode);
            Assert.Contains("terms and conditions", await unaccepted.Content.ReadAsStringAsync());
            // Empty revision and content clear the terms, so the steps below are not refused
            // because of them.
            await terms.UpdateTermsAndConditions(string.Empty, string.Empty);

            // Network Control down: 503 and no logged-on row, so the retry logs in again once it is back.
            await networkControl.DisposeAsync();
            Assert.Equal(HttpStatusCode.ServiceUnavailable, (await crew.PostAsync(Api + $"Login?ipAddress=10.0.0.43&carrierVesselId={Gateway}", null)).StatusCode);
            Assert.Equal(0, await ShipApiFixture.Database(db => db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM DV_LOGIN WHERE LOG_IPADDRESS = '10.0.0.43'")));
            await networkControl.InitializeAsync();
            Assert.Equal(HttpStatusCode.OK, (await crew.PostAsync(Api + $"Login?ipAddress=10.0.0.43&carrierVesselId={Gateway}", null)).StatusCode);
        }
        finally
        {
            // Restores the terms, the allowance and the logins whichever assertion failed.
            await terms.UpdateTermsAndConditions(string.Empty, string.Empty);
            await ShipApiFixture.Database(db => db.ExecuteAsync("UPDATE DV_QUOTAPRICEITEM SET QPI_FREEALLOWANCE = 500 WHERE QPI_QUOTAPRICEITEMID = 7000000001"));
            await DeleteLogins();
        }
    }

    /// <summary>
    /// Removes every transaction and its details except id 7000000001, clears the crew user's
    /// top-up disable date and sets user 7000000001's IP timeout back to 0. Together these undo
    /// what the quota test changes.
    /// </summary>
    private static Task ResetQuota() => ShipApiFixture.Database(db => db.ExecuteAsync(@"
        DELETE FROM DV_TRANSACTIONDETAIL WHERE TAC_TRANSACTIONID <> 7000000001;
        DELETE FROM DV_TRANSACTION WHERE TAC_TRANSACTIONID <> 7000000001;
        UPDATE DV_USER SET USR_DISABLE_TOP_UP_AFTER = NULL WHERE USR_USERID = 7000000003;
        UPDATE DV_USER SET USR_IPTIMEOUT = 0 WHERE USR_USERID = 7000000001"));

    [Fact]
    public async Task APurchaseShowsInBalanceAndTransactionsAndASellTakesItBack()
    {
        await ResetQuota();
        var crew = await fixture.SignedIn("crew@ship.example", "Crew123!");
        var admin = await fixture.SignedIn("admin@ship.example", "Admin123!");
        // The range runs from yesterday to tomorrow in UTC, so rows made now fall inside it even
        // around midnight.
        var dates = $"fromDate={DateTime.UtcNow.AddDays(-1):yyyy-MM-dd}&toDate={DateTime.UtcNow.AddDays(1):yyyy-MM-dd}";
        // The purchase and the sale are checked as differences from this balance, so its starting
        // value does not matter.
        async Task<double> Balance() => (await crew.GetFromJsonAsync<JsonObject>(Api + $"Traffic/Me/Quota?methodId={Gateway}"))!["userBalance"]!.GetValue<double>();
        try
        {
            var overview = (await crew.GetFromJsonAsync<JsonObject>(Api + "Quota/Overview"))!;
            Assert.True(overview["mbQuotaEnabled"]!.GetValue<bool>());
            var carrier = (await crew.GetFromJsonAsync<JsonObject>(Api + $"Quota/Carrier?carrierId={Gateway}"))!;
            Assert.Equal(500, carrier["freeQuota"]!.GetValue<double>());
            Assert.Equal("Month", carrier["periodName"]!.GetValue<string>());
            // Without a carrier: the one Network Control routes the Internet through.
            Assert.Equal(Gateway, (await crew.GetFromJsonAsync<JsonObject>(Api + "Quota/Carrier"))!["carrierId"]!.GetValue<long>());
            Assert.Equal(HttpStatusCode.OK, (await crew.GetAsync(Api + "Quota/IsEverythingOk")).StatusCode);

            var before = await Balance();
            Assert.Equal(HttpStatusCode.OK, (await crew.PostAsJsonAsync(Api + "Quota/Purchase", new { amount = 50 })).StatusCode);
            Assert.Equal(before + 50, await Balance());
            // Assert.Single requires that the new top-up is the only transaction the crew user
            // sees in the range.
            var purchase = Assert.Single((await crew.GetFromJsonAsync<JsonArray>(Api + $"Quota/Transactions?{dates}"))!)!;
            Assert.Equal("Top-up", purchase["type"]!.GetValue<string>());
            Assert.Equal("Self-service", purchase["typeDetail"]!.GetValue<string>());
            Assert.Equal(50, purchase["topUpValue"]!.GetValue<double>());
            Assert.Single((await admin.GetFromJsonAsync<JsonArray>(Api + $"Quota/Admin/Transactions?{dates}"))!);
            // Selling is refused for the crew with 403.
            Assert.Equal(HttpStatusCode.Forbidden, (await crew.PostAsJsonAsync(Api + "Quota/Sell", new { buyerId = 7000000003, amount = 10 })).StatusCode);

            // A negative amount sold to the crew user takes the 50 back, so the balance returns to
            // its starting value.
            Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync(Api + "Quota/Sell", new { buyerId = 7000000003, amount = -50 })).StatusCode);
            Assert.Equal(before, await Balance());
            // The crew user's transactions must include one sold by user 7000000001, the admin who
            // made the sale.
            var sale = (await crew.GetFromJsonAsync<JsonArray>(Api + $"Quota/Transactions?{dates}"))!.Select(t => t!["soldBy"]!.GetValue<long>());
            Assert.Contains(7000000001, sale);

            // Top-up switched off for the crew member since yesterday: refused until next month.
            Assert.True((await crew.GetFromJsonAsync<JsonObject>(Api + "Quota/IsTopUpAllowed"))!["isTopUpAllowed"]!.GetValue<bool>());
            // A disable date of yesterday is already past, so top-up is refused at once; deleting
            // the date allows it again.
            Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync(Api + "Quota/TopUpDisableDate",
                new { userIds = new[] { 7000000003 }, disableAfterDate = DateTime.UtcNow.AddDays(-1) })).StatusCode);
            Assert.False((await admin.GetFromJsonAsync<JsonObject>(Api + "Quota/IsTopUpAllowedForUser?userId=7000000003"))!["isTopUpAllowed"]!.GetValue<bool>());
            Assert.Equal(HttpStatusCode.Forbidden, (await crew.PostAsJsonAsync(Api + "Quota/Purchase", new { amount = 50 })).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync(Api + "Quota/TopUpDisableDate?userIds=7000000003")).StatusCode);
            Assert.True((await crew.GetFromJsonAsync<JsonObject>(Api + "Quota/IsTopUpAllowed"))!["isTopUpAllowed"]!.GetValue<bool>());

            // The Crew group fixes the timeout; the administrators' group leaves it to the user.
            Assert.False(await crew.GetFromJsonAsync<bool>(Api + "Quota/TimeoutConfig"));
            Assert.Equal(HttpStatusCode.Forbidden, (await crew.PostAsync(Api + "Quota/Timeout?ipTimeout=30", null)).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync(Api + "Quota/Timeout?ipTimeout=30", null)).StatusCode);
            Assert.Equal(30, await admin.GetFromJsonAsync<int>(Api + "Quota/Timeout"));
            Assert.Contains((await admin.GetFromJsonAsync<JsonArray>(Api + "Quota/Users"))!, u => u!.ToJsonString().Contains("7000000003"));
            Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync(Api + "Quota/Transactions/Detailed")).StatusCode);
        }
        finally
        {
            await ResetQuota();
        }
    }

    [Fact]
    public async Task TrafficMadeForTheRunShowsInTheUsageAnswers()
    {
        // The inserted row carries 1048576 bytes from the ship and 3145728 to it, that is 1 + 3 =
        // 4 MB of 1048576 bytes each.
        const int megabytes = 4;
        await DeleteLogins();
        var crew = await fixture.SignedIn("crew@ship.example", "Crew123!");
        var admin = await fixture.SignedIn("admin@ship.example", "Admin123!");
        var today = DateTime.UtcNow.Date;
        // Each local function reads one usage figure. All of them are recorded first and then
        // checked for exact growth, so totals already in the seeded data do not matter.
        async Task<JsonObject> Megabytes() => (await crew.GetFromJsonAsync<JsonObject>(Api + $"Traffic/Me/Megabyte?methodId={Gateway}"))!["usageInfo"]!.AsObject();
        async Task<double> FreeUsed() => (await crew.GetFromJsonAsync<JsonObject>(Api + $"Traffic/Me/Quota?methodId={Gateway}"))!["freeQuotaUsed"]!.GetValue<double>();
        async Task<int> Today() => (await crew.GetFromJsonAsync<JsonObject>(Api + "Traffic/Me/DailyUsage"))!["carrierUsage"]![Gateway.ToString()]![0]!["megabyteUsage"]!.GetValue<int>();
        async Task<int> Period() => (await crew.GetFromJsonAsync<JsonObject>(Api + $"Traffic/Me/PeriodUsage?fromDate={today:yyyy-MM-dd}&toDate={today.AddDays(1):yyyy-MM-dd}"))!["carrierUsage"]![Gateway.ToString()]!["megabyteUsage"]!.GetValue<int>();
        async Task<long> GatewayToday() => (await admin.GetFromJsonAsync<JsonArray>(Api + "Traffic/UsagePerGateway"))!.Single(g => g!["gatewayId"]!.GetValue<long>() == Gateway)!["bytesToday"]!.GetValue<long>();
        // The hourly and daily sums use bytesFrom only, so the insert raises them by 1048576, not
        // by the full 4 MB.
        async Task<long> HourlyFrom() => (await admin.GetFromJsonAsync<JsonArray>(Api + "Traffic/UsagePerHour"))!.Sum(r => (long)r!["bytesFrom"]!.GetValue<int>());
        async Task<long> DailyFrom() => (await admin.GetFromJsonAsync<JsonArray>(Api + "Traffic/UsagePerDay?days=7"))!.Sum(r => (long)r!["bytesFrom"]!.GetValue<int>());
        try
        {
            // The is var pattern always matches, so the default branch is never taken; it only
            // lets the four values come from one response.
            var (month, week, day, hour) = await Megabytes() is var m
                ? (m["month"]!.GetValue<double>(), m["week"]!.GetValue<double>(), m["day"]!.GetValue<double>(), m["hour"]!.GetValue<double>())
                : default;
            // Tuple elements are awaited left to right, so the six baseline reads run one after
            // another.
            var (freeUsed, daily, period, gateway, hourly, perDay) = (await FreeUsed(), await Today(), await Period(), await GatewayToday(), await HourlyFrom(), await DailyFrom());

            // 1 MB from the ship and 3 MB to it, in this hour through the VSAT gateway.
            await ShipApiFixture.Database(db => db.ExecuteAsync($@"INSERT INTO DV_TRAFFIC (USR_USERID, CVC_CARRIERVESSELID, TRA_FROM, TRA_BYTESFROMVESSEL, TRA_BYTESTOVESSEL)
                VALUES (7000000003, {Gateway}, date_trunc('hour', get_utc_date()), 1048576, 3145728)"));

            // The inserted row is stamped at the start of the current hour, so it falls in every
            // window from hour to month.
            var after = await Megabytes();
            Assert.Equal(month + megabytes, after["month"]!.GetValue<double>());
            Assert.Equal(week + megabytes, after["week"]!.GetValue<double>());
            Assert.Equal(day + megabytes, after["day"]!.GetValue<double>());
            Assert.Equal(hour + megabytes, after["hour"]!.GetValue<double>());
            Assert.Equal(freeUsed + megabytes, await FreeUsed());
            Assert.Equal(daily + megabytes, await Today());
            Assert.Equal(period + megabytes, await Period());
            // Worked number: the gateway's bytesToday counts both directions, 4 × 1048576 =
            // 4194304 bytes.
            Assert.Equal(gateway + megabytes * 1048576, await GatewayToday());
            Assert.Equal(hourly + 1048576, await HourlyFrom());
            Assert.Equal(perDay + 1048576, await DailyFrom());
            // These two paths have no Traffic/ segment; only their OK status is checked.
            Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync(Api + "UsagePerHour")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync(Api + "UsagePerDay?days=7")).StatusCode);
            Assert.Contains("crew@ship.example", await admin.GetStringAsync(Api + "Traffic/UsagePerUser"));
            Assert.Equal(HttpStatusCode.Forbidden, (await crew.GetAsync(Api + "Traffic/UsagePerUser")).StatusCode);

            // No time quota for the crew; the forecast needs a login and traffic since its logon.
            Assert.Equal(HttpStatusCode.BadRequest, (await crew.GetAsync(Api + "Traffic/Me/Time")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await crew.GetAsync(Api + "Traffic/Me/PredictedUsage")).StatusCode);
            // The login is made from 127.0.0.1. The update moves its logon time back two hours
            // (2/24 of a day), which puts the traffic inserted this hour after the logon, so a
            // positive rate can be computed.
            Assert.Equal(HttpStatusCode.OK, (await crew.PostAsync(Api + $"Login?carrierVesselId={Gateway}", null)).StatusCode);
            await ShipApiFixture.Database(db => db.ExecuteAsync("UPDATE DV_LOGIN SET LOG_LOGONTIME = get_utc_date() - 2/24.0 WHERE LOG_IPADDRESS = '127.0.0.1'"));
            var predicted = (await crew.GetFromJsonAsync<JsonObject>(Api + "Traffic/Me/PredictedUsage"))!;
            Assert.True(predicted["usageRatePerHour"]!.GetValue<double>() > 0);
            Assert.NotNull(predicted["estimatedEmptyTime"]);

            // A summary row for today that repeats the detailed total exactly still adds to the day.
            var dayTraffic = $"FROM DV_TRAFFIC WHERE CVC_CARRIERVESSELID = {Gateway} AND TRUNC(TRA_FROM) = TRUNC(get_utc_date())";
            // dayBytes sums bytes from the ship over today's detail rows on the gateway, taken
            // before the summary row exists.
            var (perDayNow, dayBytes) = (await DailyFrom(), await ShipApiFixture.Database(db => db.ExecuteScalarAsync<long>($"SELECT SUM(TRA_BYTESFROMVESSEL) {dayTraffic}")));
            await ShipApiFixture.Database(db => db.ExecuteAsync($@"INSERT INTO DV_TRAFFICSUM (USR_USERID, CVC_CARRIERVESSELID, TRS_DATE, TRS_BYTESFROMVESSEL, TRS_BYTESTOVESSEL)
                SELECT 7000000003, {Gateway}, TRUNC(get_utc_date()), SUM(TRA_BYTESFROMVESSEL), SUM(TRA_BYTESTOVESSEL) {dayTraffic}"));
            // Worked example: if today's detail rows hold 5 MB from the ship, the daily figure
            // grows by those 5 MB once more after the copy.
            Assert.Equal(perDayNow + dayBytes, await DailyFrom());
        }
        finally
        {
            // The inserted row is matched by user and exact byte counts; every summary row dated
            // today is dropped.
            await ShipApiFixture.Database(db => db.ExecuteAsync(
                "DELETE FROM DV_TRAFFIC WHERE USR_USERID = 7000000003 AND TRA_BYTESFROMVESSEL = 1048576 AND TRA_BYTESTOVESSEL = 3145728"));
            await ShipApiFixture.Database(db => db.ExecuteAsync("DELETE FROM DV_TRAFFICSUM WHERE TRS_DATE = TRUNC(get_utc_date())"));
            await DeleteLogins();
        }
    }

    [Fact]
    public async Task TermsFromTheCloudAreShownAndAcceptedBeforeLogin()
    {
        await DeleteLogins();
        var crew = await fixture.SignedIn("crew@ship.example", "Crew123!");
        // Publish polls this until the ship serves the revision just set in the cloud.
        async Task<string> Revision() => (await crew.GetFromJsonAsync<JsonObject>(Api + "TermsAndConditions"))!["revisionId"]!.GetValue<string>();
        // Publish sets the cloud's terms, sends the LiveLink notification only once
        // liveLinkNotification reports true, and then polls until the ship API serves the new
        // revision.
        async Task Publish(string revisionId, string content)
        {
            await fixture.Cloud.PutAsJsonAsync("stub/termsAndConditions", new { revisionId, content });
            await ShipApiFixture.WaitFor(async () => await fixture.Client.GetFromJsonAsync<bool>("liveLinkNotification"), 60);
            // The cloud tells the ship over LiveLink; 027 passes it on and the ship API fetches the terms.
            await fixture.Cloud.PostAsJsonAsync("stub/livelink/notify", new
            {
                topic = "NetworkControl.QuotaTermsAndConditions", message = "{}", serviceNames = new[] { "GarratoIxdeTecShipApi.Client" }
            });
            await ShipApiFixture.WaitFor(async () => await Revision() == revisionId);
        }
        try
        {
            await Publish("rev-7", "Use the Internet kindly.");
            var terms = (await crew.GetFromJsonAsync<JsonObject>(Api + "TermsAndConditions"))!;
            Assert.True(terms["hasTermsAndConditions"]!.GetValue<bool>());
            Assert.Equal("Use the Internet kindly.", terms["content"]!.GetValue<string>());
            // The crew has not accepted rev-7 yet, so the login is refused with 403.
            Assert.Equal(HttpStatusCode.Forbidden, (await crew.PostAsync(Api + "Login?ipAddress=10.0.0.44", null)).StatusCode);

            // Acceptance is forwarded to the cloud, which records exactly one entry with the crew
            // user's id and the revision; after that the same login succeeds.
            Assert.Equal(HttpStatusCode.OK, (await crew.PutAsync(Api + "TermsAndConditions?revision=rev-7", null)).StatusCode);
            var acceptance = Assert.Single((await fixture.Cloud.GetFromJsonAsync<JsonArray>("stub/termsAndConditions/accepted"))!)!;
            Assert.Equal(7000000003, acceptance["UserId"]!.GetValue<long>());
            Assert.Equal("rev-7", acceptance["Revision"]!.GetValue<string>());
            Assert.Equal(HttpStatusCode.OK, (await crew.PostAsync(Api + "Login?ipAddress=10.0.0.44", null)).StatusCode);
        }
        finally
        {
            // Empty terms clear them on the ship, and USR_TACAPPROVED is reset so other tests log
            // in without terms.
            await Publish(string.Empty, string.Empty);
            await ShipApiFixture.Database(db => db.ExecuteAsync("UPDATE DV_USER SET USR_TACAPPROVED = '0' WHERE USR_USERID = 7000000003"));
            await DeleteLogins();
        }
    }
}
