namespace ScheduleLink.Core.Links
{
    /// <summary>The outcome of a change check, with the fingerprint that now describes the file.</summary>
    public sealed class FileChangeResult
    {
        /// <summary>
        /// Current is null only for a missing file; Hashed tells whether the file was read in full.
        /// </summary>
        internal FileChangeResult(FileChangeStatus status, FileFingerprint current, bool hashed)
        {
            Status = status;
            Current = current;
            Hashed = hashed;
        }

        public FileChangeStatus Status { get; }
        public FileFingerprint Current { get; }
        public bool Hashed { get; }
    }
}
