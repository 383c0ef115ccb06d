using System;
using Autodesk.Revit.DB;
using ScheduleLink.Core.Links;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Links;

namespace ScheduleLink.Revit.Storage
{
    /// <summary>
    /// Everything known about one Word-to-notes link, read from the entity stored on its text note.
    /// </summary>
    public sealed class NotesLink
    {
        /// <summary>
        /// Keeps the note it was given, so Placement, Location and Id always follow the note's
        /// current owner view and unique id.
        /// </summary>
        public NotesLink(
            TextNote note,
            Guid linkId,
            string name,
            StoredLink link,
            WordNotesOptions options,
            FileFingerprint? fingerprint)
        {
            Note = note;
            LinkId = linkId;
            Name = name;
            Link = link;
            Options = options;
            Fingerprint = fingerprint;
        }

        public TextNote Note { get; }
        public Guid LinkId { get; }
        public string Name { get; set; }

        /// <summary>
        /// The stored path pair from the entity.
        /// </summary>
        public StoredLink Link { get; set; }
        public WordNotesOptions Options { get; set; }

        /// <summary>The source file's fingerprint when the note was drawn; <c>null</c> when none was recorded.</summary>
        public FileFingerprint? Fingerprint { get; set; }

        /// <summary>
        /// This is the note's Revit UniqueId, not LinkId. The record is keyed by the element, while
        /// LinkId is the value stored in the entity.
        /// </summary>
        public string Id => Note.UniqueId;

        /// <summary>
        /// Where the link's note sits: the sheet number on a sheet, otherwise the view name.
        /// </summary>
        public string Placement
        {
            get
            {
                // The sheet case must stay above the view case. ViewSheet derives from View, so
                // swapping them would report a sheet's name instead of its number.
                var owner = Note.Document.GetElement(Note.OwnerViewId);
                return owner switch
                {
                    Autodesk.Revit.DB.ViewSheet sheet => sheet.SheetNumber,
                    Autodesk.Revit.DB.View view => view.Name,
                    _ => string.Empty
                };
            }
        }

        /// <inheritdoc cref="ScheduleLink.Ui.Hosting.LinkLocation"/>
        public string Location
        {
            get
            {
                // Same owner lookup and case order as Placement. An owner that is neither a sheet
                // nor a view gives an empty string.
                var owner = Note.Document.GetElement(Note.OwnerViewId);
                return owner switch
                {
                    Autodesk.Revit.DB.ViewSheet sheet => LinkLocation.OnSheet(sheet.SheetNumber),
                    Autodesk.Revit.DB.View view => LinkLocation.InView(view.Name),
                    _ => string.Empty
                };
            }
        }

        /// <summary>
        /// The link as a Word notes record, so it is shown alongside schedule links.
        /// </summary>
        public LinkRecord ToRecord() => LinkRecord.ForWordNotes(
            Id, Name, Link, Options, Fingerprint, new[] { Placement }, Location);
    }
}
