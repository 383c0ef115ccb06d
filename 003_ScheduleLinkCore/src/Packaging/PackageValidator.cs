/*
 * Checks an Office Open XML package, given as raw bytes, for faults that span parts, and returns
 * them as readable messages. Problems unzips the parts into a case-insensitive map, parses those
 * with XML-like extensions, then checks content types and relationships for every package. It then
 * finds the main document through the root relationships and runs workbook or Word checks
 * depending on that document's root element. Every check appends to one shared list instead of
 * throwing, so a single pass reports everything it finds. NewProblems runs Problems on two
 * packages and keeps only the messages that are new, so it depends on each message being a
 * repeatable string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using ScheduleLink.Core.Excel;

namespace ScheduleLink.Core.Packaging
{
    /// <summary>
    /// Cross-part checks for the packages this project edits: well-formed XML is not enough.
    /// <see cref="PackageValidator.NewProblems"/> is the intended entry point for tests on a
    /// known fixture -- only the problems the edit itself adds are reported, because the
    /// source files already carry plenty that fails these checks.
    /// </summary>
    internal static class PackageValidator
    {
        /// <summary>
        /// The content-types part is the one part that never needs a content type of its own; see
        /// the skip in CheckContentTypes.
        /// </summary>
        private const string ContentTypesPart = "[Content_Types].xml";

        public static IReadOnlyList<string> Problems(byte[] package)
        {
            var problems = new List<string>();
            Dictionary<string, byte[]> parts;
            try
            {
                // ReadParts can already add duplicate-part messages here, before any XML is
                // parsed.
                parts = ReadParts(package, problems);
            }
            catch (Exception ex) when (ex is InvalidDataException)
            {
                // A corrupt archive returns only this message, and anything gathered so far is
                // dropped; exceptions other than InvalidDataException are not caught.
                return new[] { "The file is not a zip package: " + ex.Message };
            }

            // Case-insensitive like the parts map, so relationship targets and override names find
            // their parsed part whatever their casing.
            var xml = new Dictionary<string, XDocument>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in parts)
            {
                // Only .xml, .rels and .vml parts are parsed; other parts, such as images, exist
                // only in the parts map.
                if (!LooksLikeXml(pair.Key))
                    continue;
                // A part that fails to parse is reported once and left out of xml, so later
                // lookups skip it quietly instead of reporting it again.
                try { xml[pair.Key] = XmlParts.Load(pair.Value, pair.Key); }
                catch (InvalidDataException ex) { problems.Add(ex.Message); }
            }

            // These two checks run whatever kind of document the package holds.
            CheckContentTypes(parts, xml, problems);
            CheckRelationships(parts, xml, problems);

            string main = MainDocument(xml);
            if (main == null)
            {
                problems.Add("The package has no office document relationship.");
                return problems;
            }
            // An unparsed main part adds nothing here, because CheckRelationships or the parse
            // step has already reported it.
            if (!xml.TryGetValue(main, out XDocument doc) || doc.Root == null)
                return problems;

            // A workbook's calcChain and an Open XML document's body have checkable structures.
            switch (doc.Root.Name.LocalName)
            {
                // Root names other than workbook and document get no further checks.
                case "workbook":
                    CheckWorkbook(main, xml, problems);
                    break;
                case "document":
                    CheckWordDocument(doc, problems);
                    break;
            }
            return problems;
        }

        /// <summary>
        /// Problems that appear only after an edit -- the thing to assert in a test, since the
        /// source deliberately carries the package's own damage.
        /// </summary>
        public static IReadOnlyList<string> NewProblems(byte[] original, byte[] edited)
        {
            // An ordinal set of earlier messages: a message that appears once before and twice
            // after is dropped both times, so repeats of an existing problem are not reported.
            var before = new HashSet<string>(Problems(original), StringComparer.Ordinal);
            var after = Problems(edited);
            // Keeps the edited package's messages in their original order.
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(after, p => !before.Contains(p)));
        }

        // ------------------------------------------------------------------ reading

        private static Dictionary<string, byte[]> ReadParts(byte[] package, List<string> problems)
        {
            var parts = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            using (var memory = new MemoryStream(package, writable: false))
            using (var archive = new ZipArchive(memory, ZipArchiveMode.Read))
            {
                foreach (var entry in archive.Entries)
                {
                    // Entries whose names end in a slash are folder entries with no content, so
                    // they are skipped.
                    if (entry.FullName.EndsWith("/", StringComparison.Ordinal))
                        continue;
                    // Parts are keyed by their normalized name, and the other checks look them up
                    // through that key.
                    string name = PackageEditor.Normalize(entry.FullName);
                    using (var stream = entry.Open())
                    using (var buffer = new MemoryStream())
                    {
                        stream.CopyTo(buffer);
                        // Two entries that become the same key after normalization are reported,
                        // and the later one's bytes replace the earlier.
                        if (parts.ContainsKey(name))
                            problems.Add($"Part '{name}' appears more than once.");
                        parts[name] = buffer.ToArray();
                    }
                }
            }
            return parts;
        }

        /// <summary>
        /// The test looks only at the extension, never at the content.
        /// </summary>
        private static bool LooksLikeXml(string name) =>
            name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".rels", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".vml", StringComparison.OrdinalIgnoreCase);

        // ----------------------------------------------------------- content types

        private static void CheckContentTypes(Dictionary<string, byte[]> parts, Dictionary<string, XDocument> xml, List<string> problems)
        {
            // Without a readable content-types part no content type can be resolved, so the check
            // reports that once and stops.
            if (!xml.TryGetValue(ContentTypesPart, out XDocument types) || types.Root == null)
            {
                problems.Add($"The package has no {ContentTypesPart}.");
                return;
            }
            // A Default with no Extension attribute is stored as an empty string, and that entry
            // covers every part whose name has no dot.
            var defaults = new HashSet<string>(types.Root.Children("Default").Select(d => d.Attr("Extension") ?? string.Empty), StringComparer.OrdinalIgnoreCase);
            var overridden = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var over in types.Root.Children("Override"))
            {
                // Override names are normalized the same way as part keys, so the two can be
                // compared directly.
                string partName = PackageEditor.Normalize(over.Attr("PartName") ?? string.Empty);
                if (!overridden.Add(partName))
                    problems.Add($"Content type override for '{partName}' appears more than once.");
                if (!parts.ContainsKey(partName))
                    problems.Add($"Content type override names missing part '{partName}'.");
            }
            foreach (string part in parts.Keys)
            {
                if (string.Equals(part, ContentTypesPart, StringComparison.OrdinalIgnoreCase))
                    continue;
                // The extension is whatever follows the last dot in the whole name:
                // "xl/workbook.xml" gives "xml", and a name with no dot gives "".
                int dot = part.LastIndexOf('.');
                string extension = dot < 0 ? string.Empty : part.Substring(dot + 1);
                // A part may be covered by a Default for its extension; otherwise it needs an override.
                if (!overridden.Contains(part) && !defaults.Contains(extension))
                    problems.Add($"Part '{part}' has no content type.");
            }
        }

        // -------------------------------------------------------- relationships

        private static void CheckRelationships(Dictionary<string, byte[]> parts, Dictionary<string, XDocument> xml, List<string> problems)
        {
            // Only .rels parts that parsed are checked; malformed ones were reported when they
            // were loaded.
            foreach (var pair in xml)
            {
                if (!pair.Key.EndsWith(".rels", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (pair.Value.Root == null)
                    continue;
                string source = SourceOf(pair.Key);
                if (source == null)
                {
                    problems.Add($"Relationships part '{pair.Key}' is not in a _rels folder.");
                    continue;
                }
                // A source of "" means package-level relationships, which have no owning part to
                // be missing.
                if (source.Length > 0 && !parts.ContainsKey(source))
                    problems.Add($"Relationships part '{pair.Key}' belongs to missing part '{source}'.");

                // Relative targets resolve against the source's folder, slash included:
                // "xl/workbook.xml" gives "xl/", and a root-level source gives "".
                string folder = source.LastIndexOf('/') < 0 ? string.Empty : source.Substring(0, source.LastIndexOf('/') + 1);
                var ids = new HashSet<string>(StringComparer.Ordinal);
                foreach (var rel in pair.Value.Root.Children("Relationship"))
                {
                    string id = rel.Attr("Id") ?? string.Empty;
                    // Ids are compared ordinally, so ids that differ only in case do not count as
                    // duplicates.
                    if (!ids.Add(id))
                        problems.Add($"Relationship id '{id}' appears more than once in '{pair.Key}'.");
                    // External targets are addresses outside the package, so they are not looked
                    // up among the parts.
                    if (string.Equals(rel.Attr("TargetMode"), "External", StringComparison.OrdinalIgnoreCase))
                        continue;
                    string target = OpcPackage.ResolveTarget(folder, rel.Attr("Target") ?? string.Empty);
                    if (!parts.ContainsKey(target))
                        problems.Add($"Relationship '{id}' in '{pair.Key}' points to missing part '{target}'.");
                }
            }
        }

        /// <summary>The part a .rels part belongs to. "" is the package's own relationships.</summary>
        private static string SourceOf(string relsPart)
        {
            // Example: "xl/_rels/workbook.xml.rels" gives folder "xl/_rels/" and name
            // "workbook.xml.rels", hence the owner "workbook.xml" and the result
            // "xl/workbook.xml".
            int index = relsPart.LastIndexOf('/');
            string folder = index < 0 ? string.Empty : relsPart.Substring(0, index + 1);
            if (!folder.EndsWith("_rels/", StringComparison.OrdinalIgnoreCase))
                return null;
            string name = relsPart.Substring(folder.Length);
            // The caller only passes names ending in ".rels", so cutting that suffix off is always
            // in range; "_rels/.rels" leaves owner "" and returns "".
            string owner = name.Substring(0, name.Length - ".rels".Length);
            return folder.Substring(0, folder.Length - "_rels/".Length) + owner;
        }

        private static string MainDocument(Dictionary<string, XDocument> xml)
        {
            // Null here makes Problems report that there is no office document relationship.
            if (!xml.TryGetValue("_rels/.rels", out XDocument root) || root.Root == null)
                return null;
            // The Type is matched only by its final segment, so any namespace prefix before
            // "/officeDocument" is accepted; the first internal match is used.
            var rel = root.Root.Children("Relationship").FirstOrDefault(r =>
                (r.Attr("Type") ?? string.Empty).EndsWith("/officeDocument", StringComparison.Ordinal)
                && !string.Equals(r.Attr("TargetMode"), "External", StringComparison.OrdinalIgnoreCase));
            return rel == null ? null : OpcPackage.ResolveTarget(string.Empty, rel.Attr("Target") ?? string.Empty);
        }

        /// <summary>
        /// A lazy sequence of (Type, resolved Target) for a part's internal relationships; it is
        /// empty when the part has no parsed .rels.
        /// </summary>
        private static IEnumerable<(string Type, string Target)> RelationshipsOf(string source, Dictionary<string, XDocument> xml)
        {
            string rels = PackageEditor.RelationshipsPartOf(source);
            if (!xml.TryGetValue(rels, out XDocument doc) || doc.Root == null)
                yield break;
            string folder = source.LastIndexOf('/') < 0 ? string.Empty : source.Substring(0, source.LastIndexOf('/') + 1);
            foreach (var rel in doc.Root.Children("Relationship"))
            {
                if (string.Equals(rel.Attr("TargetMode"), "External", StringComparison.OrdinalIgnoreCase))
                    continue;
                yield return (rel.Attr("Type") ?? string.Empty, OpcPackage.ResolveTarget(folder, rel.Attr("Target") ?? string.Empty));
            }
        }

        // --------------------------------------------------------------- workbook

        private static void CheckWorkbook(string workbookPart, Dictionary<string, XDocument> xml, List<string> problems)
        {
            // Materialized once because two separate searches below read it.
            var workbookRels = RelationshipsOf(workbookPart, xml).ToList();
            // Keyed by sheetId, because calcChain entries name sheets by that id and not by part.
            var sheets = new Dictionary<int, HashSet<CellReference>>(); // sheetId -> formula cells

            XElement workbook = xml[workbookPart].Root;

            // Only the relationships the workbook part itself carries.
            Dictionary<string, string> rels = new Dictionary<string, string>(StringComparer.Ordinal);
            XDocument relsDoc;
            XElement root = xml.TryGetValue(PackageEditor.RelationshipsPartOf(workbookPart), out relsDoc) ? relsDoc.Root : null;
            // For a workbook at the package root, LastIndexOf gives -1, so the folder becomes "".
            string folder = workbookPart.Substring(0, workbookPart.LastIndexOf('/') + 1);
            // When an Id repeats, the later target wins in this map; CheckRelationships has
            // already reported the repeat.
            foreach (var rel in (root == null ? System.Linq.Enumerable.Empty<XElement>() : root.Children("Relationship")))
                rels[rel.Attr("Id") ?? string.Empty] = OpcPackage.ResolveTarget(folder, rel.Attr("Target") ?? string.Empty);

            // Each listed sheet that resolves, through a relationship of the workbook, to a worksheet is checked.
            foreach (var sheet in (workbook.Child("sheets") == null
                ? System.Linq.Enumerable.Empty<XElement>()
                : workbook.Child("sheets").Children("sheet")))
            {
                string id = sheet.RelationshipId("id");
                // Sheets whose r:id doesn't resolve, or whose target isn't a worksheet (such as a
                // chartsheet), are skipped without a message.
                if (id == null || !rels.TryGetValue(id, out string target) || !xml.TryGetValue(target, out XDocument worksheet) || worksheet.Root == null || worksheet.Root.Name.LocalName != "worksheet")
                    continue;
                // A missing or unparseable sheetId becomes 0, and a later sheet with the same key
                // replaces the earlier sheet's formula set.
                int sheetId = int.TryParse(sheet.Attr("sheetId"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int sid) ? sid : 0;
                sheets[sheetId] = CheckWorksheet(target, worksheet.Root, problems);
            }

            // Defined names must name something.
            foreach (var name in (workbook.Child("definedNames") == null
                ? System.Linq.Enumerable.Empty<XElement>()
                : workbook.Child("definedNames").Children("definedName")))
            {
                if (string.IsNullOrEmpty(name.Attr("name")))
                    problems.Add("A defined name has no name.");
            }

            // The shared string table must agree with what it says about itself.
            var ss = workbookRels.FirstOrDefault(r => r.Type.EndsWith("/sharedStrings", StringComparison.Ordinal));
            // With no sharedStrings relationship FirstOrDefault returns the default tuple, whose
            // Target is null, so the check is skipped.
            if (ss.Target != null && xml.TryGetValue(ss.Target, out XDocument strings) && strings.Root != null)
            {
                int items = strings.Root.Children("si").Count();
                string stated = strings.Root.Attr("uniqueCount");
                // Only uniqueCount is compared with the number of si items; the count attribute is
                // not checked.
                if (stated != null && stated != items.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    problems.Add($"Shared string uniqueCount {stated} does not match {items} items.");
            }

            // A calcChain entry must point at a formula cell; its sheet carries over from the
            // last entry that named one.
            var chain = workbookRels.FirstOrDefault(r => r.Type.EndsWith("/calcChain", StringComparison.Ordinal));
            if (chain.Target != null && xml.TryGetValue(chain.Target, out XDocument calc) && calc.Root != null)
            {
                // Starts at 0: entries before any i attribute are looked up under sheet 0, which
                // exists only if some sheet had no usable sheetId.
                int currentSheet = 0;
                foreach (var entry in calc.Root.Children("c"))
                {
                    // Example: entries (i=1, r=A1) then (r=B2) are both checked against sheet 1's
                    // formula cells.
                    if (int.TryParse(entry.Attr("i"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int sheetId))
                        currentSheet = sheetId;
                    if (!CellReference.TryParse(entry.Attr("r"), out CellReference cell))
                    {
                        problems.Add("A calcChain entry has no valid cell reference.");
                        continue;
                    }
                    if (!sheets.TryGetValue(currentSheet, out HashSet<CellReference> formulas) || !formulas.Contains(cell))
                        problems.Add($"calcChain entry {cell} (sheet {currentSheet}) does not point to a formula cell.");
                }
            }
        }

        /// <summary>
        /// Returns the sheet's formula cells for the calcChain check, and reports ordering and
        /// merge problems as it goes.
        /// </summary>
        private static HashSet<CellReference> CheckWorksheet(string part, XElement root, List<string> problems)
        {
            var formulas = new HashSet<CellReference>();
            // Rows must strictly increase, and low holds the last row number seen.
            int low = 0;
            foreach (var row in (root.Child("sheetData") == null
                ? System.Linq.Enumerable.Empty<XElement>()
                : root.Child("sheetData").Children("row")))
            {
                // NumberStyles.None rejects signs and whitespace, so a row with r="-1" is reported
                // as having no r attribute.
                if (!int.TryParse(row.Attr("r"), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int rowNumber))
                {
                    problems.Add($"{part}: a row has no r attribute.");
                    continue;
                }
                // An equal number counts too, which catches a row stored twice.
                if (rowNumber <= low)
                    problems.Add($"{part}: row {rowNumber} is out of order.");
                // low moves even past a misplaced row: rows 1, 5, 3, 4 report only row 3, since 4
                // is greater than 3.
                low = rowNumber;
                // Column order restarts for each row.
                int lowColumn = 0;
                foreach (var cell in row.Children("c"))
                {
                    if (!CellReference.TryParse(cell.Attr("r"), out CellReference reference))
                    {
                        problems.Add($"{part}: a cell in row {rowNumber} has no r attribute.");
                        continue;
                    }
                    if (reference.Row != rowNumber)
                        problems.Add($"{part}: cell {reference} is stored in row {rowNumber}.");
                    if (reference.Column <= lowColumn)
                        problems.Add($"{part}: cell {reference} is out of order.");
                    lowColumn = reference.Column;
                    // Any cell with an f child counts as a formula cell, whatever that child
                    // contains.
                    if (cell.Child("f") != null)
                        formulas.Add(reference);
                }
            }

            var merged = new List<CellRange>();
            foreach (var m in (root.Child("mergeCells") == null
                ? System.Linq.Enumerable.Empty<XElement>()
                : root.Child("mergeCells").Children("mergeCell")))
            {
                // An invalid range is not added to merged, so it also lowers the count compared
                // below.
                if (!CellRange.TryParse(m.Attr("ref"), out CellRange range))
                {
                    problems.Add($"{part}: a merged range is invalid.");
                    continue;
                }
                // Each new range is tested against every earlier one, and any non-null
                // intersection means an overlap.
                if (merged.Any(existing => existing.Intersect(range) != null))
                    problems.Add($"{part}: merged range {range} overlaps another.");
                merged.Add(range);
            }
            string stated = root.Child("mergeCells") == null ? null : root.Child("mergeCells").Attr("count");
            // Example: count="3" with one invalid range gives two messages, the invalid one and "3
            // does not match 2".
            if (stated != null && stated != merged.Count.ToString(System.Globalization.CultureInfo.InvariantCulture))
                problems.Add($"{part}: mergeCells count {stated} does not match {merged.Count} ranges.");
            return formulas;
        }

        // ----------------------------------------------------------------- word

        private static void CheckWordDocument(XDocument document, List<string> problems)
        {
            XElement body = document.Root.Child("body");
            if (body == null)
            {
                problems.Add("The document has no body.");
                return;
            }
            // Only sectPr elements that are direct children of the body count as final section
            // properties.
            var finalSections = body.Children("sectPr").ToList();
            if (finalSections.Count > 1)
                problems.Add("The document body has more than one final section properties element.");
            // Elements() includes every child element, so any element placed after the final
            // sectPr is reported.
            if (finalSections.Count == 1 && body.Elements().Last() != finalSections[0])
                problems.Add("The final section properties are not the last element of the body.");

            // Every pPr in the whole document is checked, including those inside tables and other
            // nested content.
            foreach (var paragraph in document.Descendants().Where(e => e.Name.LocalName == "pPr"))
            {
                // A paragraph can hold at most one section break, in its pPr.
                if (paragraph.Children("sectPr").Count() > 1)
                    problems.Add("A paragraph has more than one section break.");
            }

            // Paragraph ids are meant to be unique.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var paragraph in document.Descendants().Where(e => e.Name.LocalName == "p"))
            {
                // paraId is matched by local name in any namespace, and ids are compared ignoring
                // case, so "1A2B" and "1a2b" collide.
                string id = paragraph.Attributes().FirstOrDefault(a => a.Name.LocalName == "paraId")?.Value;
                if (id != null && !ids.Add(id))
                    problems.Add("Paragraph id " + id + " is used more than once.");
            }
        }
    }
}
