using System;
using System.Globalization;
using ScheduleLink.Core.Links;

namespace ScheduleLink.Ui.Links
{
    /// <summary>
    /// Round-trips a <see cref="FileFingerprint"/> through the one flat string a schedule
    /// parameter holds, so a drawing layer link can say what the workbook WAS WHEN IT WAS BUILT.
    /// Lives here, not next to <see cref="FileFingerprint"/>, because Core has no parameter to write.
    /// </summary>
    /// <remarks>
    /// <see cref="Parse"/> returns null on anything it cannot read, which the caller takes as
    /// "no fingerprint".
    /// </remarks>
    public static class FingerprintText
    {
        /// <summary>6|635900000000000000|3D3C07FE… , i.e. <see cref="Parse"/>'s input.</summary>
        public static string Format(FileFingerprint fingerprint)
        {
            // A null fingerprint is written as an empty string, which Parse reads back as null.
            if (fingerprint == null) return string.Empty;
            // Invariant numbers, so the text reads back the same in any culture.
            return fingerprint.Length.ToString(CultureInfo.InvariantCulture)
                + "|" + fingerprint.LastWriteUtc.Ticks.ToString(CultureInfo.InvariantCulture)
                + "|" + (fingerprint.Sha256 ?? string.Empty);
        }

        /// <summary>The inverse of <see cref="Format"/>; null on anything it cannot read.</summary>
        public static FileFingerprint Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            var parts = text.Split('|');
            // A value containing an extra '|' does not split into exactly three parts and is
            // rejected.
            if (parts.Length != 3) return null;
            // Digits only and invariant, so no culture's separators or signs creep in.
            long length;
            // NumberStyles.None allows digits only, so a sign, spaces or grouping separators make
            // it unreadable.
            if (!long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out length))
                return null;
            long ticks;
            if (!long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out ticks))
                return null;
            // Ticks outside DateTime's range would throw, so they read as nothing. The ticks are
            // already the UTC instant.
            if (ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks) return null;
            // An empty third part means there is no hash, giving back the null that Format wrote
            // as an empty string.
            return new FileFingerprint(length, new DateTime(ticks, DateTimeKind.Utc),
                parts[2].Length == 0 ? null : parts[2]);
        }
    }
}
