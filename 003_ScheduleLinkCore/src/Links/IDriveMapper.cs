namespace ScheduleLink.Core.Links
{
    /// <summary>Maps a drive letter's root to its UNC share, when the drive is a
    /// network mapping. Supplied, not probed inside the core, so the utility is
    /// testable without a drive letter that means anything on the machine it runs
    /// on.</summary>
    public interface IDriveMapper
    {
        /// <summary>The UNC root for this drive root (e.g. "Z:\") when the drive is a
        /// network mapping, or null when it is not, or cannot be read.</summary>
        string? UncRootOf(string driveRoot);
    }
}
