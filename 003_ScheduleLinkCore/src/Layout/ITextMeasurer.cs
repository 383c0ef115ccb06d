namespace ScheduleLink.Core.Layout
{
    /// Measures a string at a given size, without drawing anything. This is the
    /// contract for answering \"how wide is this text?\" that the width expressions
    /// (SELF2-73) will call when a label is too long for a pinned slot.
    ///
    /// GDI (System.Drawing) is Windows-only, and this core targets
    /// net48;netstandard2.0 -- both of which the Mono Cecil gate
    /// (tools/check-core-dependencies.ps1) applies to the whole assembly, reference
    /// assemblies included. So the interface cannot refer to a System.Drawing type,
    /// and an implementation of it could not constructively live here. The Windows
    /// one is ScheduleLink.Addin.Layout.GdiTextMeasurer, which opens and disposes
    /// its own Graphics per call (the static-GDI non-goal).
    public interface ITextMeasurer
    {
        /// Width in points of <paramref name="text"/> set in Calibri (the
        /// workbook's body font) at the given height in points, measured as
        /// advance width (no trailing inset). May pad slightly rather than
        /// clip; narrower is the failure mode to refuse.
        double MeasureWidth(string text, double textHeight, bool bold);
    }
}
