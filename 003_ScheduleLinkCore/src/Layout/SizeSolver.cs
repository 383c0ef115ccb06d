using System;
using System.Collections.Generic;
using System.Linq;

namespace ScheduleLink.Core.Layout
{
    // Finds track sizes that satisfy requirements the way a layout engine's flexible tracks do: each
    // requirement is the size its rows or columns need to occupy, and the deficit a lack of room leaves
    // is shared between the tracks the requirement covers, in proportion to their size.
    internal static class SizeSolver
    {
        public readonly struct Requirement
        {
            public Requirement(int first, int last, double size)
            {
                First = first;
                Last = last;
                Size = size;
            }

            // Inclusive track indices, 0-based.
            public int First { get; }
            public int Last { get; }
            public double Size { get; }
        }

        /// <summary>
        /// Sizes are grown in place and never shrunk, except that negatives are raised to 0 at the
        /// end. Every requirement index must lie inside the array.
        /// </summary>
        public static void Solve(double[] sizes, IEnumerable<Requirement> requirements)
        {
            // The narrowest spans first, so a small requirement is not consumed by a wide one that also
            // happens to cover it.
            foreach (var requirement in requirements.OrderBy(r => r.Last - r.First).ThenBy(r => r.First))
            {
                var have = 0d;
                for (var index = requirement.First; index <= requirement.Last; index++)
                {
                    have += sizes[index];
                }

                var deficit = requirement.Size - have;
                // A requirement already met, within float noise, leaves its tracks untouched.
                if (deficit <= 1e-9)
                {
                    continue;
                }

                var span = requirement.Last - requirement.First + 1;
                for (var index = requirement.First; index <= requirement.Last; index++)
                {
                    // The deficit is shared in proportion to current size. Example: sizes 1 and 3
                    // with a requirement of 8 give a deficit of 4, so the tracks become 2 and 6.
                    // When every track is zero, the deficit is split evenly.
                    var share = have > 0 ? sizes[index] / have : 1d / span;
                    sizes[index] += deficit * share;
                }
            }

            for (var index = 0; index < sizes.Length; index++)
            {
                sizes[index] = Math.Max(0, sizes[index]);
            }
        }
    }
}
