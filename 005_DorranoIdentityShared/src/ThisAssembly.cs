using System;
using System.Diagnostics.CodeAnalysis;

[System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.7.115.8147")]
[ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    /// <summary>
    /// The version of the assembly, as derived from git version tags.
    /// </summary>
    internal const string AssemblyVersion = "1.0.377.39394";
    /// <summary>
    /// The file version of the assembly, as derived from git version tags.
    /// </summary>
    internal const string AssemblyFileVersion = "1.0.377.39394";
    /// <summary>
    /// The full, informational version of the assembly, as derived from git version tags.
    /// </summary>
    internal const string AssemblyInformationalVersion = "1.0.377+99e2d5604a";
    /// <summary>
    /// The product name of the assembly.
    /// </summary>
    internal const string AssemblyName = "Dorrano.Identity.Shared";
    /// <summary>
    /// The title of the assembly.
    /// </summary>
    internal const string AssemblyTitle = "Dorrano.Identity.Shared";
    /// <summary>
    /// The build configuration of the assembly.
    /// </summary>
    internal const string AssemblyConfiguration = "Release";
    /// <summary>
    /// The git commit ID from which this assembly was built.
    /// </summary>
    internal const string GitCommitId = "99e2d5604a144336fbcff8f9d9fd4679c96a0424";
    /// <summary>
    /// The timestamp of the git commit from which this assembly was built,
    /// with <see cref="DateTimeKind.Utc"/>.
    /// </summary>
    internal static readonly DateTime GitCommitDate = new DateTime(639223085890000000, DateTimeKind.Utc);
    /// <summary>
    /// The author timestamp of the git commit from which this assembly was built,
    /// with <see cref="DateTimeKind.Utc"/>.
    /// </summary>
    internal static readonly DateTime GitCommitAuthorDate = new DateTime(639223085890000000, DateTimeKind.Utc);
    /// <summary>
    /// The root namespace of the project.
    /// </summary>
    internal const string RootNamespace = "Dorrano.Identity.Shared";
    /// <summary>
    /// A value indicating whether the release is public.
    /// </summary>
    internal const bool IsPublicRelease = true;
    /// <summary>
    /// A value indicating whether the release is a prerelease.
    /// </summary>
    internal const bool IsPrerelease = false;
}
