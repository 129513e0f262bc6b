using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.InteropServices;

#pragma warning disable CS8981, SA1648

/// <summary>
/// Provides programmatic access to information extracted from Version Control.
/// </summary>
/// <remarks>
/// In source code, the values may say unknown, but in the built assembly they will express the relevant values.
/// </remarks>
[ExcludeFromCodeCoverage]
[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.9.50.28654")]
internal static class ThisAssembly {
    /// <summary>
    /// The full string from git describe.
    /// </summary>
    internal const string AssemblyInformationalVersion = "1.1.13+16d061e812";

    /// <summary>
    /// The file version. When not specified, defaults to the assembly version.
    /// </summary>
    internal const string AssemblyFileVersion = "1.1.13.5840";

    /// <summary>
    /// The build configuration part of the assembly version.
    /// </summary>
    internal const string AssemblyConfiguration = "Release";

    /// <summary>
    /// The family part of the assembly version.
    /// </summary>
    internal const string AssemblyVersion = "1.1.0.0";

    /// <summary>
    /// The name of the project as defined in the project's settings.
    /// </summary>
    internal const string AssemblyName = "Brarovo.Front.Api.MiriZo";

    /// <summary>
    /// The value of the AssemblyTitleAttribute.
    /// </summary>
    internal const string AssemblyTitle = "Brarovo.Front.Api.MiriZo";

    /// <summary>
    /// The value of the RootNamespace MSBuild property.
    /// </summary>
    internal const string RootNamespace = "Brarovo.Front.Api.MiriZo";

    /// <summary>
    /// The Git commit ID for the associated source code.
    /// </summary>
    internal const string GitCommitId = "16d061e812586e49298387905dd69a87fcc02c69";

    /// <summary>
    /// A boolean value indicating whether the project is publicly released as opposed to pre-release.
    /// </summary>
    internal const bool IsPublicRelease = true;

    /// <summary>
    /// A boolean value indicating whether the project is a prerelease, that is, not a public release.
    /// </summary>
    internal const bool IsPrerelease = false;

    /// <summary>
    /// A date and time in UTC indicating when the commit that the build is based on was authored.
    /// </summary>
    internal static readonly System.DateTime GitCommitAuthorDate = new System.DateTime(639275769080000000, System.DateTimeKind.Utc);

    /// <summary>
    /// A date and time in UTC indicating when the build was committed.
    /// </summary>
    internal static readonly System.DateTime GitCommitDate = new System.DateTime(639275769080000000, System.DateTimeKind.Utc);
}
