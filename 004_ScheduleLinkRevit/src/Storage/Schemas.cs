/*
 * Defines the three extensible-storage schemas that the storage code reads and writes, along with
 * the field names shared by the schema definitions and the Get and Set calls. Each schema property
 * first looks up its GUID and builds the schema only when none is loaded, all under one lock, so
 * two concurrent first uses cannot both build it. The storage code names fields with
 * nameof(Schemas.X), which yields the constant's identifier, so each constant's name and value
 * must stay identical.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace ScheduleLink.Revit.Storage;

/// <summary>
/// Extensible storage schemas.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Link"/> holds a link's workbook, options, fingerprint and drawn elements,
/// on a drafting view or on a sheet-table holder.
/// </para>
/// <para>
/// <see cref="SheetTable"/> holds where a table sits on a sheet, and <see cref="Element"/>
/// tags the geometry drawn for a table.
/// </para>
/// </remarks>
public static class Schemas
{
    /// <summary>
    /// These GUIDs identify the schemas in every saved document; changing one leaves existing data
    /// unreachable by these lookups and by the ExtensibleStorageFilter queries.
    /// </summary>
    public static readonly Guid LinkSchemaGuid = new("344ea5df-1edf-42ab-bde6-07361d3f48dc");
    public static readonly Guid ElementSchemaGuid = new("72b62665-a335-4e76-9ff4-e2c4796c76b3");
    public static readonly Guid SheetTableSchemaGuid = new("791fa88f-b968-4e62-bf50-90e11ae95059");

    /// <summary>
    /// Write access below is limited to this vendor, so this id must match the vendor id the add-in
    /// runs under.
    /// </summary>
    public const string VendorId = "ScheduleLink";

    /// <summary>Format of a set held on a drafting view.</summary>
    public const int DraftingViewFormat = 1;
    /// <summary>Format of a set held for a sheet.</summary>
    public const int SheetFormat = 2;

    /// <summary>
    /// One lock is shared by all three properties, so each lookup-then-build runs as a single step.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Fields are addressed as nameof(Schemas.X) elsewhere, so renaming a constant's value without
    /// its identifier breaks every read and write of that field.
    /// </summary>
    internal const string FormatVersion = "FormatVersion";
    internal const string SheetId = "SheetId";
    internal const string Name = "Name";
    internal const string AnchorId = "AnchorId";
    internal const string Placement = "Placement";
    internal const string LinkId = "LinkId";
    internal const string FullPath = "FullPath";
    internal const string RelativePath = "RelativePath";
    internal const string Options = "Options";
    internal const string Fingerprint = "Fingerprint";
    internal const string DrawnElements = "DrawnElements";
    internal const string AddinVersion = "AddinVersion";
    internal const string DrawnUtc = "DrawnUtc";
    internal const string Cell = "Cell";

    /// <summary>
    /// The link schema, created on first use.
    /// </summary>
    public static Schema Link
    {
        get
        {
            lock (Gate)
            {
                // Lookup finds a schema already in memory, including one loaded with an opened
                // document, so the builder only runs when that GUID is unknown.
                var existing = Schema.Lookup(LinkSchemaGuid);
                if (existing is not null)
                {
                    return existing;
                }

                var builder = new SchemaBuilder(LinkSchemaGuid);
                builder.SetSchemaName("ScheduleLinkViewLink");
                builder.SetDocumentation("Schedule Link: the Excel workbook this drafting view is linked to.");
                builder.SetVendorId(VendorId);
                // Any add-in can read these entities; only code under VendorId can write them.
                builder.SetReadAccessLevel(AccessLevel.Public);
                builder.SetWriteAccessLevel(AccessLevel.Vendor);
                // Once a schema with this GUID exists, its fields are fixed; a different field set
                // would need a new GUID.
                builder.AddSimpleField(FormatVersion, typeof(int));
                builder.AddSimpleField(LinkId, typeof(Guid));
                builder.AddSimpleField(FullPath, typeof(string));
                builder.AddSimpleField(RelativePath, typeof(string));
                builder.AddSimpleField(Options, typeof(string));
                builder.AddSimpleField(Fingerprint, typeof(string));
                // This is an array field, which is why it is read and written as IList<ElementId>.
                builder.AddArrayField(DrawnElements, typeof(ElementId));
                builder.AddSimpleField(AddinVersion, typeof(string));
                builder.AddSimpleField(DrawnUtc, typeof(string));
                return builder.Finish();
            }
        }
    }

    /// <summary>The sheet-table schema, created on first use.</summary>
    public static Schema SheetTable
    {
        get
        {
            lock (Gate)
            {
                var existing = Schema.Lookup(SheetTableSchemaGuid);
                if (existing is not null)
                {
                    return existing;
                }

                var builder = new SchemaBuilder(SheetTableSchemaGuid);
                builder.SetSchemaName("ScheduleLinkSheetTable");
                builder.SetDocumentation("Schedule Link: a linked schedule drawn straight on a sheet, and where it is.");
                builder.SetVendorId(VendorId);
                builder.SetReadAccessLevel(AccessLevel.Public);
                builder.SetWriteAccessLevel(AccessLevel.Vendor);
                builder.AddSimpleField(FormatVersion, typeof(int));
                // Stored as an ElementId; the storage code writes InvalidElementId here for a
                // table not yet on a sheet.
                builder.AddSimpleField(SheetId, typeof(ElementId));
                builder.AddSimpleField(Name, typeof(string));
                builder.AddSimpleField(AnchorId, typeof(ElementId));
                builder.AddSimpleField(Placement, typeof(string));
                return builder.Finish();
            }
        }
    }

    /// <summary>
    /// The element schema, created on first use.
    /// </summary>
    public static Schema Element
    {
        get
        {
            lock (Gate)
            {
                var existing = Schema.Lookup(ElementSchemaGuid);
                if (existing is not null)
                {
                    return existing;
                }

                var builder = new SchemaBuilder(ElementSchemaGuid);
                builder.SetSchemaName("ScheduleLinkDrawnElement");
                builder.SetDocumentation("Schedule Link: marks an element drawn for a linked schedule.");
                builder.SetVendorId(VendorId);
                builder.SetReadAccessLevel(AccessLevel.Public);
                builder.SetWriteAccessLevel(AccessLevel.Vendor);
                // Unlike the other two schemas, this one has no FormatVersion field.
                builder.AddSimpleField(LinkId, typeof(Guid));
                builder.AddSimpleField(Cell, typeof(string));
                return builder.Finish();
            }
        }
    }
}
