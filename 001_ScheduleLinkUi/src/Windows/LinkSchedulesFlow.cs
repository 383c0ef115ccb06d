using System;
using System.Collections.Generic;
using System.Linq;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Links;
using ScheduleLink.Ui.Settings;

namespace ScheduleLink.Ui.Windows;

/// <summary>The link plan a finished pass chose: one <see cref="LinkRequest"/>, or several.</summary>
public sealed class LinkSchedulesRequest
{
    internal LinkSchedulesRequest(IReadOnlyList<LinkRequest> items, bool checkOnSheet,
        bool drawOnSheet, IReadOnlyList<string> skipped, IReadOnlyList<string> paths)
    {
        Items = items;
        CheckOnSheet = checkOnSheet;
        DrawOnSheet = drawOnSheet;
        Skipped = skipped;
        Paths = paths;
    }

    /// <summary>What to link.</summary>
    public IReadOnlyList<LinkRequest> Items { get; }

    /// <summary>Whether the link is made on a sheet and draws or places there.</summary>
    public bool CheckOnSheet { get; }

    /// <summary>Whether the schedules are drawn on the sheet.</summary>
    public bool DrawOnSheet { get; }

    /// <summary>Files picked that were skipped.</summary>
    public IReadOnlyList<string> Skipped { get; }

    /// <summary>Every file the pass chose, each once.</summary>
    public IReadOnlyList<string> Paths { get; }
}

/// <summary>The whole pass: pick a file, set what to link, switch to several files if needed, then link.</summary>
public static class LinkSchedulesFlow
{
    /// <summary>
    /// Runs the pass. Returns what to link, or <c>null</c> if cancelled.
    /// No file or one file starts the window for one file; more start the one for many.
    /// </summary>
    public static LinkSchedulesRequest? Show(IntPtr owner, UserSettings settings,
        bool onSheet, bool revit, Func<System.Windows.Window, bool> showModal,
        IReadOnlyList<string>? start = null, LinkSchedulesRequest? before = null)
    {
        if (settings == null) throw new ArgumentNullException(nameof(settings));
        if (showModal == null) throw new ArgumentNullException(nameof(showModal));

        // The file can be chosen before the pass opens. Duplicates would become the same link twice.
        var chosen = (start ?? Array.Empty<string>())
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // Switching between the two windows keeps what was chosen and how it belongs on the sheet.
        bool? setting = before?.CheckOnSheet;
        // The draw choice is carried over only when revit is set; otherwise it starts unset and
        // the saved setting applies.
        bool? drawOnSheet = !revit || before == null ? null : before.DrawOnSheet;

        // One file from a single earlier link: its options are kept for the first window.
        string? after = null;
        // Kept options are copied so that editing them in the window leaves the earlier request
        // unchanged; they are used only for the first window shown.
        LinkOptions? kept = before != null && before.Items.Count == 1 && chosen.Count == 1
            ? before.Items[0].Options.Clone() : null;

        // Each pass shows one window and either returns or loops back after a switch, so the loop
        // ends only on a confirm or a cancel.
        while (true)
        {
            // When not revit, no draw choice is offered; a draw choice carried over from an
            // earlier switch wins over the saved setting.
            var where = revit ? DrawOnChoice.For(onSheet, drawOnSheet ?? settings.DrawOnSheet) : null;

            if (chosen.Count <= 1)
            {
                var options = kept;
                kept = null;
                // A sheet name handed back by the many-file window replaces any kept options with
                // fresh defaults that carry that name.
                if (after != null)
                {
                    options = settings.NewLinkOptions();
                    options.SheetName = after;
                }
                var window = new LinkWindow(owner, settings, onSheet, chosen.Count == 1 ? chosen[0] : null,
                    options, false, where, null, true, setting);
                bool confirmed = showModal(window);
                // A switch counts before the confirm result, so leaving for the other window never
                // ends the pass as a cancel.
                if (window.SwitchToMany != null)
                {
                    chosen = window.SwitchToMany.ToList();
                    setting = window.CheckChoice;
                    drawOnSheet = window.DrawOnSheetChoice;
                    after = null;
                    continue;
                }
                if (!confirmed || window.Request == null) return null;
                var request = window.Request;
                // The sheet flag is true only when onSheet is set and the link draws or places on
                // the sheet.
                return new LinkSchedulesRequest(new[] { request }, onSheet && (request.DrawOnSheet || request.PlaceOnSheet),
                    request.DrawOnSheet, Array.Empty<string>(), new[] { request.Path });
            }

            var batch = new LinkMultipleWindow(owner, settings, onSheet, where, chosen,
                linkSchedules: true, checkOnSheet: setting);
            bool ok = showModal(batch);
            if (batch.SwitchToOne.HasValue)
            {
                chosen = new List<string> { batch.SwitchToOne.Value.Item1 };
                after = batch.SwitchToOne.Value.Item2;
                setting = batch.CheckChoice;
                drawOnSheet = batch.DrawOnSheetChoice;
                continue;
            }
            if (!ok || batch.Request == null) return null;
            var r = batch.Request;
            // Several items can share one file, so paths are made unique, ignoring case, in the
            // same way as the starting list.
            return new LinkSchedulesRequest(r.Items, onSheet && (r.DrawOnSheet || r.PlaceOnSheet), r.DrawOnSheet, batch.Skipped,
                r.Items.Select(i => i.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToList());
        }
    }
}
