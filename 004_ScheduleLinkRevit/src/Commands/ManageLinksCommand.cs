using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ScheduleLink.Revit.Drawing;
using ScheduleLink.Revit.Linking;
using ScheduleLink.Revit.Storage;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Settings;
using ScheduleLink.Ui.Windows;

namespace ScheduleLink.Revit.Commands;

/// <summary>
/// Manage Links: one window over this model's links (Ui.Windows.ManageLinksWindow).
/// When the window asks to go to a link, its view, its table on a sheet or its note
/// is shown and selected.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class ManageLinksCommand : CommandBase
{
    protected override string Name => "Manage Links";

    /* The window makes its changes through the host; a read-only model gets a host
       that refuses them. */
    protected override bool Modifies => false;

    protected override Result Run(CommandContext context)
    {
        var host = new RevitLinkHost(context.App, context.Document);
        // On a read-only model the window gets a wrapper that refuses edits, while navigation
        // below still uses the real host.
        var picking = context.Document.IsReadOnly;
        var link = host as ILinkHost;
        if (picking) link = new ReadOnlyHost(host);

        StyleCatalog.Current = new StyleCatalog(false,
            LineStyles.OfferedNames(context.Document), LineStyles.Names(context.Document));

        var selected = LinkStorage.SelectedLinkIds(context.Document,
            context.UiDocument.Selection.GetElementIds());
        // The window is given the links behind the current selection so it can start with them
        // marked.
        var window = new ManageLinksWindow(link!, UserSettings.Load(), selected);
        window.ShowDialog();
        // Navigation runs after the window closes, so it can change the active view and the
        // selection.
        if (window.GoToLinkId is not null)
        {
            var view = host.ViewOf(window.GoToLinkId);
            // The view, its table on a sheet and its note are each shown if present; when more
            // than one exists, the last one selected is what stays selected.
            if (view is not null) context.UiDocument.ActiveView = view;

            var onSheet = host.TableOnSheet(window.GoToLinkId);
            if (onSheet.Count > 0)
            {
                /* Select and frame the table drawn on its sheet. */
                context.UiDocument.Selection.SetElementIds(onSheet);
                context.UiDocument.ShowElements(onSheet);
            }

            var noteHere = host.NoteOf(window.GoToLinkId);
            if (noteHere is not null)
            {
                context.UiDocument.Selection.SetElementIds(new List<ElementId> { noteHere.Id });
                context.UiDocument.ShowElements(noteHere.Id);
            }
        }
        return Result.Succeeded;
    }

    /* A model opened read-only: the window still shows its links and paths and can
       close, but every change to the model is refused here instead of failing part way. */
    private sealed class ReadOnlyHost : ILinkHost
    {
        /// <summary>
        /// Reads pass through to the wrapped host; every change returns a problem result instead of
        /// touching the model.
        /// </summary>
        private readonly ILinkHost _inner;
        public ReadOnlyHost(ILinkHost inner) => _inner = inner;

        public string HostName => _inner.HostName;
        public IntPtr OwnerWindow => _inner.OwnerWindow;
        public string DocumentPath => _inner.DocumentPath;

        public IReadOnlyList<LinkRecord> ReadLinks() => _inner.ReadLinks();

        public HostResult Reload(IReadOnlyList<string> linkIds) => Refused();
        public HostResult Relink(string linkId, string newPath, ScheduleLink.Ui.Links.LinkOptions options) => Refused();
        public HostResult RelinkWordNotes(string linkId, string newPath, ScheduleLink.Ui.Links.WordNotesOptions options) => Refused();
        public HostResult Unlink(IReadOnlyList<string> linkIds) => Refused();

        private static HostResult Refused()
        {
            var result = new HostResult();
            result.Problem("This model is open read-only, so nothing was changed.");
            return result;
        }
    }
}
