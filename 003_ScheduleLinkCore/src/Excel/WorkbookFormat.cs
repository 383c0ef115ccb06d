using System;
using System.IO;
using System.Text;

namespace ScheduleLink.Core.Excel
{
    /// <summary>
    /// Names the spreadsheet formats Schedule Link cannot read and the fix for each, so a
    /// rejected file explains itself instead of surfacing the raw ZIP error from deep inside
    /// the package reader.
    /// </summary>
    public static class WorkbookFormat
    {
        public const string XlsMessage =
            "This is an old-format Excel workbook (.xls). Schedule Link reads .xlsx and .xlsm. " +
            "In Excel, choose File > Save As, pick Excel Workbook (*.xlsx), " +
            "and link the new file.";

        public const string XlsbMessage =
            "This is an Excel Binary Workbook (.xlsb). Schedule Link reads .xlsx and .xlsm. " +
            "In Excel, choose File > Save As, pick Excel Workbook (*.xlsx), " +
            "and link the new file.";

        public const string PasswordMessage =
            "This workbook is protected with a password to open it, so Schedule Link cannot " +
            "read it. In Excel, choose File > Info > Protect Workbook > Encrypt with " +
            "Password, clear the password, save, and link it again.";

        /// <summary>
        /// How much of a stream is read to look for a format name.  A password-protected .xlsx
        /// can carry the marker <c>EncryptedPackage</c> well past the first kilobytes, so the
        /// buffer is capped rather than fixed small.
        /// </summary>
        private const int DiagnosePrefix = 64 * 1024 * 1024;

        /// <summary>
        /// Reads the start of a stream and returns a user-facing message naming the format, or
        /// null when the bytes look like something readable.  The OLE magic that marks a .xls or
        /// a password-encrypted .xlsx is also every other Compound File, so an encrypted package
        /// is told apart by the marker <c>EncryptedPackage</c>, while an .xlsb is a plain ZIP and
        /// says <c>xl/workbook.bin</c> in its central directory.
        /// </summary>
        public static string Diagnose(Stream stream)
        {
            // A stream that cannot seek cannot be rewound to its start, so it gets no diagnosis.
            if (stream == null || !stream.CanRead || !stream.CanSeek) return null;

            // The caller's position is put back in finally, whether the diagnosis succeeds or
            // fails.
            var position = stream.Position;
            try
            {
                stream.Position = 0;
                // Math.Min keeps the cap within int range at no more than 64 MiB (67,108,864
                // bytes). A 10 KB file allocates only 10 KB.
                var cap = (int)Math.Min(stream.Length, DiagnosePrefix);
                var buffer = new byte[cap];
                var total = 0;
                while (total < cap)
                {
                    var read = stream.Read(buffer, total, cap - total);
                    // Read may return fewer bytes than asked, so the loop runs until the cap is
                    // reached or the stream ends.
                    if (read <= 0) break;
                    total += read;
                }
                return Diagnose(buffer, total);
            }
            catch (Exception ex) when (ex is IOException || ex is NotSupportedException || ex is ObjectDisposedException)
            {
                // An unreadable stream yields no diagnosis, and the caller falls back to its
                // generic message.
                return null;
            }
            finally
            {
                // Restoring the position can itself fail on a disposed stream. That failure is
                // swallowed so it does not replace the result.
                try { stream.Position = position; }
                catch (Exception ex) when (ex is IOException || ex is NotSupportedException || ex is ObjectDisposedException) { }
            }
        }

        /// <summary>The same diagnosis, over bytes already in memory (<paramref name="count"/> valid).</summary>
        public static string Diagnose(byte[] bytes, int count)
        {
            if (bytes == null) return null;
            // count is clamped so an overstated count never reads past the array.
            count = Math.Min(count, bytes.Length);

            if (StartsWith(bytes, count, OleMagic))
                return Contains(bytes, count, Encoding.Unicode.GetBytes("EncryptedPackage")) ? PasswordMessage : XlsMessage;

            // 0x50 0x4B is the ZIP "PK" signature. The .xlsb entry name is searched only after it
            // matches.
            if (count >= 2 && bytes[0] == 0x50 && bytes[1] == 0x4B &&
                Contains(bytes, count, Encoding.ASCII.GetBytes("xl/workbook.bin")))
                return XlsbMessage;
            // null means the bytes should be tried as a normal package.
            return null;
        }

        /// <summary>OLE Compound File magic: D0 CF 11 E0 A1 B1 1A E1.</summary>
        private static readonly byte[] OleMagic = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };

        private static bool StartsWith(byte[] bytes, int count, byte[] prefix)
        {
            if (count < prefix.Length) return false;
            for (var i = 0; i < prefix.Length; i++)
                if (bytes[i] != prefix[i]) return false;
            return true;
        }

        private static bool Contains(byte[] bytes, int count, byte[] needle)
        {
            // The scan stops once the remaining bytes are shorter than the needle, so it never
            // reads at or past count.
            for (var i = 0; i + needle.Length <= count; i++)
            {
                var j = 0;
                while (j < needle.Length && bytes[i + j] == needle[j]) j++;
                if (j == needle.Length) return true;
            }
            return false;
        }
    }
}
