using System;
using System.IO;
using System.Security.Cryptography;
using ScheduleLink.Core.Links;

namespace ScheduleLink.Core.WriteBack
{
    /// <summary>Options for constructing a <see cref="SafeFileWriter"/>.</summary>
    public sealed class SafeFileWriterOptions
    {
        /// <summary>Where backups are kept.</summary>
        public string BackupRoot { get; set; }

        /// <summary>How many backups to keep per file. Defaults to 20.</summary>
        public int BackupsToKeep { get; set; } = 20;

        /// <summary>Replaces file replacement, for tests.</summary>
        public IFileReplacer Replacer { get; set; }

        public Func<DateTime> Clock { get; set; }
    }

    /// <summary>What a write-back produced.</summary>
    public sealed class WriteBackResult
    {
        internal WriteBackResult(FileFingerprint fingerprint, string backupPath, bool written)
        {
            Fingerprint = fingerprint;
            BackupPath = backupPath;
            Written = written;
        }

        /// <summary>The file's fingerprint after the write, for the next one.</summary>
        public FileFingerprint Fingerprint { get; }

        /// <summary>
        /// Where the file's previous content was kept, or null when nothing was
        /// written - a transform that changed nothing leaves the file alone and
        /// makes no backup.
        /// </summary>
        public string BackupPath { get; }

        /// <summary>Whether the file's content actually changed.</summary>
        public bool Written { get; }
    }

    /// <summary>
    /// Replaces a linked file's content without ever losing the content it had
    /// when it was loaded.
    ///
    /// The sequence is held together rather than left to callers:
    /// the fingerprint is checked under an exclusive open, the transform sees
    /// exactly those bytes, the drafted bytes are written to a new file beside the
    /// destination, the original is backed up, and only then is the drafted file
    /// swapped in. Refusals are reported as <see cref="WriteBackRefusedException"/>.
    /// </summary>
    public sealed class SafeFileWriter
    {
        private readonly IFileReplacer _replacer;

        public SafeFileWriter(SafeFileWriterOptions options = null)
        {
            // Without options the writer uses the store's defaults, keeping 20 backups, and the
            // atomic replacer.
            if (options == null) options = new SafeFileWriterOptions();
            Backups = new BackupStore(
                options.BackupRoot, options.BackupsToKeep, options.Clock);
            _replacer = options.Replacer ?? new AtomicFileReplacer();
        }

        public BackupStore Backups { get; }

        /// <summary>
        /// Runs after the drafted file is complete and before it is swapped in, so
        /// a test can put the file in the state another program would have left it
        /// in at that moment.
        /// </summary>
        internal Action<string> BeforeReplace { get; set; }

        /// <summary>
        /// Replaces the file's content with <paramref name="transform"/> applied to
        /// its own content, checking first that the file is still what was loaded.
        /// </summary>
        public WriteBackResult Write(string path, FileFingerprint loaded, Func<byte[], byte[]> transform)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }
            if (loaded == null)
            {
                throw new ArgumentNullException(nameof(loaded));
            }
            if (transform == null)
            {
                throw new ArgumentNullException(nameof(transform));
            }

            var full = Path.GetFullPath(path);
            var file = Path.GetFileName(full);

            if (!File.Exists(full))
            {
                throw new WriteBackRefusedException(WriteBackRefusal.FileMissing,
                    file + " no longer exists at " + full + ".");
            }
            // Checked before the exclusive open so a read-only file gets its own refusal rather
            // than the generic access denied one.
            if ((File.GetAttributes(full) & FileAttributes.ReadOnly) != 0)
            {
                throw new WriteBackRefusedException(WriteBackRefusal.FileReadOnly,
                    file + " is read-only. Clear the read-only setting and try again.");
            }

            RefuseIfOpenInOffice(full);

            // The read, the check and the transform happen while the exclusive
            // handle is held, so no other program can change the file between being
            // checked and being transformed. The handle is released before the
            // backup and the swap, which open the file themselves; the length and
            // write time are checked again just before the swap.
            byte[] original, updated;
            long originalLength;
            DateTime originalWrite;
            using (var source = OpenExclusive(full))
            {
                original = ReadAll(source);
                // The length and time are taken while the handle is held, so they describe the
                // same bytes that were read.
                var before = new FileInfo(full);
                originalLength = before.Length;
                originalWrite = before.LastWriteTimeUtc;
                if (!Matches(loaded, original, originalLength, originalWrite))
                {
                    throw new WriteBackRefusedException(WriteBackRefusal.FileChanged,
                        file + " has changed since it was loaded. Reload it, then make the edit again.");
                }
                // A transform that returns null is a failure of the edit, not an empty file; the
                // file is not touched.
                updated = transform(original) ?? throw new InvalidOperationException("The edit produced no content.");
            }

            // An unchanged result leaves the file alone: no draft, no backup, no change to its
            // timestamp, and the fingerprint returned still matches it.
            if (BytesEqual(original, updated))
            {
                // A draft identical to the file needs nothing written.
                return new WriteBackResult(
                    new FileFingerprint(originalLength, originalWrite, Sha256(original)),
                    backupPath: null, written: false);
            }

            // The draft sits in the destination's directory so the replace stays on one volume.
            var temp = Path.Combine(Path.GetDirectoryName(full) ?? ".",
                ".schedulelink-" + Guid.NewGuid().ToString("N").Substring(0, 12) + ".tmp");
            try
            {
                WriteTemp(temp, updated);
                // The backup is taken before the swap, because what it protects
                // against is the swap; it is taken from the bytes that were checked,
                // which are exactly what a restore should put back.
                var backup = Backups.Save(full, original);

                if (BeforeReplace != null)
                {
                    BeforeReplace(temp);
                }
                // The second lock check catches a document opened in an office program while the
                // draft and backup were being written.
                RefuseIfOpenInOffice(full);
                var current = new FileInfo(full);
                if (!current.Exists)
                {
                    throw new WriteBackRefusedException(WriteBackRefusal.FileMissing,
                        file + " was moved or deleted while saving.");
                }
                // The exclusive handle is gone by now, so length and write time are the only
                // checks left that the file is still the one that was read.
                if (current.Length != originalLength || current.LastWriteTimeUtc != originalWrite)
                {
                    throw new WriteBackRefusedException(WriteBackRefusal.FileChanged,
                        file + " was changed by another program while saving. Reload it, then make the edit again.");
                }

                _replacer.Replace(temp, full);

                // The fingerprint is read after the replace, so the next save compares against the
                // file as it now stands; its hash is of the bytes written.
                var committed = new FileInfo(full);
                return new WriteBackResult(
                    new FileFingerprint(committed.Length, committed.LastWriteTimeUtc, Sha256(updated)),
                    backup, written: true);
            }
            finally
            {
                // Runs on refusals as well, so a drafted file is never left behind after a failed
                // save; after a successful replace the draft is usually no longer there.
                TryDelete(temp);
            }
        }

        /// <summary>
        /// Refuses the save outright when an Office lock file sits beside the
        /// document. Run once before the handle is taken and again just before the
        /// replace, so a document opened during the save is caught by the second
        /// check.
        /// </summary>
        private static void RefuseIfOpenInOffice(string full)
        {
            var lockFile = OfficeLockFiles.FindLockFile(full);
            if (lockFile != null)
            {
                throw new WriteBackRefusedException(WriteBackRefusal.FileOpenInOffice,
                    Path.GetFileName(lockFile) + " was found next to it, so it is open in another program; only if nobody has it open (the program closed unexpectedly, for example), delete that leftover file.");
            }
        }

        /// <summary>
        /// Opens the file without sharing, so that nobody else can read or write
        /// it while it is checked and transformed.
        /// </summary>
        private static FileStream OpenExclusive(string full)
        {
            var file = Path.GetFileName(full);
            try
            {
                // ReadWrite access with no sharing fails when any other program holds the file
                // open, which is the "in use" refusal below.
                return new FileStream(full, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (FileNotFoundException ex)
            {
                throw new WriteBackRefusedException(WriteBackRefusal.FileMissing,
                    file + " no longer exists.", ex);
            }
            catch (DirectoryNotFoundException ex)
            {
                throw new WriteBackRefusedException(WriteBackRefusal.FileMissing,
                    file + " no longer exists.", ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new WriteBackRefusedException(WriteBackRefusal.FileReadOnly,
                    file + " cannot be written (access denied).", ex);
            }
            catch (IOException ex)
            {
                throw new WriteBackRefusedException(WriteBackRefusal.FileInUse,
                    file + " is open in another program. Close it and try again.", ex);
            }
        }

        private static byte[] ReadAll(FileStream stream)
        {
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        /// <summary>
        /// When the load recorded a hash, the hash is the identity: many
        /// programs resave a file without changing it and update the stored
        /// timestamp, so timestamps alone would refuse every save after a
        /// byte-identical external resave. The timestamp fallback is kept for
        /// items that never hashed.
        /// </summary>
        private static bool Matches(FileFingerprint loaded, byte[] content, long length, DateTime lastWrite)
        {
            if (loaded.Sha256 != null)
            {
                // The length is compared first, so a file of a different length is refused before
                // being compared by hash.
                return content.Length == loaded.Length &&
                       string.Equals(Sha256(content), loaded.Sha256, StringComparison.OrdinalIgnoreCase);
            }
            return length == loaded.Length && lastWrite == loaded.LastWriteUtc;
        }

        private static void WriteTemp(string temp, byte[] content)
        {
            // The drafted file is created fresh and flushed to disk before the
            // replace, so the swap cannot expose a file whose content is not all
            // there. CreateNew refuses to reuse a leftover from an interrupted
            // earlier run (the name is random, so that should not happen anyway).
            using (var destination = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                destination.Write(content, 0, content.Length);
                // Flush(true) pushes the bytes through the operating system's cache to the disk,
                // not just out of the stream's buffer.
                destination.Flush(true);
            }
        }

        internal static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    // Clears read-only or hidden flags that would otherwise make the delete fail.
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // A leftover temporary sibling is clutter, not a reason to report
                // a saved file as unsaved.
            }
        }

        private static bool BytesEqual(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        internal static string Sha256(byte[] content)
        {
            // Lowercase hex; comparisons use OrdinalIgnoreCase.
            using (var hash = SHA256.Create())
            {
                return BitConverter.ToString(hash.ComputeHash(content)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }
}
