/*
 * Holds the command-line flags parsed at startup; console mode defaults to off.
 */
namespace IxdeTec.Ship.API;

public class ApplicationOptions
{
    [CommandLine.Option('c', "console", Required = false, Default = false, HelpText =
    "Define this flag if the application should be run in console mode")]
    public Boolean IsConsoleApplication { get; set; }
}
