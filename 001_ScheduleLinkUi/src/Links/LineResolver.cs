using System;
using System.Collections.Generic;
using System.Linq;
using ScheduleLink.Core.Excel;
using ScheduleLink.Ui.Drawing;

namespace ScheduleLink.Ui.Links
{
    /// <summary>
    /// Turns the line choices (the single-weight choice, the custom line style, the 'use its weight'
    /// choice and the per-role lines) into per-role result values: a line spec AND the weight for
    /// every role.
    ///
    /// Precedence:
    /// <list type="number">
    /// <item>per-role lines: each role's own spec, weight settled on its own fallback;</item>
    /// <item>use its weight (<c>UseStyleWeight</c>): the chosen style on every role, at the style's
    ///   own weight;</item>
    /// <item>flatten, or a chosen style: the chosen style at the chosen weight;</item>
    /// <item>otherwise (the default): the Excel border weight, so 1.5/3.0/4.5 stay
    ///   distinct - the software's own style at the Excel weight (<c>PenWeights.For</c>).</item>
    /// </list>
    /// </summary>
    public static class LineResolver
    {
        public static LineSpec Resolve(LinkOptions options, LineRole role, BorderWeight excel)
        {
            // Per-role lines take precedence over every other setting.
            if (options.PerRoleLines) return Settle(options.RoleLine(role), options.LineWeight);
            // The style's own weight applies only when a custom style is chosen; on the default
            // style this falls through to the rules below.
            if (options.UseStyleWeight && !options.IsDefaultLineStyle)
                // No weight at all = the style's own width, without a weight step sitting on top.
                return new LineSpec(options.LineStyle, 0);
            if (options.FlattenWeights || !options.IsDefaultLineStyle)
                return new LineSpec(options.LineStyle, options.LineWeight);
            // The default style uses a weight derived from the Excel border through
            // PenWeights.For.
            return new LineSpec(String.Empty, PenWeights.For(excel, options.LineWeight));
        }

        /// <summary>
        /// A per-role spec with weight 0 falls back to the shared weight rule - resolved
        /// on the result rather than inside <see cref="LinkOptions.RoleLine"/>, so the
        /// options stay a faithful RECORD of what was chosen.
        /// </summary>
        static LineSpec Settle(LineSpec spec, int fallbackWeight)
        {
            // Only a default-style spec with no weight takes the shared weight; a custom style
            // with weight 0 keeps 0, which means that style's own weight.
            if (spec.IsDefaultStyle && spec.Weight == 0) return spec.WithWeight(fallbackWeight);
            return spec;
        }
    }

    /// <summary>
    /// Reconciles a remembered or default look with the drawing it lands in:
    /// a line style that the destination does not have falls back to the Schedule Link
    /// default WITH a note, and a font that is not installed on this computer falls back to
    /// the default font with a note.
    /// </summary>
    /// <remarks>
    /// Styles are matched case-INSENSITIVELY here, while the default sentinel is ordinal
    /// (<see cref="LineSpec"/>).
    /// </remarks>
    public static class StyleFallback
    {
        /// <summary>
        /// The same reconciliation for the chosen style and each per-role spec: a style that is not
        /// there is cleared to the default style (the note names it); a per-role spec keeps its own
        /// weight, or takes the shared line weight when it had none.
        /// </summary>
        public static LinkOptions ApplyLineStyles(LinkOptions options, IReadOnlyCollection<string> available,
            string noun, out IReadOnlyList<string> notes)
        {
            // The options are cloned so that the caller's options stay unchanged.
            var result = options.Clone();
            var found = new List<string>();
            Action<string, Action> check = (name, clear) =>
            {
                // An empty name is already the default and needs no check.
                if (name.Length == 0 || ContainsName(available, name)) return;
                found.Add("The " + noun + " \"" + name + "\" is not in this "
                    + (noun == "layer" ? "drawing" : "model") + "; the Schedule Link default is used.");
                clear();
            };
            check(result.LineStyle, () => { result.LineStyle = String.Empty; });
            foreach (var role in ScheduleLink.Ui.Links.LineRoleNames.All)
            {
                var spec = result.RoleLine(role);
                check(spec.Style, () =>
                    result.SetRoleLine(role, new LineSpec(String.Empty, spec.Weight == 0 ? result.LineWeight : spec.Weight)));
            }
            // The same missing style used by several roles produces a single note.
            notes = found.Distinct().ToList();
            return result;
        }

        /// <summary>The font that will actually be used: the chosen one when it is installed, otherwise the default font and a note.</summary>
        public static string ApplyFont(string fontName, Func<string, bool> isInstalled, string defaultFont, out string note)
        {
            note = null;
            if (String.IsNullOrWhiteSpace(fontName)) return defaultFont;
            // The default needs no install check and no note.
            if (String.Equals(fontName.Trim(), defaultFont, StringComparison.OrdinalIgnoreCase)) return defaultFont;
            string chosen = fontName.Trim();
            // The trimmed name is what gets checked and returned.
            if (isInstalled(chosen)) return chosen;
            note = "The font \"" + chosen + "\" is not installed on this computer; " + defaultFont + " is used.";
            return defaultFont;
        }

        private static bool ContainsName(IEnumerable<string> names, string name)
        {
            foreach (var candidate in names)
            {
                if (String.Equals(candidate, name, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}
