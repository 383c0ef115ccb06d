/*
 * Defines what a host application must supply to the link UI: its name, owner window and document
 * path. It must also read link records and reload, relink or unlink links by id, returning a
 * HostResult.
 */
namespace ScheduleLink.Ui.Hosting
{
using System.Collections.Generic;
using ScheduleLink.Ui.Links;
public enum ArrangeAreaMode
{
    Saved,
    Rectangle,
    Corners,
    Polyline
}

public interface ILinkHost
{
    string HostName { get; }

    System.IntPtr OwnerWindow { get; }

    string DocumentPath { get; }

    IReadOnlyList<LinkRecord> ReadLinks();

    HostResult Reload(IReadOnlyList<string> linkIds);

    HostResult Relink(string linkId, string newPath, LinkOptions options);

    HostResult RelinkWordNotes(
        string linkId, string newPath, WordNotesOptions options);

    HostResult Unlink(IReadOnlyList<string> linkIds);
}
}
