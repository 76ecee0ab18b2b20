namespace BranoLin.Client.Worker.Service.Tests;

/// <summary>AD provisioning configurations as the cloud sends them for GarratoDorranoOnPrem.</summary>
public static class Configs
{
    /// <summary>
    /// Domain, user and password go into the ConnectionSettingsDto of every configuration built
    /// here; Domain also gives that property its name through the anonymous-type shorthand.
    /// </summary>
    public const string Domain = "ship.local";
    public const string AdminUser = "provisioner";
    public const string AdminPassword = "Prov1sioner!";

    /// <summary>
    /// Defaults give account groups 1 and 2, deletion from the inactive OU after 30 days and no
    /// rank mappings; each mapping tuple such as ("Captain", "Officers") becomes { Rank =
    /// "Captain", SecurityGroupCn = "Officers" }.
    /// </summary>
    public static object Ad(Guid id, string name, long[] groups = null, bool disableDeprovisionedUsers = true,
        bool moveToInactiveOu = true, int retentionDays = 30, (string Rank, string Group)[] mappings = null, string host = "dc.ship.local") => new
    {
        Id = id,
        AdProvisioningConfiguration = new
        {
            AdProvisioningDto = new
            {
                Name = name,
                AccountGroupIds = groups ?? [1L, 2L],
                ConnectionSettingsDto = new { Host = host, Domain, Username = AdminUser, Password = AdminPassword },
                OuSettingsDto = new
                {
                    OuPath = "OU=Crew",
                    MoveToInactiveOuEnabled = moveToInactiveOu,
                    InactiveOuPath = "OU=Inactive",
                    DeleteFromInactiveOuEnabled = true,
                    InactiveOuPathRetentionDays = retentionDays,
                    DisableDeprovisionedUsers = disableDeprovisionedUsers,
                },
                RankSecurityGroupMappings = (mappings ?? []).Select(m => new { m.Rank, SecurityGroupCn = m.Group }).ToArray(),
            },
        },
    };
}
