namespace ScheduleLink.Core.WriteBack
{
    /// <summary>
    /// Replaces a destination file with a completed replacement. The default
    /// renames with the Win32 Replace API (File.Replace on net48 is not atomic),
    /// which also keeps the destination's ACL and attributes. Supplied rather
    /// than called directly so the context-switch and resolution tests can run a
    /// complete write-back in a temporary folder and observe the exclusion and
    /// conflict checks, which the single-owner direct-save path deliberately
    /// does not perform (brief Risk Responses, 25 July 2026).
    /// </summary>
    public interface IFileReplacer
    {
        /// <summary>
        /// Replace <paramref name="destination"/> with <paramref name="replacement"/>.
        /// </summary>
        void Replace(string replacement, string destination);
    }
}
