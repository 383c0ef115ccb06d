using System;
using System.IO;
using System.Security.Cryptography;

namespace ScheduleLink.Core.Links
{
    /// <summary>A snapshot of a file: enough to detect that it has been replaced or edited.</summary>
    public sealed class FileFingerprint
    {
        public FileFingerprint(long length, DateTime lastWriteUtc, string sha256)
        {
            Length = length;
            LastWriteUtc = lastWriteUtc;
            Sha256 = sha256;
        }

        public long Length { get; }
        public DateTime LastWriteUtc { get; }
        public string Sha256 { get; }

        /// <summary>
        /// Length and time are read before hashing, so a write in between leaves a fingerprint that
        /// fails the cheap test later and gets rehashed.
        /// </summary>
        public static FileFingerprint Capture(string path)
        {
            var info = new FileInfo(path);
            return new FileFingerprint(info.Length, info.LastWriteTimeUtc, HashOf(path));
        }

        internal static string HashOf(string path)
        {
            // FileShare.ReadWrite|Delete: hashing a workbook Excel still has open must not
            // mean it can never be refreshed against.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}
