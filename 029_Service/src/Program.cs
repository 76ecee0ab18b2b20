/*
 * Parses the command line into ApplicationOptions and runs the application only if parsing
 * succeeds.
 */
using CommandLine;
using Garrato.BlobStore.Client.Service;

await Parser.Default.ParseArguments<ApplicationOptions>(args)
  .WithParsedAsync(options => Application.Run(options));
