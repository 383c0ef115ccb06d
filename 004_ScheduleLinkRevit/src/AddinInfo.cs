namespace ScheduleLink.Revit;

// Values we want to know about the add-in: its version and the host it was
// built for. Shown in the log.
public static class AddinInfo
{
    public const string RevitYear = "2027";

    // Three numbers from the assembly's own version rather than a constant kept
    // in step by hand.
    public static string Version
    {
        get
        {
            System.Version version = typeof(AddinInfo).Assembly.GetName().Version;
            return version is null ? "0.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
        }
    }

    /// <summary>
    /// Derived from RevitYear, so the two can never disagree.
    /// </summary>
    public static string HostName => $"Revit {RevitYear}";

    // Read from the running assembly rather than assumed.
    public static string AssemblyPath => System.Reflection.Assembly.GetExecutingAssembly().Location;
}
