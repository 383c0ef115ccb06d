/*
 * Turns a parsed Word notes document into a named list of note paragraphs ready for drawing, and
 * reports counts and emptiness for display. From maps each document line through Paragraph and
 * picks a title. Paragraph chooses a list style, strips a marker typed into the text from the
 * leading runs, and keeps each run's formatting as a span.
 */
namespace ScheduleLink.Ui.Drawing;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ScheduleLink.Core.Word;
public sealed class WordNotesPlan
{
    public const double TextHeightInches = 0.125;
    public const double IndentInches = 0.25;
    public WordNotesPlan(
        string name,
        IReadOnlyList<NoteParagraph> paragraphs)
    {
        Name = name;
        Paragraphs = paragraphs;
    }

    public string Name { get; }

    public IReadOnlyList<NoteParagraph> Paragraphs { get; }

    /// <summary>
    /// Counts listed paragraphs at every nesting level.
    /// </summary>
    public int NoteCount
    {
        get
        {
            return Paragraphs.Count(
                delegate(NoteParagraph p) { return p.IsListed; });
        }
    }

    /// <summary>
    /// Reports top-level notes, sub-items and unlisted lines. The notes part is always present,
    /// even at zero; the others appear only when nonzero. For example, 3 top-level notes, no
    /// sub-items and 1 unlisted line give "3 notes, 1 other line".
    /// </summary>
    public string CountText
    {
        get
        {
            int top = Paragraphs.Count(delegate(NoteParagraph p)
            {
                return p.IsListed && p.Level == 0;
            });
            int sub = Paragraphs.Count(delegate(NoteParagraph p)
            {
                return p.IsListed && p.Level > 0;
            });
            int other = Paragraphs.Count(delegate(NoteParagraph p)
            {
                return !p.IsListed;
            });
            List<string> parts = new List<string>
            {
                Plural(top, "note", "notes")
            };
            if (sub > 0) parts.Add(Plural(sub, "sub-item", "sub-items"));
            if (other > 0) parts.Add(Plural(other, "other line", "other lines"));
            return string.Join(", ", parts);
        }
    }

    static string Plural(int n, string one, string many)
    {
        return n.ToString(CultureInfo.InvariantCulture) + " " + (n == 1 ? one : many);
    }

    /// <summary>
    /// True when there are no paragraphs, or when every paragraph has only whitespace text and no
    /// marker.
    /// </summary>
    public bool IsEmpty
    {
        get
        {
            return Paragraphs.Count == 0
                   || Paragraphs.All(delegate(NoteParagraph p)
                   {
                       return p.Text.Trim().Length == 0 && p.Marker == null;
                   });
        }
    }

    /// <summary>
    /// The title is the first non-blank line above the first note. If there is none, it is the file
    /// name without its extension, with underscores turned into spaces. If that is blank too, it is
    /// "GENERAL NOTES". Newlines become spaces and the result is uppercased, so
    /// "general_notes.docx" with no heading line becomes "GENERAL NOTES". A null fileName is
    /// treated as empty.
    /// </summary>
    public static WordNotesPlan From(
        WordNotesDocument document,
        string fileName)
    {
        if (document == null) throw new ArgumentNullException("document");

        List<NoteParagraph> paragraphs = new List<NoteParagraph>();
        foreach (WordNoteLine line in document.Lines)
        {
            paragraphs.Add(Paragraph(line));
        }

        string label = document.Lines
                           .FirstOrDefault(delegate(WordNoteLine l)
                           {
                               return l.IsAboveFirstNote && l.Text.Trim().Length > 0;
                           })?.Text.Trim()
                       ?? Path.GetFileNameWithoutExtension(fileName ?? string.Empty)
                           .Replace('_', ' ')
                           .Trim();

        if (string.IsNullOrWhiteSpace(label)) label = "GENERAL NOTES";
        return new WordNotesPlan(
            label.Replace('\n', ' ').ToUpperInvariant(),
            paragraphs);
    }

    /// <summary>
    /// Lettered lists become UpperLetters when the marker contains any uppercase character, so "A."
    /// gives UpperLetters while "a)" or a null marker gives LowerLetters.
    /// </summary>
    public static NoteParagraph Paragraph(WordNoteLine line)
    {
        if (line == null) throw new ArgumentNullException("line");

        NoteListStyle style;
        switch (line.ListKind)
        {
            case WordListKind.Numbered:
                style = NoteListStyle.Numbers;
                break;
            case WordListKind.Bulleted:
                style = NoteListStyle.Bullet;
                break;
            case WordListKind.Lettered:
                style = line.Marker != null && line.Marker.Any(char.IsUpper)
                    ? NoteListStyle.UpperLetters
                    : NoteListStyle.LowerLetters;
                break;
            default:
                style = NoteListStyle.None;
                break;
        }
        if (line.IsAboveFirstNote)
        {
    style = line.ListKind == WordListKind.None
        ? NoteListStyle.None
        : style;
        }

        // When the marker is typed into the text, Text is the marker prefix followed by Body, and
        // the prefix length is cut from the leading runs. For example, Text "1. Verify" with Body
        // "Verify" gives 3; runs "1." and " Verify" then lose 2 and 1 characters.
        int markerChars = (line.IsTypedMarker
                           && line.Text.EndsWith(line.Body, StringComparison.Ordinal))
            ? line.Text.Length - line.Body.Length
            : 0;
        List<NoteSpan> spans = new List<NoteSpan>();
        foreach (WordTextRun run in line.Runs)
        {
            string text = run.Text;
            if (markerChars > 0)
            {
                int strip = Math.Min(markerChars, text.Length);
                text = text.Substring(strip);
                markerChars -= strip;
            }
            // Drops runs left empty by the stripping, as well as runs that were empty to begin
            // with.
            if (text.Length == 0) continue;

            spans.Add(new NoteSpan(
                text.Replace('\t', ' '),
                run.Bold, run.Italic, run.Underline));
        }

        // An unlisted paragraph carries no marker, even if the source line had one.
        return new NoteParagraph(
            style,
            line.Level,
            style == NoteListStyle.None ? null : line.Marker,
            spans);
    }
}
