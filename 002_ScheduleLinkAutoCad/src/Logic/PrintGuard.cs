// PrintGuard.cs - pure choice behind the print/publish guard.
using System.Collections.Generic;
using System.Linq;
using ScheduleLink.Ui.Hosting;

namespace ScheduleLink.AutoCad.Logic
{
    /// <summary>Option keywords and texts, and the choice the guard makes.</summary>
    public static class PrintGuard
    {
        public const string ContinueId = "Continue";
        public const string ReloadId = "Reload";
        public const string StopId = "Stop";

        public static string ContinueText(string verb)
        {
            return "Continue " + verb;
        }

        public static string ReloadText(string verb)
        {
            return "Stop " + verb + " and reload the changed ones now";
        }

        public static string StopText(string verb)
        {
            return "Stop " + verb;
        }

        /// <summary>
        /// Allow wins over everything else, so a later answer or our own restart never triggers a
        /// prompt even under a script.
        /// </summary>
        public static PrintGuardAction Decide(int outOfDate, bool alreadyAnswered,
            bool restartedByUs, bool dashForm, bool scriptRunning)
        {
            if (outOfDate <= 0 || alreadyAnswered || restartedByUs)
                return PrintGuardAction.Allow;
            // A form or script cannot answer a prompt, so these only warn instead of stopping.
            if (dashForm || scriptRunning)
                return PrintGuardAction.WarnOnly;
            return PrintGuardAction.StopAndAsk;
        }

        /// <summary>
        /// Tests the script bit of CMDACTIVE; other active-command bits are ignored.
        /// </summary>
        public static bool ScriptRunning(int cmdActive)
        {
            const int CmdScript = 4;
            return (cmdActive & CmdScript) != 0;
        }
    }

    /// <summary>
    /// One answer per print and publish command for each problem set.
    /// </summary>
    public sealed class PromptMemory
    {
        /// <summary>
        /// A print is questioned only when the set of problems differs from
        /// the one already answered.
        /// </summary>
        /// <remarks>
        ///     Refusing every print would make a drawing with a standing
        /// problem unprintable for as long as the problem stands, and asking
        /// the same the next time teaches nothing.  One answer is enough: the
        /// signature covers every problem by what it is and where, so fixing
        /// one and leaving another rightly asks again.
        /// </remarks>
        public static string Signature(IEnumerable<LinkCheck> problems)
        {
            // Sorted so the same problems in any order give the same signature; an empty set gives
            // an empty string.
            return string.Join("\n", problems
                .Select(p => p.Record.Id + "|" + p.State + "|" + p.ResolvedPath)
                .OrderBy(s => s, System.StringComparer.Ordinal));
        }

        public bool AlreadyAnswered(string drawingKey, string signature)
        {
            string held;
            // Keys compare without case, so drawing names differing only in case share one answer.
            return _answered.TryGetValue(drawingKey, out held)
                && held == signature;
        }

        public void Remember(string drawingKey, string signature)
        {
            _answered[drawingKey] = signature;
        }

        /// <summary>
        /// Drops the memory for a drawing, so that the next print of it is
        /// asked about afresh.
        /// </summary>
        /// <remarks>
        /// A drawing's key is its name, and an unsaved drawing is called
        /// Drawing1 while one has no saved copy - so a drawing closed
        /// without ever being saved hands its name to a new one, and the
        /// answer it left behind would be answering on that drawing's
        /// behalf.  Forgetting the drawing on close keeps that answer from
        /// reaching a later one.
        /// </remarks>
        public void Forget(string drawingKey)
        {
            _answered.Remove(drawingKey);
        }

        readonly Dictionary<string, string> _answered =
            new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
    }
}
