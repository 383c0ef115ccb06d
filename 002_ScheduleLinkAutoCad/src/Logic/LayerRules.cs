/*
 * Turns the frozen, off and locked state of a layer into messages for the caller to show. The
 * layer name defaults to the fixed schedule layer, and a layer with none of the three states
 * yields an empty list.
 */
using System.Collections.Generic;

namespace ScheduleLink.AutoCad.Logic
{
    public static class LayerRules
    {
        public const string Name = "G-ANNO-SCHD";

        /// <summary>
        /// AutoCAD colour index of the layer when it is created: green (3).
        /// </summary>
        public const short NewLayerColorIndex = 3;

        public static IReadOnlyList<string> Warnings(bool frozen, bool off, bool locked)
            => Warnings(frozen, off, locked, Name);

        public static IReadOnlyList<string> Warnings(bool frozen, bool off, bool locked, string layer)
        {
            var warnings = new List<string>();
            if (frozen)
                warnings.Add($"Layer {layer} is frozen, so the schedule is not visible. Thaw it to see the schedule.");

            if (off)
                warnings.Add($"Layer {layer} is off, so the schedule is not visible. Turn it on to see the schedule.");

            // Unlike the other two messages, this one does not say the schedule is hidden; it says
            // the schedule still updates.
            if (locked)
                warnings.Add($"Layer {layer} is locked. The schedule still updates, but it cannot be moved or edited until the layer is unlocked.");

            return warnings;
        }
    }
}
