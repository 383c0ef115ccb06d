/*
 * Passes a document's central model path and its saved file path, either of which may be null, to
 * LinkPathResolver.JoinHosts to get its host path.
 */
using System;
using Autodesk.Revit.DB;
using ScheduleLink.Core.Links;
using ScheduleLink.Ui.Diagnostics;

namespace ScheduleLink.Revit.Linking;

public static class HostPaths
{
    public static string? For(Document doc)
    {
        // An empty PathName, as on a never-saved document, becomes null rather than an empty
        // string.
        string? stored = string.IsNullOrEmpty(doc.PathName) ? null : doc.PathName;
        return LinkPathResolver.JoinHosts(CentralPath(doc), stored);
    }

    private static string? CentralPath(Document doc)
    {
        try
        {
            if (!doc.IsWorkshared)
                return null;

            ModelPath? central = doc.GetWorksharingCentralModelPath();
            if (central is null)
                return null;

            string path = ModelPathUtils.ConvertModelPathToUserVisiblePath(central);
            return string.IsNullOrWhiteSpace(path) ? null : path;
        }
        catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or System.InvalidOperationException or System.ArgumentException)
        {
            // The failure is logged and null is returned, so For still goes on with only the
            // stored path.
            Log.Error("Central model path", ex);
            return null;
        }
    }
}
