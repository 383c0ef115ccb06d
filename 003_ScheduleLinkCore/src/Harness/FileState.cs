using System;
using System.IO;
using System.Security.Cryptography;

namespace ScheduleLink.Core.Harness
{
    /// <summary>
    /// A file as far as the driver can tell: its size, its last write time and a hash of its bytes.
    /// Recorded before a run and read again afterwards to show whether the input files are unchanged.
    /// </summary>
    public sealed class FileState
    {
        private FileState(bool exists, long length, DateTime lastWriteUtc, string hash)
        {
            Exists = exists;
            Length = length;
            LastWriteUtc = lastWriteUtc;
            Hash = hash;
        }

        public bool Exists { get; }
        public long Length { get; }
        public DateTime LastWriteUtc { get; }
        public string Hash { get; }

        public static FileState Of(string path)
        {
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                // A missing file has empty fields, so two missing states compare equal and a
                // missing file never equals one that exists.
                return new FileState(false, 0, DateTime.MinValue, string.Empty);
            }

            // ReadWrite and Delete sharing let the hash be taken while the host still has the file
            // open.
            using (var data = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (SHA256 sha = SHA256.Create())
            {
                string digest = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", string.Empty);
                // Length and time come from the FileInfo read before hashing, so a write in
                // between can leave them out of step with the hash.
                return new FileState(true, info.Length, info.LastWriteTimeUtc, digest);
            }
        }

        public bool SameAs(FileState other)
        {
            return other != null
                && Exists == other.Exists
                && Length == other.Length
                && LastWriteUtc == other.LastWriteUtc
                && Hash == other.Hash;
        }

        public override string ToString()
        {
            if (!Exists)
            {
                return "missing";
            }
            // The format puts a Z after a time that is always UTC. The hash is cut to 12 hex
            // characters for display only; SameAs compares the full hash.
            return string.Format("{0} bytes, written {1:yyyy-MM-dd HH:mm:ss.fff}Z, sha256 {2}",
                Length, LastWriteUtc, Hash.Substring(0, 12));
        }
    }
}
