/*
 * Stores Word-to-notes links as Revit extensible storage entities on the text notes they draw, and
 * reads them back. The Schema property returns the schema registered under NotesSchemaGuid,
 * building it on first use. ReadAll collects every text note carrying that schema and turns each
 * usable entity into a NotesLink through Read. Write fills a fresh entity from a NotesLink and
 * sets it on its note. The field names written by Write and read by Read must match those the
 * schema builder adds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using ScheduleLink.Core.Links;
using ScheduleLink.Ui.Links;

namespace ScheduleLink.Revit.Storage
{
    /// <summary>
    /// The project's record of Word-to-Notes links, stored on the text notes the Word Notes tool draws.
    ///
    /// Searching by schema finds the notes again later without remembering which view each was drawn in.
    /// </summary>
    public static class WordNotesStorage
    {
        /// <summary>Distinct from the schedule link schema so each reads only its own entities.</summary>
        public static readonly Guid NotesSchemaGuid = new("3440dc04-d929-4193-9bad-6546832bbd08");

        /// <summary>
        /// Serializes lookup and creation, so two callers cannot both build a schema under the same
        /// GUID.
        /// </summary>
        private static readonly object Gate = new();
        /// <summary>
        /// The one field name shared by the builder, Read and Write as a constant, which keeps the
        /// three in step.
        /// </summary>
        private const string Name = "Name";

        /// <remarks>Thread-safe: the schema is looked up or built under a lock.</remarks>
        public static Schema Schema
        {
            get
            {
                lock (Gate)
                {
                    // Once the schema is registered in the session, Lookup finds it and the
                    // builder below is skipped.
                    var existing = Schema.Lookup(NotesSchemaGuid);
                    if (existing != null) return existing;

                    var builder = new SchemaBuilder(NotesSchemaGuid);
                    builder.SetSchemaName("ScheduleLinkWordNotes");
                    builder.SetDocumentation("Schedule Link: the Word document this text note is linked to.");
                    builder.SetVendorId("ScheduleLink");
                    // Any add-in may read these entities, but only code under the vendor id set
                    // above may write them.
                    builder.SetReadAccessLevel(AccessLevel.Public);
                    builder.SetWriteAccessLevel(AccessLevel.Vendor);
                    // Write always stores 1 here, and Read never checks it.
                    builder.AddSimpleField("FormatVersion", typeof(int));
                    builder.AddSimpleField("LinkId", typeof(Guid));
                    builder.AddSimpleField(Name, typeof(string));
                    builder.AddSimpleField("FullPath", typeof(string));
                    builder.AddSimpleField("RelativePath", typeof(string));
                    builder.AddSimpleField("Options", typeof(string));
                    builder.AddSimpleField("Fingerprint", typeof(string));
                    builder.AddSimpleField("AddinVersion", typeof(string));
                    builder.AddSimpleField("DrawnUtc", typeof(string));
                    return builder.Finish();
                }
            }
        }

        /// <summary>
        /// Notes whose entity is invalid or has an empty full path are left out, so the list can be
        /// shorter than the notes the filter finds.
        /// </summary>
        public static IReadOnlyList<NotesLink> ReadAll(Document doc)
        {
            var notes = new FilteredElementCollector(doc)
                .OfClass(typeof(TextNote))
                .WherePasses(new ExtensibleStorageFilter(NotesSchemaGuid))
                .Cast<TextNote>()
                .ToList();
            // Returning here avoids touching Schema, so no schema is built for a project without
            // linked notes.
            if (notes.Count == 0) return Array.Empty<NotesLink>();

            // Fetched once and passed to each Read, rather than taking the lock once per note.
            var schema = Schema;
            return notes.Select(n => Read(n, schema)).Where(l => l != null).Select(l => l!).ToList();
        }

        public static NotesLink? Read(TextNote note) => Read(note, Schema);

        private static NotesLink? Read(TextNote note, Schema schema)
        {
            var entity = note.GetEntity(schema);
            if (entity == null || !entity.IsValid()) return null;

            var full = entity.Get<string>("FullPath") ?? string.Empty;
            // A link with no full path is treated as no link at all.
            if (full.Length == 0) return null;
            // Write stores a null relative path as an empty string, and the check below turns it
            // back into null.
            var rel = entity.Get<string>("RelativePath");

            return new NotesLink(
                note,
                entity.Get<Guid>("LinkId"),
                entity.Get<string>(Name) ?? string.Empty,
                new StoredLink(full, string.IsNullOrEmpty(rel) ? null : rel),
                WordNotesOptions.Parse(entity.Get<string>("Options")),
                FingerprintText.Parse(entity.Get<string>("Fingerprint")));
        }

        /// <summary>Writes the link's identity, path, options and fingerprint onto its note.</summary>
        public static void Write(NotesLink link, string addinVersion)
        {
            var entity = new Entity(Schema);
            entity.Set("FormatVersion", 1);
            entity.Set("LinkId", link.LinkId);
            entity.Set(Name, link.Name);
            entity.Set("FullPath", link.Link.FullPath);
            entity.Set("RelativePath", link.Link.RelativePath ?? string.Empty);
            entity.Set("Options", link.Options.Serialize());
            entity.Set("Fingerprint", FingerprintText.Format(link.Fingerprint));
            entity.Set("AddinVersion", addinVersion);
            // Rewritten on every Write, so it records the latest write in round-trip ISO 8601
            // form.
            entity.Set("DrawnUtc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            link.Note.SetEntity(entity);
        }

        /// <summary>Removes the link tag, leaving an ordinary text note — for deliberately detaching a note.</summary>
        public static void Remove(TextNote note) => note.DeleteEntity(Schema);
    }
}
