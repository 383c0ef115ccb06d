using System;
using System.IO;

namespace ScheduleLink.Core.WriteBack
{
    /// <summary>
    /// Swaps a fully written replacement into place with the platform's atomic
    /// replace operation.
    /// </summary>
    public sealed class AtomicFileReplacer : IFileReplacer
    {
        /// <summary>
        /// HRESULTs of the form 0x8007xxxx wrap a Win32 error code in the low 16 bits; these are
        /// the ones that mean the atomic replace is not available here.
        /// </summary>
        private const int ErrorInvalidFunction = unchecked((int)0x80070001);
        private const int ErrorNotSupported = unchecked((int)0x80070032);
        private const int ErrorUnableToRemoveReplaced = unchecked((int)0x80070497);
        private const int ErrorUnableToMoveReplacement = unchecked((int)0x80070498);
        private const int ErrorUnableToMoveReplacement2 = unchecked((int)0x80070499);

        private readonly Action<string, string> _replace;
        private readonly Func<string, FileAttributes> _getAttributes;
        private readonly Action<string, FileAttributes> _setAttributes;

        public AtomicFileReplacer()
            : this(null)
        {
        }

        /// <param name="replace">Overrides <see cref="File.Replace(string,string,string)"/> for tests.</param>
        internal AtomicFileReplacer(Action<string, string> replace,
            Func<string, FileAttributes> getAttributes = null, Action<string, FileAttributes> setAttributes = null)
        {
            // No backup name is passed, and errors on merging metadata are ignored, so a copy that
            // will not take the original's metadata does not fail the swap.
            _replace = replace ?? ((source, destination) => File.Replace(source, destination, null, true));
            _getAttributes = getAttributes ?? File.GetAttributes;
            _setAttributes = setAttributes ?? File.SetAttributes;
        }

        /// <summary>Whether the fallback was needed by the last replace.</summary>
        public bool UsedFallback { get; private set; }

        public void Replace(string replacement, string destination)
        {
            // Reset first so a caller sees the result of this call, not of an earlier one.
            UsedFallback = false;
            // The destination's attributes are read before the swap and put back
            // after it, so a file someone set Hidden or System does not come back
            // with the replacement's attributes.
            var attributes = TryGetAttributes(destination);
            try
            {
                _replace(replacement, destination);
                RestoreAttributes(destination, attributes);
            }
            catch (Exception ex) when (IsUnsupported(ex) && File.Exists(replacement))
            {
                UsedFallback = true;
                RenameSwap(replacement, destination);
            }
        }

        private FileAttributes? TryGetAttributes(string path)
        {
            try
            {
                return _getAttributes(path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return null;
            }
        }

        private void RestoreAttributes(string destination, FileAttributes? original)
        {
            if (original == null)
            {
                return;
            }
            try
            {
                // Set only when they differ, to avoid a needless write to the file's metadata.
                if (_getAttributes(destination) != original.Value)
                {
                    _setAttributes(destination, original.Value);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // The write itself succeeded; a file that will not take its
                // attributes back is not a reason to report it as not saved.
            }
        }

        /// <summary>
        /// Whether the failure means the platform will not do an atomic replace (a
        /// read-only volume, a cloud-synced folder, the distinct errors SMB
        /// redirectors return) and a rename fallback is reasonable. Exposed without
        /// the extra File.Exists check the fallback itself needs, so the error
        /// codes can be asserted in tests.
        /// </summary>
        internal static bool IsUnsupported(Exception ex)
        {
            return ex is PlatformNotSupportedException || ex is NotSupportedException ||
                   ex is IOException io && (io.HResult == ErrorInvalidFunction ||
                                            io.HResult == ErrorNotSupported ||
                                            io.HResult == ErrorUnableToRemoveReplaced ||
                                            io.HResult == ErrorUnableToMoveReplacement ||
                                            io.HResult == ErrorUnableToMoveReplacement2);
        }

        /// <summary>
        /// The no-atomic-replace fallback: move the original aside, move the
        /// replacement in, delete the aside copy. It is not atomic - there is a
        /// moment with no file at the destination. When moving the replacement in
        /// fails, the original is moved back.
        /// </summary>
        private static void RenameSwap(string replacement, string destination)
        {
            // A bare file name has no directory part, so the full path is resolved first; "."
            // covers a root path.
            var directory = Path.GetDirectoryName(Path.GetFullPath(destination)) ?? ".";
            // With no file to displace, a plain move is the whole swap.
            if (!File.Exists(destination))
            {
                File.Move(replacement, destination);
                return;
            }

            // The aside copy lives in the same directory so the moves stay renames on one volume
            // rather than copies.
            var aside = Path.Combine(directory,
                ".schedulelink-" + Guid.NewGuid().ToString("N").Substring(0, 12) + ".old");
            // Read before the original is moved aside, since afterwards the destination path holds
            // the replacement.
            var attributes = File.GetAttributes(destination);
            File.Move(destination, aside);
            try
            {
                File.Move(replacement, destination);
            }
            catch
            {
                // Puts the original back so a failed fallback leaves the destination as it was
                // before the save.
                File.Move(aside, destination);
                throw;
            }
            try
            {
                File.SetAttributes(destination, attributes);
                File.Delete(aside);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // The replacement is in place; the aside copy stays behind as an
                // ordinary, self-describing leftover rather than failing the save.
            }
        }
    }
}
