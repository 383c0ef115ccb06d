using System.Collections.Generic;
using System.Linq;

namespace ScheduleLink.Revit.Logic
{
    /// <summary>
    /// How a transaction owned by this add-in answers the failures it accumulated. Warnings are
    /// removed and the work continues, and any other failure rolls the whole transaction back.
    /// The caller then reports one line and changes nothing.
    /// Kept apart from the Revit glue because it is the one decision in a failure path worth testing
    /// without a Revit host.
    /// </summary>
    public static class FailurePolicy
    {
        /// <summary>Cap on listed messages; a rebuild can fail on far more than are worth reading.</summary>
        public const int MaxListed = 5;

        public const string ReloadOutcome = "Reload did not change the drawing";
        public const string LinkOutcome = "Link did not change the model";
        public const string PlaceOutcome = "Place on Sheet did not change the sheet";
        public const string ArrangeOutcome = "Arrange on Sheet did not change the sheet";
        public const string UnlinkOutcome = "Unlink did not change the model";

        /// <summary>
        /// The clause saying that a direct edit was not put back after a rollback.
        /// </summary>
        public const string RestoreOutcome = "the direct edit was not put back";

        /// <summary>
        /// What a failure does to its transaction. Any kind that is neither none nor a warning is
        /// taken as a rollback.
        /// </summary>
        public static FailureAction Classify(FailureKind kind) => kind switch
        {
            FailureKind.None => FailureAction.Ignore,
            FailureKind.Warning => FailureAction.DeleteWarning,
            _ => FailureAction.RollBack,
        };

        /// <summary>Whether a transaction with these failures has to be undone.</summary>
        public static bool MustRollBack(IEnumerable<FailureKind> kinds) => kinds.Any(k => Classify(k) == FailureAction.RollBack);

        /// <summary>
        /// The single line shown when a command had to be undone altogether, naming what went wrong in
        /// the words Revit used. <paramref name="outcome"/> is the clause that differs per command, so
        /// each caller names it.
        /// </summary>
        public static string RolledBackMessage(string? name, string outcome, IEnumerable<string> errors)
        {
            // Messages are cleaned and de-duplicated in first-seen order. Blank ones are dropped.
            var listed = new List<string>();
            foreach (var raw in errors)
            {
                var message = Clean(raw);
                if (message.Length > 0 && !listed.Contains(message)) listed.Add(message);
            }

            string reason;
            if (listed.Count == 0)
            {
                reason = "an error it did not describe";
            }
            else
            {
                // Example: seven distinct messages list five, then "; and 2 more".
                reason = string.Join("; ", listed.Take(MaxListed));
                if (listed.Count > MaxListed) reason += $"; and {listed.Count - MaxListed} more";
            }

            // A blank name gives no prefix. Otherwise the name is trimmed and followed by ": ".
            var prefix = string.IsNullOrWhiteSpace(name) ? string.Empty : name.Trim() + ": ";
            var text = Capitalize(outcome) + " because Revit reported: " + reason;
            // Clean strips the trailing period from each message, so exactly one period ends the
            // sentence.
            if (!text.EndsWith(".", System.StringComparison.Ordinal)) text += ".";
            return prefix + text + " Nothing was changed.";
        }

        /// <summary>Joins a multi-line Revit message into one line, without a trailing period or stray whitespace.</summary>
        private static string Clean(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            // Example: "Line is too\r\nshort. " becomes "Line is too short".
            return string.Join(" ", text.Split(new[] { '\r', '\n', '\t', ' ' }, System.StringSplitOptions.RemoveEmptyEntries)).TrimEnd('.', ' ');
        }

        private static string Capitalize(string? text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
            // Only the first character is raised, so the rest of the outcome keeps its casing.
            return char.ToUpperInvariant(text[0]) + text[1..];
        }
    }
}
