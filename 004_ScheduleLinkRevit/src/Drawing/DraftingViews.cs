using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ScheduleLink.Revit.Storage;

namespace ScheduleLink.Revit.Drawing;

public static class DraftingViews
{
    /// <summary>
    /// A new drafting view at 1:1, named after the title but never the same as
    /// another view's name.
    /// </summary>
    public static ViewDrafting Create(Document doc, string title, string? sourcePath = null)
    {
        var type = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
            .FirstOrDefault(t => t.ViewFamily == ViewFamily.Drafting)
            ?? throw new InvalidOperationException("The model has no drafting view type.");

        var view = ViewDrafting.Create(doc, type.Id);
        // Scale 1 keeps drawn sizes equal to model sizes in the view.
        view.Scale = 1;
        view.Name = UniqueName(doc, title, sourcePath);
        return view;
    }

    /// <summary>
    /// A view name no other view in the project has. A rebuild passes the workbook
    /// as its source, so a view still linked to that workbook can keep its name.
    /// </summary>
    public static string UniqueName(Document doc, string title, string? sourcePath = null)
    {
        var existing = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
            .Where(v => !v.IsTemplate).Select(v => v.Name).ToList();
        // Without a source path, every existing name counts as taken. With one, the lookup lets a
        // view still linked to that same workbook keep its name.
        Func<string, string?>? source = null;
        if (!string.IsNullOrEmpty(sourcePath))
        {
            var bySource = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var link in LinkStorage.ReadAll(doc))
                    if (!bySource.ContainsKey(link.Name))
                        bySource[link.Name] = link.Link.FullPath;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                ScheduleLink.Ui.Diagnostics.Log.Error("Reading links for a view name", ex);
            }
            source = n => bySource.TryGetValue(n, out var linked) ? linked : null;
        }
        return ScheduleLink.Ui.Links.ViewNames.UniqueForSource(ScheduleLink.Ui.Links.ViewNames.Clean(title), existing, sourcePath, source);
    }
}
