/*
 * Sets up the worker tests for the AD provisioning jobs through WorkerFixture's hooks. Before the
 * worker starts, it runs key rotation once so the cloud stub holds a rotating public key, and it
 * encrypts the crew passwords for that key through ClientService. It then writes the groups and
 * crew through ShipData, starts a Ship API and writes the directory JSON file. After start, it
 * pauses both AD triggers and waits until both configurations are stored, so the jobs run only
 * when tests call them. User and Members read the directory file again on every call, so they show
 * the jobs' latest writes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using LanvoTec.Client.API.HostedServices.RotatingKey;
using LanvoTec.Client.API.Repositories;
using LanvoTec.Services.DigitalPlaformClient.Dto;
using Microsoft.Extensions.DependencyInjection;
using Quartz;

namespace BranoLin.Client.Worker.Service.Tests;

/// <summary>
/// 012 with 027 and the cloud stand-in, 013 on the ship database stand-in with the crew below, and the
/// directory file of the AD stand-in (domain ship.local: OU=Crew, OU=Inactive, groups Officers and Ratings,
/// the provisioning account). Two configurations: "Deck and engine" (groups 1 and 2: disables, moves to
/// the inactive OU, deletes after 30 days) and "Galley" (group 3: neither disables signed-off crew nor moves).
/// The AD jobs' own schedules are paused; the tests run them.
/// </summary>
public class AdJobsFixture : WorkerFixture
{
    public const long DeckGroup = 7017000001, EngineGroup = 7017000002, GalleyGroup = 7017000003, OtherGroup = 7017000004;
    /// <summary>
    /// Crew account ids; BeforeWorkerStart gives each one a rank, a group and a password.
    /// </summary>
    public const long Anna = 7017000011, Bert = 7017000012, Carl = 7017000013, Dora = 7017000014, Fred = 7017000015, Jana = 7017000016;
    public const long Gina = 7017000021, Hans = 7017000022, Emil = 7017000023, Ivan = 7017000024;
    public const string Password = "Crew-Pass1";
    /// <summary>
    /// Created once per process; these ids key the two entries of InitialConfig.
    /// </summary>
    public static readonly Guid DeckConfig = Guid.NewGuid(), GalleyConfig = Guid.NewGuid();

    private ShipApi _shipApi;
    public ShipData Ship { get; private set; }

    /// <summary>
    /// Only valid once BeforeWorkerStart has started the Ship API, since _shipApi is null until
    /// then.
    /// </summary>
    protected override string ShipApiGrpcAddress => _shipApi.GrpcUrl;

    /// <summary>
    /// Keyed by configuration id; the Galley entry passes false for both deprovisioning options,
    /// while Deck and engine keeps Configs.Ad's defaults for them.
    /// </summary>
    protected override object InitialConfig => new Dictionary<Guid, object>
    {
        [DeckConfig] = Configs.Ad(DeckConfig, "Deck and engine", [DeckGroup, EngineGroup],
            mappings: [("Captain", "Officers"), ("Able Seaman", "Ratings")]),
        [GalleyConfig] = Configs.Ad(GalleyConfig, "Galley", [GalleyGroup], disableDeprovisionedUsers: false,
            moveToInactiveOu: false, mappings: [("Able Seaman", "Ratings")]),
    };

    protected override async Task BeforeWorkerStart()
    {
        // a rotating key in 027, so that provisioning passwords can be encrypted for it as the cloud does
        using (var scope = Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<InstallationRepository>().UpdateRuntimeOsInformation("Linux", "test", "X64", "test");
        // ActivatorUtilities builds the service from the container without a hosted registration.
        // It runs only until the cloud has received a rotating public key and is then stopped.
        var rotation = ActivatorUtilities.CreateInstance<KeyRotationService>(Services);
        await rotation.StartAsync(default);
        // Polls the recorded cloud requests until the rotating key upload appears.
        await WaitFor(async () => (await CloudRequests("/v1/installationinfo/RotatingPublicKey")).Count > 0);
        await rotation.StopAsync(default);
        // Both passwords are encrypted for that key, as the cloud would send them. The short one
        // has 6 characters, below the directory's minimum length of 8 set further down.
        var password = (await ClientService.EncryptMessage(new MessageDto(Password), default))!.EncryptedMessage;
        var shortPassword = (await ClientService.EncryptMessage(new MessageDto("Short1"), default))!.EncryptedMessage;

        Ship = await ShipData.Open();
        // Four groups, of which the last is in no configuration.
        foreach (var (id, name) in new[] { (DeckGroup, "AD deck"), (EngineGroup, "AD engine"), (GalleyGroup, "AD galley"), (OtherGroup, "AD other") })
            await Ship.Group(id, name);
        // Beside the plain accounts, one is stationary, one has no hire, one is in the group no
        // configuration covers, and one has the short password.
        await Ship.User(Anna, "Anna", "Lee", ShipData.Captain, DeckGroup, password);
        await Ship.User(Bert, "Bert", "Moss", ShipData.AbleSeaman, EngineGroup, password);
        await Ship.User(Carl, "Carl", "Nye", ShipData.AbleSeaman, DeckGroup, password, stationary: true);
        await Ship.User(Dora, "Dora", "Ott", ShipData.AbleSeaman, DeckGroup, password, hire: false);
        await Ship.User(Fred, "Fred", "Pike", ShipData.AbleSeaman, OtherGroup, password);
        await Ship.User(Jana, "Jana", "Vos", ShipData.AbleSeaman, EngineGroup, shortPassword);
        await Ship.User(Gina, "Gina", "Ross", ShipData.Captain, DeckGroup, password);
        await Ship.User(Hans, "Hans", "Sand", ShipData.AbleSeaman, DeckGroup, password);
        await Ship.User(Emil, "Emil", "Tell", ShipData.AbleSeaman, GalleyGroup, password);
        await Ship.User(Ivan, "Ivan", "Udal", ShipData.AbleSeaman, GalleyGroup, password);

        // The Ship API is given the API URL without its trailing slash; ShipApiGrpcAddress reads
        // its gRPC URL from here.
        _shipApi = ShipApi.Start(ApiUrl.TrimEnd('/'));

        var user = new[] { "top", "person", "organizationalPerson", "user" };
        // At start the directory holds only the domain, two containers, two OUs, the provisioning
        // account and the two mapped groups, with no crew users.
        File.WriteAllText(DirectoryFile, new JsonObject
        {
            ["minPasswordLength"] = 8,
            ["objects"] = new JsonArray(
                Entry("DC=ship,DC=local", ["top", "domainDNS"]),
                Entry("CN=Users,DC=ship,DC=local", ["top", "container"]),
                Entry("CN=provisioner,CN=Users,DC=ship,DC=local", user, ("sAMAccountName", Configs.AdminUser),
                    ("userAccountControl", 512), ("unicodePwd", Hash(Configs.AdminPassword))),
                Entry("OU=Crew,DC=ship,DC=local", ["top", "organizationalUnit"]),
                Entry("OU=Inactive,DC=ship,DC=local", ["top", "organizationalUnit"]),
                Entry("CN=Officers,CN=Users,DC=ship,DC=local", ["top", "group"], ("cn", "Officers")),
                Entry("CN=Ratings,CN=Users,DC=ship,DC=local", ["top", "group"], ("cn", "Ratings"))),
        }.ToJsonString());
    }

    protected override async Task AfterWorkerStart()
    {
        // With the schedules paused, only explicit runs from the tests change the directory.
        await Scheduler.PauseTrigger(new TriggerKey("AdProvisionJob-trigger"));
        await Scheduler.PauseTrigger(new TriggerKey("AdDeprovisionJob-trigger"));
        // Waits until both InitialConfig entries have reached the database, that is a count of 2.
        await WaitFor(async () => await Db(db => Task.FromResult(db.AdProvisioningConfigurations.Count())) == 2);
    }

    public override async Task DisposeAsync()
    {
        // Base disposal runs first, then the Ship API and the ship data opened in
        // BeforeWorkerStart; the null checks cover a setup that failed before they were made.
        await base.DisposeAsync();
        _shipApi?.Dispose();
        if (Ship != null) await Ship.DisposeAsync();
    }

    /// <summary>
    /// The stored form is the prefix plus uppercase hex of SHA-256 over the password's UTF-16LE
    /// bytes, the form this file uses for unicodePwd.
    /// </summary>
    public static string Hash(string password) =>
        "sha256:" + Convert.ToHexString(SHA256.HashData(Encoding.Unicode.GetBytes(password)));

    private static JsonObject Entry(string dn, string[] objectClass, params (string Name, object Value)[] attributes)
    {
        var entry = new JsonObject { ["dn"] = dn, ["objectClass"] = new JsonArray(objectClass.Select(c => (JsonNode)c).ToArray()) };
        foreach (var (name, value) in attributes)
            entry[name] = new JsonArray(value is int i ? JsonValue.Create(i) : JsonValue.Create(value.ToString()));
        return entry;
    }

    /// <summary>The directory object whose mail is the address, or null.</summary>
    public JsonObject User(string email) =>
        Objects().FirstOrDefault(o => o["mail"]?[0]?.GetValue<string>() == email);

    /// <summary>The DNs in the member attribute of the group.</summary>
    public string[] Members(string groupCn) =>
        Objects().Single(o => o["dn"]!.GetValue<string>() == $"CN={groupCn},CN=Users,DC=ship,DC=local")["member"]?.AsArray()
            .Select(m => m!.GetValue<string>()).ToArray() ?? [];

    /// <summary>
    /// Reads and parses the whole file on every call; a file without an objects array throws when
    /// AsArray is called on null.
    /// </summary>
    private IEnumerable<JsonObject> Objects() =>
        JsonNode.Parse(File.ReadAllText(DirectoryFile))!["objects"]!.AsArray().Select(o => o!.AsObject());
}
