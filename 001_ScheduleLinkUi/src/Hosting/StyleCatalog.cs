namespace ScheduleLink.Ui.Hosting
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>
    /// Which styles the Optional automatic settings panel offers, per host: AutoCAD's layers and weights
    /// (ACAD_COLOR 1-7 and their millimetres) or the Revit line styles (hundredths of a millimetre and
    /// millimetres of model). EasyArrange's StyleCatalog is the model, with the positive weight codes
    /// here instead of its millimetres byte (settings-panel.md, per-host styles).
    /// </summary>
    public sealed class StyleCatalog
    {
        public StyleCatalog(bool isAutoCad, IReadOnlyList<string> lineStyles)
            : this(isAutoCad, lineStyles, lineStyles)
        {
        }

        /// <summary>Shown styles and every style: the curve nouns need both (see the EasyArrange catalog).</summary>
        public StyleCatalog(bool isAutoCad, IReadOnlyList<string> lineStyles, IReadOnlyList<string> allStyles)
        {
            this.IsAutoCad = isAutoCad;
            this.LineStyles = lineStyles;
            // A null full list falls back to the shown styles, the same as the two-argument
            // constructor.
            this.AllStyles = allStyles ?? lineStyles;
        }

        /// <summary>The names curve parts name, every style (EasyArrange StyleCatalog.AllStyles).</summary>
        public IReadOnlyList<string> AllStyles { get; }

        /// <summary>True in AutoCAD: layers for the line style, mm for the weight codes 1 to 5.</summary>
        public bool IsAutoCad { get; }

        /// <summary>The styles the style box offers, first entry selected (EasyArrange settings-panel.md).</summary>
        public IReadOnlyList<string> LineStyles { get; }

        /// <summary>The style box's label: "Line style" or "Layer for the lines".</summary>
        public string LineStyleLabel => this.IsAutoCad ? "Layer for the lines" : "Line style";

        /// <summary>The noun in settings lines: "line style" or "layer".</summary>
        public string LineStyleNoun => this.IsAutoCad ? "layer" : "line style";

        /// <summary>The first box entry: a line style is built, a layer exists already (EasyArrange settings-panel.md).</summary>
        public string DefaultStyleText => "Schedule Link default";

        /// <summary>The first weight-combobox entry (settings-panel.md, EasyArrange StyleWeightText).</summary>
        public string StyleWeightText => this.IsAutoCad ? "ByLayer (the layer's lineweight)" : "Use the line style's weight";

        /// <summary>A weight line's words: the style's own weight, or the code in the host's units.</summary>
        public string WeightText(int weight)
            => weight <= 0 ? this.StyleWeightText
                : !this.IsAutoCad ? weight.ToString(CultureInfo.InvariantCulture)
                : (AutoCadHundredthsMm[Math.Max(1, Math.Min(5, weight)) - 1] / 100.0).ToString(
                    "0.00", CultureInfo.InvariantCulture) + " mm";

        /// <summary>The sheet's noun in the host's terms: a sheet in Revit, a layout in AutoCAD (EasyArrange StyleCatalog).</summary>
        public string SheetWord => this.IsAutoCad ? "layout" : "sheet";

        /// <summary>The placement check's label and what the settings line reports (nextphase-autocad.md).</summary>
        public string PlaceOnSheetLabel => this.IsAutoCad
            ? "Check new schedules on the current layout before they are placed"
            : "Check new schedules on the active sheet before they are placed";

        /// <summary>Whether the link window offers lines per role; both hosts do, as the settings page does.</summary>
        public bool OffersRoleLines => true;

        /// <summary>AutoCAD's lineweights for the weight codes 1 to 5: millimetres x 100.</summary>
        public static readonly int[] AutoCadHundredthsMm = { 18, 25, 35, 50, 70 };

        /// <summary>
        /// The default is Revit wording with no styles.
        /// </summary>
        public static StyleCatalog Default { get; } = new StyleCatalog(false, System.Array.Empty<string>());

        /// <summary>The open document's styles, for the AddIn's panel.</summary>
        public static StyleCatalog Current { get; set; } = Default;
    }
}
