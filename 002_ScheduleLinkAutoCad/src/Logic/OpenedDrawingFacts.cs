using System.Collections.Generic;

namespace ScheduleLink.AutoCad.Logic
{
    /// <summary>
    /// Facts about a drawing just opened that decide whether its links are checked,
    /// worked out here so it can be tested without AutoCAD.
    /// </summary>
    public sealed class OpenedDrawingFacts
    {
        /// <summary>False when there is no user interface to ask in.</summary>
        public bool HasUserInterface { get; set; } = true;

        /// <summary>False while a drawing is still untitled.</summary>
        public bool IsNamed { get; set; } = true;

        public bool IsReadOnly { get; set; }
        public bool ScriptRunning { get; set; }
    }

    public static class OpenCheckPolicy
    {
        /// <summary>
        /// Reasons are checked in this order and only the first is returned; null means the check
        /// goes ahead.
        /// </summary>
        public static string SkipReason(OpenedDrawingFacts facts)
        {
            if (!facts.HasUserInterface) return "no user interface";
            if (!facts.IsNamed) return "new drawing";
            if (facts.IsReadOnly) return "read-only";
            if (facts.ScriptRunning) return "a script is running";
            return null;
        }

        /// <summary>
        /// The message offering to reload the changed schedules.
        /// </summary>
        public static string OfferText(string drawingName, IReadOnlyList<string> changedNames, int missing)
        {
            var text = changedNames.Count == 1
                ? $"1 linked schedule in {drawingName} has changed in Excel or Word since it was drawn:"
                : $"{changedNames.Count} linked schedules in {drawingName} have changed in Excel or Word since they were drawn:";

            var shown = 0;
            foreach (var n in changedNames)
            {
                // At most eight names are listed; the ninth adds "...and N more" in place of the
                // rest, so twelve names show eight and "...and 4 more".
                if (shown++ == 8)
                {
                    text += "\n  ...and " + (changedNames.Count - 8) + " more";
                    break;
                }
                text += "\n  " + n;
            }

            if (missing > 0)
                text += "\n\n" + (missing == 1 ? "1 linked file was" : missing + " linked files were") + " not found (see SCHEDMANAGE).";

            // The question is asked only when something changed, so a message about missing files
            // alone is just a notice.
            if (changedNames.Count > 0)
                text += "\n\nReload the changed schedules now?";

            return text;
        }
    }
}
