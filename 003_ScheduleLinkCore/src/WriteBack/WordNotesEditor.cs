using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ScheduleLink.Core.Packaging;
using ScheduleLink.Core.Word;

namespace ScheduleLink.Core.WriteBack
{
    /// <summary>
    /// Rewrites a document's notes to match an edited list, leaving the rest of the package as it is.
    ///
    /// With renumbering on, a leading number in the incoming text is replaced by the number of
    /// wherever the note ends up, so inserting or removing a row keeps the typed numbering contiguous.
    /// </summary>
    public sealed class WordNotesEditor
    {
        private readonly byte[] _original;
        private readonly PackageEditor _package;
        private readonly WordDocumentModel _model;

        private WordNotesEditor(byte[] original)
        {
            _original = original;
            try
            {
                _package = PackageEditor.Open(original);
                _model = WordDocumentModel.Open(_package);
            }
            catch (InvalidDataException ex)
            {
                throw new WriteBackRefusedException(WriteBackRefusal.UnsupportedFile, "The file is not a Word document Schedule Link can edit. " + ex.Message, ex);
            }
        }

        public static WordNotesEditor Open(byte[] package)
        {
            if (package == null) throw new ArgumentNullException(nameof(package));
            return new WordNotesEditor(package);
        }

        public WordNotesDocument Read(WordReadOptions options = null)
        {
            return WordNotesReader.Build(_model, options ?? new WordReadOptions());
        }

        public WordNotesEditResult EditNotes(IReadOnlyList<string> notes, WordNotesEditOptions options = null)
        {
            if (notes == null) throw new ArgumentNullException(nameof(notes));
            options = options ?? new WordNotesEditOptions();

            // Every change is made to a copy of the document, so a refusal part-way through
            // puts the original back untouched.
            var original = _model.Document;
            var document = new XDocument(original);
            _model.Replace(document);
            try
            {
                // Line endings are folded to "\n" before alignment, so a note typed with "\r\n"
                // still matches the same text already in the document. A null entry becomes an
                // empty note.
                var result = Apply(notes.Select(n => (n ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n')).ToList(), options);
                // The part is written back only after Apply has finished; a refusal thrown from
                // Apply leaves the package's document part as it was.
                _package.ReplaceXml(_model.DocumentPart, document);
                return result;
            }
            catch
            {
                // The untouched copy is restored on any exception, including refusals, so a later
                // Read or EditNotes sees the document as it was before this call.
                _model.Replace(original);
                throw;
            }
        }

        /// <summary>Produces the finished package, after checking what the editor did to the rest of it.</summary>
        public byte[] Save()
        {
            var saved = _package.Save();

            // Only problems the edit introduced count; anything already wrong in the original does
            // not block the save.
            var issues = PackageValidator.NewProblems(_original, saved).ToList();
            // Breaks are moved between paragraphs but never added or dropped, so any change in the
            // count means one was lost or duplicated.
            if (SectionCount(_original) != SectionCount(saved)) issues.Add("The number of section breaks changed.");
            if (issues.Count > 0)
            {
                throw new WriteBackRefusedException(
                    WriteBackRefusal.ValidationFailed,
                    "The edit was not saved because the result failed validation: " + string.Join(" ", issues),
                    null);
            }

            // The result must still read back as a notes document.
            try
            {
                // A document that validates can still fail to read as notes, for example when the
                // notes layout is no longer recognised.
                WordNotesReader.Read(saved, "edited document", null);
            }
            catch (WordReadException ex)
            {
                throw new WriteBackRefusedException(WriteBackRefusal.ValidationFailed, "The edit was not saved because the result could not be read back. " + ex.Message, ex);
            }

            return saved;
        }

        /// <summary>
        /// Origin is null for an inserted note. Template is the paragraph whose properties and
        /// formatting an inserted note copies. Element is filled in once the paragraph exists in
        /// the body.
        /// </summary>
        private sealed class FinalNote
        {
            public FinalNote(ParagraphInfo origin, ParagraphInfo template, string text, bool typedNumbered, MarkerKind? kind)
            {
                Origin = origin;
                Template = template;
                Text = text;
                TypedNumbered = typedNumbered;
                Kind = kind;
            }

            public ParagraphInfo Origin { get; }
            public ParagraphInfo Template { get; }
            public string Text { get; }
            public bool TypedNumbered { get; }
            public MarkerKind? Kind { get; }
            public XElement Element { get; set; }
        }

        private WordNotesEditResult Apply(List<string> requested, WordNotesEditOptions options)
        {
            var current = WordDocumentModel.Notes(_model.Paragraphs());
            // With no notes there is no template for inserted notes, since current[0] would have
            // nothing to supply.
            if (current.Count == 0) throw new WriteBackRefusedException(WriteBackRefusal.NotesLayout, "The document has no notes to edit.", null);

            // A leading number says what the final number should be, unless renumbering is
            // switched off and the text is simply the note's new content.
            var requestedMarkers = requested.Select(text => NoteMarkers.SplitLeading(text, out _)).ToList();
            var requestedBodies = requested.Select(text =>
            {
                NoteMarkers.SplitLeading(text, out var body);
                return body;
            }).ToList();

            // With renumbering on, notes are matched on their bodies, so "3. Foo" moving to
            // position 2 still aligns with its old paragraph. mapping[i] is the index of the
            // current note that row i keeps, or -1 for an insertion.
            var mapping = LineAlignment.Align(current.Select(n => options.Renumber ? n.Body : n.Text).ToList(), options.Renumber ? requestedBodies : requested);

            // The document's own typed marker sets the style; failing that, the first one in
            // the incoming text, and failing that a plain "1.".
            var typed = current.Select(n => n.Typed).FirstOrDefault(m => m != null)
                        ?? requestedMarkers.FirstOrDefault(m => m != null)
                        ?? new TypedMarker(string.Empty, "1", ".", " ");
            // An empty separator would run the number straight into the text, as "1.Foo"; a single
            // space is used instead.
            var separator = typed.Separator.Length > 0 ? typed.Separator : " ";
            // One numberer serves the whole list, so numbers count up across every numbered note
            // in order; labelled notes do not advance it.
            var renumber = new MarkerNumberer();

            var final = new List<FinalNote>();
            for (int i = 0; i < requested.Count; i++)
            {
                var origin = mapping[i] >= 0 ? current[mapping[i]] : null;
                var previous = final.Count > 0 ? final[final.Count - 1] : null;
                // An inserted note follows the previous one's kind and style; at the start it
                // follows the document's first note.
                var template = origin ?? previous?.Template ?? current[0];

                var labelled = template.Label != null;
                string text;
                var typedNumbered = false;
                MarkerKind? kind = null;
                if (!options.Renumber)
                {
                    text = requested[i];
                }
                else if (labelled)
                {
                    text = requestedBodies[i];
                }
                else
                {
                    // A kept note stays numbered if it was numbered or the new text starts with a
                    // number. An inserted note is numbered when its text starts with one, or else
                    // when the note before it was, or, at the start, when the first note was.
                    typedNumbered = origin != null ? origin.Typed != null || requestedMarkers[i] != null : requestedMarkers[i] != null || (previous?.TypedNumbered ?? current[0].Typed != null);
                    kind = origin?.Typed?.Kind ?? requestedMarkers[i]?.Kind ?? previous?.Kind ?? template.Typed?.Kind ?? typed.Kind;
                    // The number's style comes from the document-wide marker; the kind picks the
                    // sequence, and the note's own separator is kept when it has one.
                    text = typedNumbered ? typed.Format(kind.Value, renumber.Next(kind.Value)) + (origin?.Typed?.Separator.Length > 0 ? origin.Typed.Separator : separator) + requestedBodies[i] : requestedBodies[i];
                }

                // An unnumbered note still passes on the previous kind, so a later inserted
                // numbered note continues in the same kind.
                final.Add(new FinalNote(origin, origin ?? template, text, typedNumbered, typedNumbered ? kind : previous?.Kind));
            }

            // Everything before anything is touched: the notes that remain, and the notes that
            // are to leave, which must not be carrying anything that would be thrown away.
            var kept = new HashSet<ParagraphInfo>(final.Where(f => f.Origin != null).Select(f => f.Origin));
            var removing = current.Where(n => !kept.Contains(n)).ToList();
            // Every removal is checked before anything is changed, so a refusal leaves the
            // document as it was.
            foreach (var note in removing)
            {
                var protectedParts = ParagraphText.ProtectedContent(note.Element, _model.Body);
                if (protectedParts.Count > 0)
                {
                    throw new WriteBackRefusedException(
                        WriteBackRefusal.ProtectedContent,
                        $"Note {current.IndexOf(note) + 1} cannot be removed because it contains {Join(protectedParts)}, which would be lost. Remove it in Word.",
                        null);
                }
            }

            int replaced = 0;
            // Notes whose text is unchanged are left alone, so an untouched note with tracked
            // changes does not block the edit.
            foreach (var item in final.Where(f => f.Origin != null && !string.Equals(f.Origin.Text, f.Text, StringComparison.Ordinal)))
            {
                var label = $"Note {current.IndexOf(item.Origin) + 1}";
                if (ParagraphText.HasTrackedChanges(item.Origin.Element))
                {
                    throw new WriteBackRefusedException(WriteBackRefusal.ProtectedContent, label + " has tracked changes. Accept or reject them in Word, then edit the note again.", null);
                }
                WordParagraphEditor.SetText(item.Origin.Element, item.Text, label);
                replaced++;
            }

            int added = 0;
            for (int i = 0; i < final.Count; i++)
            {
                var item = final[i];
                if (item.Origin != null)
                {
                    item.Element = item.Origin.Element;
                    continue;
                }
                // Notes are placed in final order, so the note before an inserted one already has
                // its Element set.
                var paragraph = Clone(item.Template.Element, item.Text);
                if (i > 0)
                {
                    var previous = final[i - 1].Element;
                    previous.AddAfterSelf(paragraph);
                    // A paragraph that ends a section carries its break. Left where it is, the
                    // inserted note would fall into the next section; the break moves along so
                    // the note stays in the section of the one before it.
                    var section = previous.Child("pPr")?.Child("sectPr");
                    if (section != null)
                    {
                        section.Remove();
                        AttachSection(paragraph, section);
                    }
                }
                else
                {
                    // An insertion at the very start goes before the first kept note. A kept note
                    // always exists here, since one is needed for current[0] to serve as template,
                    // and removals happen only later.
                    final.First(f => f.Origin != null).Origin.Element.AddBeforeSelf(paragraph);
                }
                item.Element = paragraph;
                added++;
            }

            var removingElements = new HashSet<XElement>(removing.Select(r => r.Element));
            foreach (var note in removing)
            {
                // A removed note that ends a section hands its break to the paragraph before
                // it. If that is not a plain paragraph, or already ends a section, the removal
                // is refused.
                var section = note.Element.Child("pPr")?.Child("sectPr");
                if (section != null)
                {
                    // The nearest earlier sibling that is not also being removed takes the break;
                    // removing a run of notes that ends a section passes the break past all of
                    // them.
                    var before = note.Element.ElementsBeforeSelf().Reverse().FirstOrDefault(e => !removingElements.Contains(e));
                    // A paragraph holds at most one section break, and only a paragraph can carry
                    // one; a table or an existing break would lose it.
                    if (before == null || before.Name.LocalName != "p" || before.Child("pPr")?.Child("sectPr") != null)
                    {
                        throw new WriteBackRefusedException(
                            WriteBackRefusal.ProtectedContent,
                            $"Note {current.IndexOf(note) + 1} ends a section, and its section break cannot be moved to the paragraph before it. Remove the note in Word.",
                            null);
                    }
                    section.Remove();
                    AttachSection(before, section);
                }
                RemoveGoBackBookmarks(note.Element);
                note.Element.Remove();
            }

            return new WordNotesEditResult(current.Count, final.Count, replaced, added, removing.Count);
        }

        /// <summary>
        /// A note is copied with its paragraph properties, but without the identifiers Word
        /// wrote for it, its section break, or any record of an earlier change to its
        /// properties. The text takes the formatting of the run that carries most of it.
        /// </summary>
        private static XElement Clone(XElement template, string text)
        {
            XNamespace w = template.Name.Namespace;
            var paragraph = new XElement(template.Name);
            foreach (var a in template.Attributes())
            {
                if (!a.IsNamespaceDeclaration && (a.Name.LocalName == "paraId" || a.Name.LocalName == "textId")) continue;
                paragraph.Add(new XAttribute(a));
            }

            var source = template.Child("pPr");
            if (source != null)
            {
                var properties = new XElement(source);
                // A copied break would add a section, which Save refuses. A copied property-change
                // record would describe a revision the new paragraph never had.
                foreach (var change in properties.Elements().Where(e => e.Name.LocalName == "sectPr" || e.Name.LocalName == "pPrChange").ToList()) change.Remove();
                var markRun = properties.Child("rPr");
                if (markRun != null) markRun.ReplaceWith(WordParagraphEditor.CleanRunProperties(markRun));
                paragraph.Add(properties);
            }

            // Rewriting as a single run drops any mixed formatting; the run with the most text
            // decides the look. For runs of 3, 10 and 2 characters, the run with 10 wins.
            var run = new XElement(w + "r");
            // The run holding most of the text outside fields gives the new run its formatting.
            var mainRun = ParagraphText.Segments(template).Where(s => !s.InField)
                .GroupBy(s => s.Run)
                .OrderByDescending(g => g.Sum(s => s.Text.Length))
                .Select(g => g.Key).FirstOrDefault();
            // With no text outside fields, the paragraph mark's run properties are used instead.
            var textRun = mainRun?.Child("rPr") ?? source?.Child("rPr");
            if (textRun != null) run.Add(WordParagraphEditor.CleanRunProperties(textRun));
            run.Add(WordParagraphEditor.Pieces(w, text));
            paragraph.Add(run);

            return paragraph;
        }

        /// <summary>
        /// Puts a section break into a paragraph's properties, ahead of any recorded property
        /// change, which stays last.
        /// </summary>
        private static void AttachSection(XElement paragraph, XElement section)
        {
            XNamespace w = paragraph.Name.Namespace;
            var properties = paragraph.Child("pPr");
            if (properties == null)
            {
                properties = new XElement(w + "pPr");
                paragraph.AddFirst(properties);
            }
            var change = properties.Child("pPrChange");
            // pPrChange must stay the last child of pPr, so the break goes in before it.
            if (change != null) change.AddBeforeSelf(section);
            else properties.Add(section);
        }

        /// <summary>
        /// Removes, everywhere in the body, both ends of every bookmark that touches the
        /// paragraph, so none is left half open.
        /// </summary>
        private void RemoveGoBackBookmarks(XElement paragraph)
        {
            // Ids are collected first because the removals below change the tree while it is being
            // walked.
            foreach (var id in paragraph.Descendants().Where(e => e.Name.LocalName == "bookmarkStart" || e.Name.LocalName == "bookmarkEnd").Select(e => WordXml.Attr(e, "id")).Where(id => id != null).ToList())
            {
                // Ends outside the paragraph are removed too, so a bookmark that spans into a
                // removed note leaves no unmatched start or end.
                foreach (var element in _model.Body.Descendants().Where(e => (e.Name.LocalName == "bookmarkStart" || e.Name.LocalName == "bookmarkEnd") && WordXml.Attr(e, "id") == id).ToList()) element.Remove();
            }
        }

        private static int SectionCount(byte[] package) => WordDocumentModel.Open(PackageEditor.Open(package)).Document.Descendants().Count(e => e.Name.LocalName == "sectPr");

        /// <summary>
        /// Items are joined as "a, b and c"; one item is returned as it stands. The list is never
        /// empty at the call site.
        /// </summary>
        private static string Join(IReadOnlyList<string> items) => items.Count == 1 ? items[0] : string.Join(", ", items.Take(items.Count - 1)) + " and " + items[items.Count - 1];
    }
}
