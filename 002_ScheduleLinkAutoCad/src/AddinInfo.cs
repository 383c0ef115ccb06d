using System;
using System.Reflection;

namespace ScheduleLink.AutoCad;

/// <summary>Identity constants for this AutoCAD flavour.</summary>
public static class AddinInfo
{
    /// <summary>The AutoCAD release series this add-in targets.</summary>
    public const string Series = "R24";

    /// <summary>Human-readable list of supported AutoCAD releases. Update when the support set changes.</summary>
    public const string Releases = "AutoCAD 2023-2024";

    /// <summary>Add-in version in dotted form, for example 1.17.8.</summary>
    public static string Version
    {
        // Read from the assembly on each call, so it always matches the loaded build.
        get
        {
            Version? value = typeof(AddinInfo).Assembly.GetName().Version;
            return value is null ? "0.0.0" : value.Major + "." + value.Minor + "." + value.Build;
        }
    }

    /// <summary>Host name, the list of supported AutoCAD releases.</summary>
    public static string HostName => Releases;

    /// <summary>Path of the running bundle assembly.</summary>
    public static string AssemblyPath => Assembly.GetExecutingAssembly().Location;
}
