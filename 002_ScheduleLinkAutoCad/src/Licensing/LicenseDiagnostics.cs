using ScheduleLink.Core.Licensing;

namespace ScheduleLink.AutoCad.Licensing;

/// <summary>Licence facts for the command line.</summary>
public static class LicenseDiagnostics
{
    /// <summary>" (file)" naming where the licence was read from; empty when none was.</summary>
    public static string LocationSuffix(LicenseStatus? status) =>
        string.IsNullOrEmpty(status?.SourcePath) ? string.Empty : " (" + status!.SourcePath + ")";
}
