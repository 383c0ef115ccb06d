using System.Collections.Concurrent;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ScheduleLink.Ui.Diagnostics;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Windows;

namespace ScheduleLink.Revit.Checks;

/// <summary>
/// Opens a requested sheet or view. Requests may come from outside Revit's API context, so they
/// are queued and carried out in Execute() on the Revit thread.
/// </summary>
public sealed class ViewOpener : IExternalEventHandler, IDisposable
{
    private readonly ExternalEvent _event;
    private readonly ConcurrentQueue<(Autodesk.Revit.DB.Document Document, ElementId ViewId, string? SheetNumber)> _requests = new();

    public ViewOpener()
    {
        _event = ExternalEvent.Create(this);
        // Each new opener replaces the previous one as the instance others reach through Current.
        Current = this;
    }

    // The opener belongs to the add-in, not to a window, so the latest one is kept here.
    public static ViewOpener? Current { get; private set; }

    /// <summary>
    /// May be called from any thread; the work happens later in Execute.
    /// </summary>
    public void Request(Autodesk.Revit.DB.Document doc, ElementId viewId, string? sheetNumber = null)
    {
        try
        {
            _requests.Enqueue((doc, viewId, sheetNumber));
            _event.Raise();
        }
        catch (Exception ex)
        {
            Log.Error("Open view", ex);
        }
    }

    public string GetName() => "Schedule Link open view";

    public void Execute(UIApplication app)
    {
        try
        {
            while (_requests.TryDequeue(out var request))
            {
                // The name is captured for the report, not re-read from the view afterwards: the
                // view is not there to ask once the model has changed.
                var sheet = string.IsNullOrWhiteSpace(request.SheetNumber) ? "The sheet" : request.SheetNumber;
                // The model or the view may be gone by the time the queued request is carried out.
                if (!request.Document.IsValidObject
                    || request.Document.GetElement(request.ViewId) is not View view)
                {
                    ResultNotice.ShowBrief(app.MainWindowHandle, ArrangeTexts.SheetGone(sheet), NoticeKind.Warning);
                    continue;
                }

                var ui = app.ActiveUIDocument;
                // Views can only be made active in the active model, so a request for another
                // model is reported instead.
                if (ui is null || !ui.Document.Equals(request.Document))
                    ResultNotice.ShowBrief(app.MainWindowHandle, ArrangeTexts.SheetInOtherModel(sheet), NoticeKind.Warning);
                else ui.ActiveView = view;
            }
        }
        catch (Exception ex)
        {
            Log.Error("Open view", ex);
        }
    }

    public void Dispose()
    {
        // Current is cleared only if it still points here, so disposing an older opener does not
        // drop a newer one.
        if (ReferenceEquals(Current, this)) Current = null;
        _event.Dispose();
    }
}
