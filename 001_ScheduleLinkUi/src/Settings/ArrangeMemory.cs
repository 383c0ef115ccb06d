using System;
using ScheduleLink.Core.Layout;

namespace ScheduleLink.Ui.Settings;

/// <summary>
/// Remembers the gap and border that someone used in the Arrange on Sheet dialog, so the
/// next dialog opens on what they used last time.
/// </summary>
public static class ArrangeMemory
{
    /// <summary>
    /// Copies the gap and border into settings, and says whether anything actually changed
    /// so the caller knows to write the file.
    ///
    /// Only a value that differs is written, so a dialog closed without changes leaves the
    /// settings as they were.
    /// </summary>
    public static bool Remember(UserSettings settings, ArrangePreview preview)
    {
        if (settings == null) throw new ArgumentNullException(nameof(settings));
        if (preview is null) throw new ArgumentNullException(nameof(preview));

        bool changed = false;

        // Compared exactly, so a gap that is already stored leaves changed false and the file need
        // not be written again.
        if (settings.ArrangeGapInches != preview.Gap)
        {
            settings.ArrangeGapInches = preview.Gap;
            changed = true;
        }

        // Checked separately from the gap so that either value alone changing still reports a
        // change.
        if (settings.ArrangeBorderInches != preview.BorderOffset)
        {
            settings.ArrangeBorderInches = preview.BorderOffset;
            changed = true;
        }

        return changed;
    }
}
