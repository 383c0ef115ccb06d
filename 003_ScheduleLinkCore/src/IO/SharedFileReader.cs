using System;
using System.IO;
using System.Threading;

namespace ScheduleLink.Core.IO
{
    /// <summary>
    /// Reads the bytes of a file another program may have open, while that program may still hold its
    /// write lock. A transient I/O error is retried a bounded number of times; every other
    /// failure — the file is gone, is a folder, is too deep, is refused — throws straight away so the
    /// caller reports it as it would have with File.ReadAllBytes.
    /// </summary>
    public sealed class SharedFileReader
    {
        private readonly int _attempts;
        private readonly TimeSpan _delay;

        /// <summary>Total reads tried, including the first: a momentary lock on the file is not an error.</summary>
        public SharedFileReader(int attempts = 4, TimeSpan? delay = null)
        {
            // At least one read is needed; zero attempts would never read the file at all.
            if (attempts < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(attempts));
            }
            _attempts = attempts;
            _delay = delay ?? TimeSpan.FromMilliseconds(150);
        }

        /// <summary>Every byte the file holds. Throws the file's own I/O exception if reading still fails.</summary>
        public MemoryStream ReadAll(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    // Sharing Write and Delete lets the file open while another program still
                    // holds it open for writing. A share mode stricter than that holder's own
                    // would fail with a sharing error.
                    using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                        FileShare.Read | FileShare.Write | FileShare.Delete, 80 * 1024, FileOptions.SequentialScan))
                    {
                        // The capacity is set from the file's length to avoid regrowing, and is
                        // capped because MemoryStream takes an int. A stream that cannot seek
                        // starts with zero capacity.
                        MemoryStream buffer = new MemoryStream(stream.CanSeek
                            ? (int)Math.Min(stream.Length, int.MaxValue) : 0);
                        stream.CopyTo(buffer);
                        buffer.Position = 0;
                        return buffer;
                    }
                }
                catch (IOException error) when (attempt < _attempts && IsTransient(error))
                {
                    Thread.Sleep(_delay);
                }
            }
        }

        // A file or folder that is not there, or a path that is too long, does not come right on a retry.
        private static bool IsTransient(IOException error)
        {
            // FileNotFound and DirectoryNotFound derive from IOException, so they must be excluded
            // here; otherwise they would be retried. Failures outside IOException, such as a
            // refused access, never match the filter at all.
            return !(error is FileNotFoundException
                || error is DirectoryNotFoundException
                || error is PathTooLongException);
        }
    }
}
