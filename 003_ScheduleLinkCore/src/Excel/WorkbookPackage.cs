/*
 * Opens a spreadsheet package from a stream and exposes its workbook part, sheet list, date
 * system, styles and shared strings. The constructor does all validation up front: it finds the
 * workbook part, checks that its root is a workbook, and reads the sheet entries, failing with
 * InvalidDataException otherwise. Styles and shared strings are parsed only on first access, then
 * cached for later calls. Disposing the instance disposes the package it opened.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ScheduleLink.Core.Packaging;

namespace ScheduleLink.Core.Excel
{
    internal sealed class WorkbookPackage : IDisposable
    {
        public WorkbookPackage(Stream stream)
        {
            Package = new OpcPackage(stream);
            // Only the first internal officeDocument relationship at the package root is used. Its
            // absence, an empty part and a non-workbook root all raise InvalidDataException, so a
            // single catch can handle all three.
            var officeDocument = Package.RootRelationships()
                                        .FirstOrDefault(r => r.IsOfType("officeDocument") && !r.IsExternal)
                                ?? throw new InvalidDataException("The package has no office document relationship.");
            WorkbookPart = officeDocument.TargetPart;
            _workbook = Package.LoadXml(WorkbookPart).Root
                           ?? throw new InvalidDataException("The workbook part is empty.");
            if (_workbook.Name.LocalName != "workbook")
                throw new InvalidDataException("The office document is not a spreadsheet workbook.");

            _workbookRelationships = Package.RelationshipsOf(WorkbookPart);
            // This is true only when workbookPr exists and its date1904 attribute reads true;
            // otherwise the 1900 date system applies.
            Date1904 = _workbook.Child("workbookPr")?.BoolAttr("date1904") == true;
            Sheets = ReadSheets();
        }

        private const string PrintAreaName = "_xlnm.Print_Area";

        private readonly IReadOnlyList<PackageRelationship> _workbookRelationships;
        private readonly XElement _workbook;
        private StyleTable _styles;
        private string[] _sharedStrings;

        public OpcPackage Package { get; }
        public string WorkbookPart { get; }
        public bool Date1904 { get; }
        public IReadOnlyList<SheetEntry> Sheets { get; }

        /// <summary>
        /// The sheet's print area — the <c>_xlnm.Print_Area</c> defined name whose local scope
        /// is this sheet — or null when the workbook defines none.
        /// </summary>
        public CellRange? PrintAreaFor(SheetEntry sheet)
        {
            var definedNames = _workbook.Child("definedNames")?.Children("definedName") ?? Enumerable.Empty<XElement>();
            foreach (var name in definedNames)
            {
                if (!string.Equals(name.Attr("name"), PrintAreaName, StringComparison.OrdinalIgnoreCase)) continue;
                // Only names whose localSheetId equals this sheet's position count. A
                // workbook-scoped print area with no localSheetId is skipped.
                if (!int.TryParse(name.Attr("localSheetId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var scope) ||
                    scope != sheet.Index) continue;
                // One defined name can list several areas. The first one that has no sheet prefix,
                // or whose prefix matches this sheet case-insensitively, wins.
                var area = DefinedNameParser.ParseAreas(name.Value)
                                            .FirstOrDefault(a => a.SheetName == null ||
                                                                 string.Equals(a.SheetName, sheet.Name, StringComparison.OrdinalIgnoreCase));
                if (area != null) return area.Range;
            }
            return null;
        }

        private IReadOnlyList<SheetEntry> ReadSheets()
        {
            var sheets = new List<SheetEntry>();
            var index = 0;
            foreach (var sheet in _workbook.Child("sheets")?.Children("sheet") ?? Enumerable.Empty<XElement>())
            {
                // The position is taken before non-worksheet entries are skipped, so it stays
                // aligned with localSheetId. For example, with Data, a chart sheet, then Summary,
                // Summary keeps index 2.
                var position = index++;
                var relationship = _workbookRelationships.FirstOrDefault(r => r.Id == sheet.RelationshipId("id"));
                if (relationship == null || !relationship.IsOfType("worksheet")) continue;

                var state = sheet.Attr("state");
                sheets.Add(new SheetEntry(
                    sheet.Attr("name") ?? string.Empty,
                    position,
                    relationship.TargetPart,
                    state == null ? false : state == "hidden" || state == "veryHidden"));
            }
            return sheets;
        }

        /// <summary>
        /// When no styles part exists, the fallback is StyleTable.Empty, so an index lookup still
        /// finds its one default style.
        /// </summary>
        public StyleTable Styles => _styles ?? (_styles = LoadStyles());

        public string[] SharedStrings => _sharedStrings ?? (_sharedStrings = LoadSharedStrings());

        private StyleTable LoadStyles()
        {
            var relationship = _workbookRelationships.FirstOrDefault(r => r.IsOfType("styles"));
            if (relationship != null && Package.HasPart(relationship.TargetPart))
                return StyleTable.Parse(Package.LoadXml(relationship.TargetPart));
            return StyleTable.Empty;
        }

        private string[] LoadSharedStrings()
        {
            var relationship = _workbookRelationships.FirstOrDefault(r => r.IsOfType("sharedStrings"));
            // A missing shared strings part yields an empty array rather than null, and that array
            // is cached too.
            return relationship != null && Package.HasPart(relationship.TargetPart)
                ? OoxmlText.ReadSharedStrings(Package.LoadXml(relationship.TargetPart))
                : Array.Empty<string>();
        }

        /// <summary>
        /// Styles and SharedStrings load from the package, so any not yet read cannot be loaded
        /// after this.
        /// </summary>
        public void Dispose() => Package.Dispose();
    }
}
