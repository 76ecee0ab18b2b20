/*
 * Prints the value returned by HashingTools.CreateHashOfHash for the string given with -h and
 * returns 0. A missing value throws ArgumentNullException before any hashing.
 */
using System.ComponentModel;
using Spectre.Console;
using Spectre.Console.Cli;

namespace Garrato.BlobStore.Cli.Commands.Utilities;

public class HashOfHashSettings : CommandSettings
{
    [Description("The value to hash.")]
    [CommandOption("-h|--hash")]
    public string Hash { get; init; }
}

public sealed class HashOfHashCommand : Command<HashOfHashSettings>
{
    public override int Execute(CommandContext context, HashOfHashSettings ofHashSettings)
    {
        ArgumentNullException.ThrowIfNull(ofHashSettings.Hash);

        var hoh = HashingTools.CreateHashOfHash(ofHashSettings.Hash);

        AnsiConsole.MarkupLine($"Hash of hash of hash of [Yellow]{ofHashSettings.Hash}[/] is [Green]{hoh}[/]");

        return 0;
    }
}
