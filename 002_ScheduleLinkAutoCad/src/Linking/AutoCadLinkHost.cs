/*
 * Connects the shared link manager UI to AutoCAD by caching the document's schedule links, keyed
 * by id without regard to case, and passing requests to a LinkService for the same document.
 * ReadLinks fills the cache, and the other operations act only on cached ids whose blocks still
 * exist. Ids that fail this check become problem messages in the returned HostResult, and Guard
 * turns exceptions into logged problems.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ScheduleLink.AutoCad.Hosting;
using ScheduleLink.AutoCad.Storage;
using ScheduleLink.Ui.Diagnostics;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Links;
using ScheduleLink.Ui.Windows;

namespace ScheduleLink.AutoCad.Linking
{
    /// <summary>The AutoCAD side of the link manager.</summary>
    public sealed class AutoCadLinkHost : ILinkHost
    {
        private readonly LinkService _service;
        /// <summary>
        /// This is replaced on each ReadLinks call. Until the first read it is empty, so every id
        /// passed to the operations is reported missing.
        /// </summary>
        private Dictionary<string, BlockLink> _links =
            new Dictionary<string, BlockLink>(StringComparer.OrdinalIgnoreCase);

        public AutoCadLinkHost(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            _service = new LinkService(doc);
        }

        public string HostName => AddinInfo.HostName;

        /// <summary>AutoCAD's main window.</summary>
        public IntPtr OwnerWindow => HostUi.MainHandle;

        public string DocumentPath => _service.DocPath;

        /// <summary>The live record for a link id, or null.</summary>
        public BlockLink LinkOf(string linkId) =>
            _links.TryGetValue(linkId, out var l) ? l : null;

        public IReadOnlyList<LinkRecord> ReadLinks()
        {
            // If ReadAll throws an exception the filter rejects, it leaves this method and the
            // previous cache stays as it was.
            try { _links = _service.ReadAll().ToDictionary(l => l.Id, StringComparer.OrdinalIgnoreCase); }
            catch (Exception ex) when (LinkService.IsAutoCadProblem(ex))
            {
                Log.Error("Read links", ex);
                // After a failed read the cache is empty, so the UI lists nothing and later
                // operations report ids as missing instead of acting on old records.
                _links = new Dictionary<string, BlockLink>(StringComparer.OrdinalIgnoreCase);
            }
            return _links.Values.Select(l => l.ToRecord()).ToList();
        }

        public HostResult Reload(IReadOnlyList<string> linkIds) => Guard("Reload", () =>
        {
            using (WaitCursor.Show())
                return _service.Reload(Find(linkIds, out var missing)).With(missing);
        });

        public HostResult Relink(string linkId, string newPath, LinkOptions options) => Guard("Relink", () =>
        {
            // Only this one id is looked up. If its block is gone, the service is not called and
            // the result holds only the missing-schedule message.
            var link = Find(new[] { linkId }, out var missing).FirstOrDefault();
            return link == null ? new HostResult().With(missing) : _service.Relink(link, newPath, options);
        });

        public HostResult RelinkWordNotes(string linkId, string newPath, WordNotesOptions options) => Guard("Relink", () =>
        {
            var link = Find(new[] { linkId }, out var missing).FirstOrDefault();
            return link == null ? new HostResult().With(missing) : _service.RelinkNotes(link, newPath, options);
        });

        public HostResult Unlink(IReadOnlyList<string> linkIds) => Guard("Unlink", () =>
            _service.Unlink(Find(linkIds, out var missing)).With(missing));

        private List<BlockLink> Find(IEnumerable<string> ids, out List<string> missing)
        {
            var found = new List<BlockLink>();
            missing = new List<string>();
            foreach (var id in ids)
            {
                // The block may have been erased since ReadLinks, so its ObjectId is checked again
                // here. For ids a and b where b was erased, found holds a and missing gets one
                // message. Each miss adds the same text.
                if (_links.TryGetValue(id, out var l) && l.BlockId.IsValid && !l.BlockId.IsErased) found.Add(l);
                else missing.Add("A schedule was deleted or changed since the list was read; check again.");
            }
            return found;
        }

        private static HostResult Guard(string action, Func<HostResult> run)
        {
            // Every exception type is caught, so the caller always gets a HostResult. For example,
            // a failure with message X during Unlink gives the problem "Unlink failed: X (details
            // in the log)".
            try { return run(); }
            catch (Exception ex)
            {
                Log.Error(action, ex);
                var result = new HostResult();
                result.Problem(action + " failed: " + ex.Message + " (details in the log)");
                return result;
            }
        }
    }

    internal static class HostResultExtensions
    {
        public static HostResult With(this HostResult result, IEnumerable<string> problems)
        {
            // Problems are appended in order, and the same instance is returned so the call can be
            // chained after a service call.
            foreach (var p in problems) result.Problem(p);
            return result;
        }
    }
}
