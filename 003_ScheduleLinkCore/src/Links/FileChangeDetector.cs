using System.IO;
using System.Security.Cryptography;

namespace ScheduleLink.Core.Links
{
    public sealed class FileChangeDetector
    {
        /// <summary>
        /// Reports whether the file at <paramref name="path"/> has changed since
        /// <paramref name="previous"/> was captured, without disturbing its owner.
        /// </summary>
        public FileChangeResult Check(string path, FileFingerprint previous)
        {
            var info = new FileInfo(path);
            if (!info.Exists)
                return new FileChangeResult(FileChangeStatus.Missing, null, hashed: false);

            // The cheap test: nobody has saved, so the file is plainly what it was.
            if (info.Length == previous.Length && info.LastWriteTimeUtc == previous.LastWriteUtc)
                return new FileChangeResult(FileChangeStatus.Unchanged, previous, hashed: false);

            string sha256 = FileFingerprint.HashOf(path);
            // The new fingerprint is returned even when the content proves unchanged, so the next
            // check can take the cheap path.
            var current = new FileFingerprint(info.Length, info.LastWriteTimeUtc, sha256);

            // A previous fingerprint without a hash can never be proven unchanged once length or
            // time differ.
            FileChangeStatus status = previous.Sha256 != null && info.Length == previous.Length && previous.Sha256 == sha256
                ? FileChangeStatus.Unchanged   // touched, or re-saved byte for byte
                : FileChangeStatus.Changed;

            return new FileChangeResult(status, current, hashed: true);
        }
    }
}
