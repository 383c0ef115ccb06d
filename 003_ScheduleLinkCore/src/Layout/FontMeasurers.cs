/*
 * Gives average character widths of known fonts relative to a base of 1.0, and builds text
 * measurers scaled by them.
 */
using System;
using System.Collections.Generic;

namespace ScheduleLink.Core.Layout
{
    /// <summary>Factories for production text measurers that match common components.</summary>
    public static class FontMeasurers
    {
        public const string DefaultFont = "Arial Narrow";

        /// <summary>Relative average width of common fonts.</summary>
        public static double RelativeWidth(string fontName)
        {
            double relative;
            // A null, blank or unknown name gets 1.05. The name is trimmed and matched
            // case-insensitively, so " arial " finds Arial's 1.00.
            return string.IsNullOrWhiteSpace(fontName) || !Relative.TryGetValue(fontName.Trim(), out relative)
                ? 1.05
                : relative;
        }

        public static ITextMeasurer For(string fontName, double widthFactor = 1d)
        {
            // A blank name builds a measurer with only the width factor. Any other name also
            // passes its relative width, so an unlisted name passes 1.05.
            return string.IsNullOrWhiteSpace(fontName)
                ? new ArialNarrowTextMeasurer(widthFactor)
                : new ArialNarrowTextMeasurer(widthFactor, RelativeWidth(fontName));
        }

        private static readonly Dictionary<string, double> Relative = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            ["Arial Narrow"] = 0.82,
            ["Arial"] = 1.00,
            ["Helvetica"] = 1.00,
            ["Segoe UI"] = 1.00,
            ["Calibri"] = 0.90,
            ["Tahoma"] = 1.00,
            ["Verdana"] = 1.20,
            ["Times New Roman"] = 0.92,
            ["Courier New"] = 1.10,
            ["Consolas"] = 1.10,
            ["Century Gothic"] = 1.15,
            ["Franklin Gothic Book"] = 0.95,
            ["Bahnschrift"] = 0.92
        };

    }
}
