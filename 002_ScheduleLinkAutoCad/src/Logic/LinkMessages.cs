/*
 * Builds the command-line prompts and status messages for placing and editing linked schedules.
 * PlacedAt turns block names into titles through BlockNames.Title and uses WhereOn to name the
 * space, so both read the same layout name.
 */
using System.Collections.Generic;

namespace ScheduleLink.AutoCad.Logic
{
    public static class LinkMessages
    {
        public const string SwitchedToPaper =
            "Schedule Link: switched to paper space to place the schedule on this layout, full size.";

        /// <summary>
        /// The current scale is trimmed and shown in angle brackets as the default; a null scale
        /// shows empty brackets.
        /// </summary>
        public static string ScalePrompt(string current)
            => "\nModel space scale, for example 1/4\" = 1'-0\" or 1:48 <" + (current ?? string.Empty).Trim() + ">: ";

        public const string EditAtPrompt = "\nClick a value in a linked schedule, or the notes under it: ";

        public const string NotAScale = "\nThat is not a scale. Type a ratio such as 1:48 or an architectural scale such as 1/4\" = 1'-0\".";

        /// <summary>
        /// Said when a click does not land on a column border.
        /// </summary>
        public const string NotAColumnBorder =
            "That is not a column border of a linked schedule. Select one of the vertical lines between two columns, or press Esc to stop.";

        public static string PlacedAt(IReadOnlyList<string> blockNames, string layout)
        {
            var titles = new List<string>();
            foreach (var name in blockNames ?? new string[0])
                titles.Add(BlockNames.Title(name));

            var where = WhereOn(layout);
            // One title reads as placed at the point clicked; several are joined with commas and
            // read as placed top to bottom from that point.
            return titles.Count == 1
                ? titles[0] + " placed " + where + " at the point you clicked."
                : string.Join(", ", titles) + " placed " + where + ", top to bottom from the point you clicked.";
        }

        public static string WhereOn(string layout)
        {
            var name = (layout ?? string.Empty).Trim();
            // An empty, blank or null layout, or "Model" in any letter case, counts as model
            // space; any other name is used trimmed.
            return name.Length == 0 || string.Equals(name, "Model", System.StringComparison.OrdinalIgnoreCase)
                ? "in model space"
                : "on " + name;
        }
    }
}
