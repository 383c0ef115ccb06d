/*
 * Keeps a SheetPackingArea as text in a Revit extensible-storage entity on an element. The Schema
 * property finds the schema by its fixed GUID or builds it. Write goes through that property, so
 * the first write registers the schema. Read only looks it up and returns null when it is absent.
 * Each entity stores FormatVersion 1 and the serialized area.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using ScheduleLink.Core.Layout;

namespace ScheduleLink.Revit.Storage;

// Arrange on Sheet's area, remembered on the title block type.
//
// A type rather than the project: each sheet size can carry its own area.
public static class ArrangeAreaStorage
{
    /// <summary>
    /// Stored entities are found by this GUID, so changing it hides data already saved.
    /// </summary>
    public static readonly Guid AreaSchemaGuid = new("bda2cdd7-9083-4e99-93ad-ba197b86ec42");
    private const string Area = nameof(Area);
    private static readonly object Gate = new();

    private static Schema Schema
    {
        get
        {
            // The lock makes lookup and build a single step, so only one caller builds the schema.
            lock (Gate)
            {
                Schema existing = Schema.Lookup(AreaSchemaGuid);
                if (existing is not null) return existing;

                var builder = new SchemaBuilder(AreaSchemaGuid);
                builder.SetSchemaName("ScheduleLinkArrangeArea");
                builder.SetDocumentation("Schedule Link: the Arrange on Sheet area for this title block.");
                builder.SetVendorId("ScheduleLink");
                builder.SetReadAccessLevel(AccessLevel.Public);
                builder.SetWriteAccessLevel(AccessLevel.Vendor);
                builder.AddSimpleField("FormatVersion", typeof(int));
                builder.AddSimpleField(Area, typeof(string));
                return builder.Finish();
            }
        }
    }

    public static SheetPackingArea? Read(Element titleBlockType)
    {
        // Uses Lookup rather than the Schema property, so reading never registers the schema.
        Schema schema = Schema.Lookup(AreaSchemaGuid);
        if (schema is null) return null;

        Entity entity = titleBlockType.GetEntity(schema);
        if (entity is null || !entity.IsValid()) return null;

        return SheetPackingArea.Parse(entity.Get<string>(Area));
    }

    public static void Write(Element titleBlockType, SheetPackingArea area)
    {
        var entity = new Entity(Schema);
        entity.Set("FormatVersion", 1);
        entity.Set(Area, area.Serialize());
        // Replaces any earlier entity of this schema and must run inside an open transaction.
        titleBlockType.SetEntity(entity);
    }
}
