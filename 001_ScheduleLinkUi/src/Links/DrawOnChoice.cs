namespace ScheduleLink.Ui.Links
{
    /// <summary>
    /// Where 'Import a drawing layer' is about to draw, and what may be pre-selected in it. Pure so it is
    /// tested without a Revit document.
    /// </summary>
    /// <remarks>
    /// With no sheet open there is nowhere on a sheet to draw, so 'a sheet' is not a real choice then.
    /// This is only the choice of sheet against drafting view.
    /// </remarks>
    public sealed class DrawOnChoice
    {
        public const string Label = "Draw on";

        public const string SheetText = "This sheet";

        public const string ViewText = "A drafting view";

        public const string NoSheetHint = "Open a sheet first to draw on it or to place the view.";

        /// <param name="activeIsSheet">Whether the active view is a sheet, i.e. whether there IS one to draw on.</param>
        /// <param name="rememberedSheet">The remembered choice.</param>
        public static DrawOnChoice For(bool activeIsSheet, bool rememberedSheet)
        {
            // The remembered choice is used only when a sheet is actually open; otherwise the
            // drafting view is pre-selected.
            return new DrawOnChoice(activeIsSheet,
                // 'This sheet' only when both are true now.
                activeIsSheet && rememberedSheet ? DrawTarget.Sheet : DrawTarget.DraftingView);
        }

        private DrawOnChoice(bool sheetAvailable, DrawTarget initial)
        {
            SheetAvailable = sheetAvailable;
            Initial = initial;
        }

        /// <summary>
        /// Whether there is a sheet to draw on at all. When not, the layer is drawn on the drafting view.
        /// </summary>
        public bool SheetAvailable { get; }

        /// <summary>Which of the two is pre-selected. Never <c>Sheet</c> when <see cref="SheetAvailable"/> is false.</summary>
        public DrawTarget Initial { get; }

        /// <summary>The hint shown when there is no sheet to draw on; null when there is one.</summary>
        public string? Hint
        {
            get { return SheetAvailable ? null : NoSheetHint; }
        }

        /// <summary>
        /// Which of the two the layer will be drawn on. Only the drafting view when there is no sheet to
        /// draw on.
        /// </summary>
        public DrawTarget Confirmed(bool sheetPicked)
        {
            // Picking the sheet is overridden to the drafting view when no sheet is available.
            return SheetAvailable && sheetPicked ? DrawTarget.Sheet : DrawTarget.DraftingView;
        }

        /// <summary>
        /// The value to remember for next time, or <c>null</c> when the choice was not a real one and so
        /// must not be remembered either.
        /// </summary>
        public bool? ToRemember(bool sheetPicked)
        {
            // With no sheet available there was only one option, so nothing is stored and the
            // earlier preference survives.
            return SheetAvailable ? sheetPicked : null;
        }

        /// <summary>
        /// Whether the 'Place view' box applies at all: only when the drafting view is the target.
        /// </summary>
        public static bool PlaceBoxApplies(DrawTarget target)
        {
            return target == DrawTarget.DraftingView;
        }

    }
}
