#pragma warning disable
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

#pragma warning disable

/// <summary>
/// Provides programmatic access to the assembly's version.json metadata and build-time data.
/// </summary>
[ExcludeFromCodeCoverage]
[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.4.231.31994")]
internal static class ThisAssembly
{
    /// <summary>
    /// A constant whose value is <c>"Release"</c>.
    /// </summary>
    internal const string AssemblyConfiguration = "Release";

    /// <summary>
    /// A constant whose value is <c>"1.0.448.55713"</c>.
    /// </summary>
    internal const string AssemblyFileVersion = "1.0.448.55713";

    /// <summary>
    /// A constant whose value is <c>"1.0.448+a1d99d24c4"</c>.
    /// </summary>
    internal const string AssemblyInformationalVersion = "1.0.448+a1d99d24c4";

    /// <summary>
    /// A constant whose value is <c>"Brarovo.Front.Api.WebKDS"</c>.
    /// </summary>
    internal const string AssemblyName = "Brarovo.Front.Api.WebKDS";

    /// <summary>
    /// A constant whose value is <c>"Brarovo.Front.Api.WebKDS"</c>.
    /// </summary>
    internal const string AssemblyTitle = "Brarovo.Front.Api.WebKDS";

    /// <summary>
    /// A constant whose value is <c>"1.0.0.0"</c>.
    /// </summary>
    internal const string AssemblyVersion = "1.0.0.0";

    /// <summary>
    /// A constant whose value is <c>"a1d99d24c4a5b3b067e2e220c0f64a26412ac3a9"</c>.
    /// </summary>
    internal const string GitCommitId = "a1d99d24c4a5b3b067e2e220c0f64a26412ac3a9";

    /// <summary>
    /// A constant whose value is <c>false</c>.
    /// </summary>
    internal const bool IsPrerelease = false;

    /// <summary>
    /// A constant whose value is <c>true</c>.
    /// </summary>
    internal const bool IsPublicRelease = true;

    /// <summary>
    /// A constant whose value is <c>"Brarovo.Front.Api.WebKDS"</c>.
    /// </summary>
    internal const string RootNamespace = "Brarovo.Front.Api.WebKDS";

    /// <summary>
    /// The date of the commit in the UTC timezone from which this build was produced.
    /// </summary>
    internal static readonly DateTime GitCommitDate = new DateTime(639167013780000000L, DateTimeKind.Utc);
}
