/*
 * Exposes an ElementId's Value as a long through an extension method.
 */
using Autodesk.Revit.DB;

namespace ScheduleLink.Revit.Linking;

internal static class ElementIdCompat
{
    public static long IntegerValueCompat(this ElementId id) => id.Value;
}
