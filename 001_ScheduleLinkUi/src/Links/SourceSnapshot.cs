using System;
using System.IO;
using System.Security.Cryptography;
using CoreLinks = ScheduleLink.Core.Links;

namespace ScheduleLink.Ui.Links;

/// <summary>
/// A linked source captured at one instant: the bytes that were read and the fingerprint of
/// those same bytes, taken between two metadata reads.
/// </summary>
/// <remarks>
/// Reading the file once is the point: a caller has the bytes it will read and the fingerprint
/// that describes exactly those bytes.
/// </remarks>
public sealed class SourceSnapshot
{
    private SourceSnapshot(string path, byte[] bytes, CoreLinks.FileFingerprint fingerprint)
    {
        Path = path;
        Bytes = bytes;
        Fingerprint = fingerprint;
    }

    /// <summary>The full path that was read, for diagnostics.</summary>
    public string Path { get; }

    /// <summary>The file exactly as it was read.</summary>
    public byte[] Bytes { get; }

    /// <summary>The size, modified time and SHA-256 of <see cref="Bytes"/>.</summary>
    public CoreLinks.FileFingerprint Fingerprint { get; }

    /// <summary>
    /// A stream over these bytes, for the workbook readers.
    /// </summary>
    /// <remarks>
    /// Each call gets its own, so two readers of the same snapshot cannot move one position.
    /// </remarks>
    public Stream OpenStream() => new MemoryStream(Bytes, writable: false);

    /// <summary>
    /// Reads the file and fingerprints exactly those bytes.
    /// </summary>
    /// <param name="path">The file to snapshot.</param>
    /// <param name="reader">The reader to use, or null for a default one.</param>
    /// <param name="attempts">How many reads to try while the file keeps changing under them.</param>
    /// <remarks>
    /// The file is read to the end with <see cref="ScheduleLink.Core.IO.SharedFileReader"/>, and
    /// the fingerprint uses the length of the bytes actually read. Size and timestamp are read
    /// before and after, and the read is repeated (up to <paramref name="attempts"/>) while they
    /// differ.
    /// </remarks>
    public static SourceSnapshot Read(string path, ScheduleLink.Core.IO.SharedFileReader? reader = null,
        int attempts = 3)
    {
        if (path is null)
            throw new ArgumentNullException(nameof(path));
        reader ??= new ScheduleLink.Core.IO.SharedFileReader();

        for (int attempt = 1; ; attempt++)
        {
            // A fresh FileInfo each try, since a FileInfo keeps its metadata from its first read.
            var before = new FileInfo(path);
            if (!before.Exists)
                throw new FileNotFoundException("The linked file was not found.", path);

            long beforeLength = before.Length;
            DateTime beforeStamp = before.LastWriteTimeUtc;
            byte[] bytes;
            using (var raw = reader.ReadAll(path))
            {
                // The bytes are copied out so the snapshot keeps no file or stream open.
                bytes = raw.ToArray();
            }

            var after = new FileInfo(path);
            // The byte count is checked too, so a read that caught a file part-way through a save
            // is not taken as stable.
            bool stable = after.Exists
                && after.Length == beforeLength
                && after.LastWriteTimeUtc == beforeStamp
                && bytes.Length == beforeLength;

            // After the last attempt the bytes are kept even if unstable; the hash still describes
            // exactly those bytes.
            if (stable || attempt >= attempts)
            {
                // When unstable the stamp is read again, so the fingerprint carries the latest
                // time seen.
                var stamped = stable ? after : new FileInfo(path);
                return new SourceSnapshot(
                    path,
                    bytes,
                    new CoreLinks.FileFingerprint(bytes.Length, stamped.LastWriteTimeUtc, HashOf(bytes)));
            }
        }
    }

    /// <summary>The lowercase hex SHA-256 of <paramref name="bytes"/>.</summary>
    public static string HashOf(byte[] bytes)
    {
        using var hasher = SHA256.Create();
        // Example output: 64 lowercase hex characters with no dashes, the same form HasChanged
        // compares.
        return BitConverter.ToString(hasher.ComputeHash(bytes)).Replace("-", string.Empty).ToLowerInvariant();
    }
}
