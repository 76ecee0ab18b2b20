using System;

/// <summary>
/// Provides entry assembly information that extends that of the <see cref="System.Reflection"/> namespace.
/// </summary>
[System.CodeDom.Compiler.GeneratedCodeAttribute("Nerdbank.GitVersioning.Tasks", "3.3.37.35081")]
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
internal static class ThisAssembly
{
    /// <summary>
    /// Gets the full version of the assembly (if versioning with Nerdbank.GitVersioning) 
    /// or just the AssemblyVersion attribute.
    /// </summary>
    internal const string AssemblyVersion = "5.0.43.41968";

    /// <summary>
    /// Gets the full version of the assembly file (if versioning with Nerdbank.GitVersioning) 
    /// or just the AssemblyFileVersion attribute.
    /// </summary>
    internal const string AssemblyFileVersion = "5.0.43.41968";

    /// <summary>
    /// Gets the informational version of the assembly 
    /// (if versioning with Nerdbank.GitVersioning) or 
    /// just the AssemblyInformationalVersion attribute.
    /// </summary>
    internal const string AssemblyInformationalVersion = "5.0.43+f0a3fcef87";

    /// <summary>
    /// Gets the name of the assembly.
    /// Use this instead of a string constant to ensure renamings are
    /// kept in sync.
    /// </summary>
    internal const string AssemblyName = "LanvoTec.Common";

    /// <summary>
    /// Gets the title of the assembly.
    /// Use this instead of a string constant to ensure renamings are
    /// kept in sync.
    /// </summary>
    internal const string AssemblyTitle = "LanvoTec.Common";

    /// <summary>
    /// Gets the configuration of the assembly.
    /// Use this instead of a string constant to ensure renamings are
    /// kept in sync.
    /// </summary>
    internal const string AssemblyConfiguration = "Release";

    /// <summary>
    /// Gets the git commit id of the assembly.
    /// </summary>
    internal const String GitCommitId = "f0a3fcef87a00d0336ebb7ef7730e634b1e410c5";

    /// <summary>
    /// Gets a value indicating whether the assembly is publicly released.
    /// </summary>
    internal const Boolean IsPublicRelease = true;

    /// <summary>
    /// Gets a value indicating whether the assembly is a pre-release.
    /// </summary>
    internal const Boolean IsPrerelease = false;

    /// <summary>
    /// Gets the root namespace.
    /// </summary>
    internal const String RootNamespace = "LanvoTec";

    /// <summary>
    /// Gets the git commit date of the assembly.
    /// </summary>
    internal static readonly DateTime GitCommitDate = new DateTime(638652613270000000, DateTimeKind.Utc);
}
