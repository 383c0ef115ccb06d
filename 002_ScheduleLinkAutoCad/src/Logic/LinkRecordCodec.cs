using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace ScheduleLink.AutoCad.Logic
{
    /// <summary>
    /// One group code and its value in a link record.
    /// </summary>
    public readonly struct RecordField
    {
        public RecordField(int code, object value)
        {
            Code = code;
            Value = value;
        }

        public int Code { get; }
        public object Value { get; }
    }

    /// <summary>
    /// Data a link carries, without any AutoCAD types.
    /// </summary>
    public sealed class LinkData
    {
        public Guid LinkId { get; set; }
        public string FullPath { get; set; } = string.Empty;
        public string RelativePath { get; set; }
        /// <summary>
        /// Record formats before this property existed carry none. Those links
        /// were Excel ranges, which is what returning the default means, so
        /// reading older drawings is unchanged.
        /// </summary>
        public ScheduleLink.Ui.Hosting.LinkKind Kind { get; set; }
        public string Options { get; set; } = string.Empty;
        public string Fingerprint { get; set; } = string.Empty;
        /// <summary>Drawing units per inch the block was drawn with (see DrawingUnits).</summary>
        public double UnitsPerInch { get; set; } = 1;
        public string BlockName { get; set; } = string.Empty;
        public string AddinVersion { get; set; } = string.Empty;
        public string DrawnUtc { get; set; } = string.Empty;
        public int FormatVersion { get; set; } = LinkRecordCodec.CurrentFormat;
    }

    public static class LinkRecordCodec
    {
        /// <summary>
        /// What an Excel link is written as. Drawings from before formats
        /// existed carry this number with no kind, and mean the same thing.
        /// </summary>
        public const int CurrentFormat = 1;

        /// <summary>
        /// What a Word link is written as; the newest format this build reads.
        /// </summary>
        public const int WordFormat = 2;
        public const int NewestFormat = WordFormat;

        public const string Marker = "SCHEDULELINK";
        public const int TextCode = 1;
        public const int ChunkCode = 3;
        public const int VersionCode = 90;
        public const int PointerCode = 330;
        public const int ChunkLength = 250;

        /// <summary>
        /// The format number a link is written with. Excel links keep the old
        /// number, so builds from before Word still read them.
        /// </summary>
        public static int FormatFor(ScheduleLink.Ui.Hosting.LinkKind kind)
            => kind == ScheduleLink.Ui.Hosting.LinkKind.WordNotes ? WordFormat : CurrentFormat;

        /// <summary>
        /// Field order is fixed: the marker first, then the format version, because TryDecode
        /// rejects a record whose first two fields are not in those places.
        /// </summary>
        public static List<RecordField> Encode(LinkData data, IEnumerable<object> drawn)
        {
            var fields = new List<RecordField>
            {
                new RecordField(TextCode, Marker),
                new RecordField(VersionCode, FormatFor(data.Kind)),
            };

            // Each value follows its key as code-3 pieces of at most 250 characters; a
            // 600-character path becomes 250, 250 and 100. An empty value writes the key with no
            // pieces.
            void Chunked(string key, string value)
            {
                fields.Add(new RecordField(TextCode, key));
                var text = value ?? string.Empty;
                for (var start = 0; start < text.Length; start += ChunkLength)
                    fields.Add(new RecordField(ChunkCode, text.Substring(start, Math.Min(ChunkLength, text.Length - start))));
            }

            Chunked("LinkId", data.LinkId.ToString("D"));
            Chunked("FullPath", data.FullPath);
            Chunked("RelativePath", data.RelativePath ?? string.Empty);
            Chunked("Options", data.Options);
            Chunked("Fingerprint", data.Fingerprint);
            // "R" round-trips the double, so 0.08333316666666667 reads back as the same value.
            Chunked("UnitsPerInch", data.UnitsPerInch.ToString("R", CultureInfo.InvariantCulture));
            Chunked("BlockName", data.BlockName);
            Chunked("AddinVersion", data.AddinVersion);
            Chunked("DrawnUtc", data.DrawnUtc);
            // Excel links write no kind, so their records stay as they were.
            if (data.Kind == ScheduleLink.Ui.Hosting.LinkKind.WordNotes)
                Chunked("Kind", "word");

            // Pointers come after every text field; decoding clears the current key on a pointer,
            // so a chunk placed after one would be dropped.
            foreach (var entity in drawn)
                fields.Add(new RecordField(PointerCode, entity));

            return fields;
        }

        /// <summary>
        /// Returns false when the record is not ours or its id cannot be read.
        /// Unknown chunks are ignored, which is what lets an older build open a
        /// drawing saved by a newer one and leave its records alone.
        /// </summary>
        public static bool TryDecode(IReadOnlyList<RecordField> fields, out LinkData data, out List<object> drawn, out string problem)
        {
            data = new LinkData();
            drawn = new List<object>();
            problem = null;

            if (fields.Count < 2 || fields[0].Code != TextCode || fields[0].Value as string != Marker)
            {
                problem = "not a Schedule Link record";
                return false;
            }

            // Formats above NewestFormat still decode; IsNewer lets the caller decide what to do
            // with them.
            if (fields[1].Code != VersionCode || !TryInt(fields[1].Value, out var formatVersion) || formatVersion < 1)
            {
                problem = "the record has no format version";
                return false;
            }
            data.FormatVersion = formatVersion;

            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            string Get(string name) => values.TryGetValue(name, out var value) ? value : string.Empty;
            string key = null;

            for (var i = 2; i < fields.Count; i++)
            {
                var field = fields[i];
                if (field.Code == TextCode && field.Value is string text)
                {
                    key = text;
                    // A key repeated later keeps appending to what it already holds rather than
                    // starting over.
                    if (!values.ContainsKey(text)) values[text] = string.Empty;
                }
                else if (field.Code == ChunkCode && field.Value is string chunk && key != null)
                {
                    values[key] += chunk;
                }
                else if (field.Code == PointerCode && field.Value != null)
                {
                    drawn.Add(field.Value);
                    key = null;
                }
            }

            // Only the hyphenated "D" form is accepted, matching Encode, and the all-empty id
            // counts as missing.
            if (!Guid.TryParseExact(Get("LinkId"), "D", out var id) || id == Guid.Empty)
            {
                problem = "the record has no link id";
                return false;
            }

            data.LinkId = id;
            data.FullPath = Get("FullPath");
            if (data.FullPath.Length == 0)
            {
                problem = "the record has no file path";
                return false;
            }

            var rel = Get("RelativePath");
            data.RelativePath = rel.Length > 0 ? rel : null;
            data.Options = Get("Options");
            data.Fingerprint = Get("Fingerprint");
            // A missing, unparsable, zero, negative or infinite value falls back to 1, so callers
            // never divide by zero.
            data.UnitsPerInch = double.TryParse(Get("UnitsPerInch"), NumberStyles.Float, CultureInfo.InvariantCulture, out var upi) && upi > 0 && !double.IsInfinity(upi) ? upi : 1d;
            data.BlockName = Get("BlockName");
            data.AddinVersion = Get("AddinVersion");
            data.DrawnUtc = Get("DrawnUtc");
            // Reading words rather than a number keeps every link written before
            // this existed, which carry no such field and mean an Excel range.
            data.Kind = Get("Kind") == "word"
                ? ScheduleLink.Ui.Hosting.LinkKind.WordNotes
                : ScheduleLink.Ui.Hosting.LinkKind.ExcelSchedule;

            return true;
        }

        public static bool IsNewer(LinkData data) => data.FormatVersion > NewestFormat;

        private static bool TryInt(object value, out int result)
        {
            switch (value)
            {
                case int i: result = i; return true;
                case short s: result = s; return true;
                // A long is accepted only if it fits in an int, so out-of-range values fail rather
                // than wrap.
                case long l when l >= int.MinValue && l <= int.MaxValue: result = (int)l; return true;
                default: result = 0; return false;
            }
        }
    }
}
