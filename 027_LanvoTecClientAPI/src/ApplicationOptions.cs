using CommandLine;

namespace LanvoTec.Client.API;

/// <summary>
/// Command-line options; AuthService and KeyRotationService read them through IOptions, where a
/// null value falls back to the setting of the same name in appsettings.json.
/// </summary>
public class ApplicationOptions
{
    [Option('c', "console", Required = false, Default = false, HelpText = "Run in console mode instead of as a Windows service")]
    public bool IsConsoleApplication { get; set; }

    [Option("database", Required = false, Default = "LanvoTecClientStore.sqlite3", HelpText = "SQLite database file")]
    public string DatabaseName { get; set; } = "LanvoTecClientStore.sqlite3";

    [Option("auth-require-https", Required = false, HelpText = "Require HTTPS for the identity server (true/false)")]
    public bool? AuthRequireHttps { get; set; }

    [Option("key-rotation-days", Required = false, HelpText = "Days between rotating key pairs")]
    public int? KeyRotationIntervalInDays { get; set; }
}
