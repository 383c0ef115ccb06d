namespace ScheduleLink.Core.Links
{
    /// <summary>A mapper that maps nothing -- for tests and for hosts with no network drives.</summary>
    public sealed class NoDriveMapper : IDriveMapper
    {
        /// <summary>
        /// Returns null for every drive root.
        /// </summary>
        public string UncRootOf(string driveRoot) => null;
    }
}
