using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ScheduleLink.Core.IO;
using ScheduleLink.Core.Packaging;
using ScheduleLink.Core.WriteBack;

namespace ScheduleLink.Core.Word
{
    public sealed class WordTextRun
    {
        internal WordTextRun(string text, bool bold, bool italic, bool underline)
        { Text = text; Bold = bold; Italic = italic; Underline = underline; }

        public string Text { get; }
        public bool Bold { get; }
        public bool Italic { get; }
        public bool Underline { get; }
    }

    public sealed class WordNoteLine
    {
        internal WordNoteLine(int noteNumber, string text, string body, string marker, bool isTypedMarker,
            WordListKind listKind, int level, IReadOnlyList<WordTextRun> runs)
        {
            NoteNumber = noteNumber; Text = text; Body = body; Marker = marker; IsTypedMarker = isTypedMarker;
            ListKind = listKind; Level = level; Runs = runs;
        }

        /// <summary>1 for the first note, increasing. 0 for a line above the first note, which only
        /// appears when <see cref="WordReadOptions.IncludeLinesAboveFirstNote"/> is set.</summary>
        public int NoteNumber { get; }
        /// <summary>
        /// Lines above the first note are the only ones numbered 0.
        /// </summary>
        public bool IsAboveFirstNote => NoteNumber == 0;

        /// <summary>The paragraph's text. A number typed as text is part of it; a number Word
        /// generates for a list is not.</summary>
        public string Text { get; }

        /// <summary>The note itself. When the number was typed as text it is removed here; see
        /// <see cref="IsTypedMarker"/>. Otherwise this is the same as <see cref="Text"/>.</summary>
        public string Body { get; }

        /// <summary>The list number Word shows, exactly as shown: "1.", "1.1", "a)", "•". Null when
        /// there is no list number.</summary>
        public string Marker { get; }

        /// <summary>True when the number is literal text in the paragraph rather than something Word
        /// generated.</summary>
        public bool IsTypedMarker { get; }

        public WordListKind ListKind { get; }

        /// <summary>Indentation step, 0 for a top level note. Typed-number notes have no list; their
        /// level follows the order in which each kind of typed number first appears.</summary>
        public int Level { get; }

        /// <summary>The note text as runs, so bold, italics and underline can be shown. Concatenated
        /// they are exactly <see cref="Text"/>.</summary>
        public IReadOnlyList<WordTextRun> Runs { get; }

        /// <summary>
        /// Joined with one space; with marker "1." and body "Scope" this gives "1. Scope".
        /// </summary>
        public string DisplayText => Marker == null ? Body : Marker + " " + Body;
    }

    public sealed class WordNotesDocument
    {
        internal WordNotesDocument(IReadOnlyList<WordNoteLine> lines) { Lines = lines; }

        public IReadOnlyList<WordNoteLine> Lines { get; }
        /// <summary>
        /// A new list is built on every access.
        /// </summary>
        public IReadOnlyList<WordNoteLine> Notes => Lines.Where(l => !l.IsAboveFirstNote).ToList();
    }

    public sealed class WordReadOptions
    {
        public bool IncludeLinesAboveFirstNote { get; set; }
    }

    public sealed class WordReadException : Exception
    {
        public WordReadException(string source, string message, Exception inner = null)
            : base(source + ": " + message, inner) { Source = source; }

        public string Source { get; }
    }

    public sealed class WordNotesReader
    {
        private readonly SharedFileReader _files;

        public WordNotesReader(SharedFileReader files = null) { _files = files ?? new SharedFileReader(); }

        public WordNotesDocument Read(string path, WordReadOptions options = null)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            MemoryStream s;
            // Only I/O and access failures are wrapped; anything else propagates unchanged.
            try { s = _files.ReadAll(path); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            { throw new WordReadException(path, ex.Message, ex); }
            using (s) return Read(s.ToArray(), path, options);
        }

        public WordNotesDocument Read(Stream stream, WordReadOptions options = null)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            // The whole stream is copied first because the package is read from a byte array; the
            // caller keeps ownership of the stream.
            using (var copy = new MemoryStream()) { stream.CopyTo(copy); return Read(copy.ToArray(), "stream", options); }
        }

        internal static WordNotesDocument Read(byte[] package, string source, WordReadOptions options)
        {
            WordDocumentModel model;
            // A malformed package or missing parts surface as InvalidDataException and become one
            // read error.
            try { model = WordDocumentModel.Open(PackageEditor.Open(package)); }
            catch (InvalidDataException ex) { throw new WordReadException(source, "Not a readable .docx document. " + ex.Message, ex); }
            return Build(model, options ?? new WordReadOptions());
        }

        internal static WordNotesDocument Build(WordDocumentModel model, WordReadOptions options)
        {
            var paragraphs = model.Paragraphs();
            var first = WordDocumentModel.FirstNote(paragraphs);
            var lines = new List<WordNoteLine>();
            // An empty body gives a document with no lines rather than an error.
            if (first < 0) return new WordNotesDocument(lines);

            if (options.IncludeLinesAboveFirstNote)
            {
                // Blank lines above the first note are dropped even when those lines are
                // requested.
                foreach (var p in paragraphs.Take(first).Where(p => p.Text.Trim().Length > 0))
                    lines.Add(Line(model, p, 0, -1));
            }

            var typedOrder = new List<MarkerKind>();
            var number = 0;
            foreach (var p in WordDocumentModel.Notes(paragraphs))
            {
                var typedLevel = -1;
                if (p.Typed != null)
                {
                    var kind = p.Typed.Kind;
                    // Typed levels follow first appearance: if numbers come before letters,
                    // numbers are level 0 and letters level 1.
                    if (!typedOrder.Contains(kind)) typedOrder.Add(kind);
                    typedLevel = typedOrder.IndexOf(kind);
                }
                // Numbering counts only notes, starting at 1, so lines above the first note keep
                // 0.
                lines.Add(Line(model, p, ++number, typedLevel));
            }

            return new WordNotesDocument(lines);
        }

        private static WordNoteLine Line(WordDocumentModel model, ParagraphInfo p, int number, int typedLevel)
        {
            WordListKind kind;
            string marker;
            int level;
            if (p.Label != null)
            {
                kind = p.Label.Kind;
                marker = p.Label.Marker;
                level = p.Label.Level;
            }
            else if (p.Typed != null)
            {
                kind = p.Typed.Kind == MarkerKind.Digits ? WordListKind.Numbered : WordListKind.Lettered;
                marker = p.Typed.Text;
                // Lines above the first note pass -1, which is clamped to level 0.
                level = Math.Max(0, typedLevel);
            }
            else
            {
                kind = WordListKind.None;
                marker = null;
                level = 0;
            }

            // Body drops the typed number only when one was split off; otherwise it equals Text.
            return new WordNoteLine(number, p.Text, p.Typed != null ? p.Body : p.Text, marker,
                p.Typed != null, kind, level, Runs(model, p));
        }

        private static IReadOnlyList<WordTextRun> Runs(WordDocumentModel model, ParagraphInfo p)
        {
            var runs = new List<WordTextRun>();
            // Formatting is resolved once per run, since one run can yield several segments.
            var flags = new Dictionary<System.Xml.Linq.XElement, RunFlags>();

            foreach (var segment in p.Segments)
            {
                if (!flags.TryGetValue(segment.Run, out var f))
                    flags[segment.Run] = f = model.Styles.Resolve(p.Style, XmlNames.Child(segment.Run, "rPr"));

                // An unset flag counts as off.
                var bold = f.Bold == true;
                var italic = f.Italic == true;
                var underline = f.Underline == true;

                // Merge with the run before so the display does not fragment, but never merge across
                // differing emphasis.
                var last = runs.Count == 0 ? null : runs[runs.Count - 1];
                if (last != null && last.Bold == bold && last.Italic == italic && last.Underline == underline)
                {
                    // Adjacent pieces with the same emphasis are joined, so the runs concatenate
                    // back to exactly the paragraph text.
                    runs[runs.Count - 1] = new WordTextRun(last.Text + segment.Text, bold, italic, underline);
                }
                else
                {
                    runs.Add(new WordTextRun(segment.Text, bold, italic, underline));
                }
            }

            return runs;
        }
    }
}
