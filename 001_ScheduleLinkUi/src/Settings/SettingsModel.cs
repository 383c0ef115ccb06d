using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ScheduleLink.Ui.Drawing;
using ScheduleLink.Ui.Links;

namespace ScheduleLink.Ui.Settings;

/// <summary>
/// The values on the settings page, held as text so an edit in progress is not yet a number.
/// This is what lets Save refuse a value while the box is still empty or still being typed
/// into, and what lets Defaults and the resets fill the boxes without touching the
/// settings file until somebody says Save.
/// </summary>
public sealed class SettingsModel
{
    /// <summary>
    /// These defaults must match the fallbacks UserSettings uses when a key is absent, or IsDefault
    /// and the saved values would disagree.
    /// </summary>
    public const int DefaultLineWeight = 1;
    public const int DefaultColumnWidthPercent = 100;
    public const double DefaultGapInches = 0.5;
    public const double MaxGapInches = 12.0;

    /// <summary>
    /// Set by ResetToDefaults and used once by the next successful ApplyTo, because the reminder
    /// list is not shown on the page.
    /// </summary>
    bool _resetReminders;

    public string LineStyle { get; set; } = string.Empty;

    /// <summary>
    /// Zero stands for "use the style's own weight"; 1 to 5 is an explicit weight.
    /// </summary>
    public int LineWeight { get; set; } = DefaultLineWeight;

    public bool KeepExcelWeights { get; set; }

    /// <summary>
    /// When on, each line role can be given its own line, and no longer follows the table border.
    /// </summary>
    public bool PerRoleLines { get; set; }

    public string FontName { get; set; } = string.Empty;

    public string ColumnWidthText { get; set; } = DefaultColumnWidthPercent.ToString(CultureInfo.InvariantCulture);

    public bool PlaceOnSheet { get; set; } = true;

    public string StackGapText { get; set; } = Inches.Format(DefaultGapInches);
    public string ArrangeGapText { get; set; } = Inches.Format(DefaultGapInches);
    public string ArrangeBorderText { get; set; } = Inches.Format(0.25);

    public bool ArrangeFromTopRight { get; set; }

    /// <summary>The width of a Word note, in inches.</summary>
    public string WordNotesWidthText { get; set; } = Inches.Format(6.0);

    public bool WordNotesIncludeAbove { get; set; }

    public bool WarnBeforePrintExport { get; set; } = true;

    public HashSet<string> HiddenRibbonTools { get; private set; } = new(StringComparer.Ordinal);

    readonly Dictionary<LineRole, LineSpec> _roleLines = new Dictionary<LineRole, LineSpec>();

    /// <summary>
    /// Fills the page from the saved settings, every property the model has.
    /// </summary>
    public static SettingsModel From(UserSettings settings)
    {
        if (settings == null) throw new ArgumentNullException(nameof(settings));

        var model = new SettingsModel
        {
            LineStyle = settings.LineStyle,
            LineWeight = settings.UseStyleWeight ? 0 : settings.LineWeight,
            KeepExcelWeights = !settings.FlattenWeights,
            PerRoleLines = settings.PerRoleLines,
            FontName = settings.FontName,

            ColumnWidthText = settings.ColumnWidthPercent.ToString(CultureInfo.InvariantCulture),

            PlaceOnSheet = settings.PlaceOnSheet,
            StackGapText = Inches.Format(settings.StackGapInches),

            ArrangeFromTopRight = settings.ArrangeFromTopRight,

            ArrangeGapText = Inches.Format(settings.ArrangeGapInches),
            ArrangeBorderText = Inches.Format(settings.ArrangeBorderInches),

            WordNotesWidthText = Inches.Format(settings.WordNotesWidthInches),
            WordNotesIncludeAbove = settings.WordNotesIncludeAbove,

            WarnBeforePrintExport = settings.WarnBeforePrintExport,
            HiddenRibbonTools = settings.HiddenRibbonTools,
        };

        foreach (var role in LineRoleNames.All)
        {
            var spec = settings.RoleLine(role);

            // Only saved overrides are copied; roles with no override fall back to the default
            // through RoleLine.
            if (spec != null) model.SetRoleLine(role, spec);
        }

        return model;
    }

    public LineSpec RoleLine(LineRole role) => _roleLines.TryGetValue(role, out var spec) ? spec : DefaultRoleLine(role);

    public void SetRoleLine(LineRole role, LineSpec spec) => _roleLines[role] = spec ?? throw new ArgumentNullException(nameof(spec));

    /// <summary>
    /// A new LinkOptions gives the defaults for each role, so the page and the link code share one
    /// source for them.
    /// </summary>
    public static LineSpec DefaultRoleLine(LineRole role) => new LinkOptions().RoleLine(role);

    public static SettingsModel Defaults() => new SettingsModel();

    /// <summary>
    /// Back to the factory figures. Does NOT save - the dialog keeps Save as the one place a
    /// file is written, so a half-clicked reset can still be cancelled. The missing-file
    /// reminders are brought back on the next save as well.
    /// </summary>
    public void ResetToDefaults()
    {
        var d = Defaults();

        LineStyle = d.LineStyle;
        LineWeight = d.LineWeight;
        KeepExcelWeights = d.KeepExcelWeights;
        PerRoleLines = d.PerRoleLines;
        FontName = d.FontName;
        ColumnWidthText = d.ColumnWidthText;

        PlaceOnSheet = d.PlaceOnSheet;
        StackGapText = d.StackGapText;

        ArrangeFromTopRight = d.ArrangeFromTopRight;

        ArrangeGapText = d.ArrangeGapText;
        ArrangeBorderText = d.ArrangeBorderText;

        WordNotesWidthText = d.WordNotesWidthText;
        WordNotesIncludeAbove = d.WordNotesIncludeAbove;

        WarnBeforePrintExport = d.WarnBeforePrintExport;
        // Cleared in place; when the set came from From, it is a separate parsed copy, not the
        // settings' own.
        HiddenRibbonTools.Clear();

        _roleLines.Clear();
        _resetReminders = true;
    }

    /// <summary>
    /// Keyed by the control that failed. Empty when everything is acceptable.
    ///
    /// The ranges are the same ones UserSettings clamps to when it reads a file back.
    /// </summary>
    public IReadOnlyDictionary<string, string> Validate()
    {
        var errors = new Dictionary<string, string>(StringComparer.Ordinal);

        if (!TryColumnWidth(out _))
        {
            // With a default of 100 this gives 50 to 300, the same range UserSettings clamps
            // ColumnWidthPercent to.
            errors["ColumnWidth"] = "Column width must be a whole number from " + DefaultColumnWidthPercent / 2
                + " to " + DefaultColumnWidthPercent * 3 + " percent.";
        }

        if (!TryGap(StackGapText, out _))
            errors["StackGap"] = "The gap between stacked schedules must be 0 to " + MaxGapInches + " inches (for example 0.5 or 1/2).";

        if (!TryGap(ArrangeGapText, out _))
            errors["ArrangeGap"] = "The gap between arranged schedules must be 0 to " + MaxGapInches + " inches (for example 0.5 or 1/2).";

        if (!TryGap(ArrangeBorderText, out _))
            errors["ArrangeBorder"] = "The border offset must be 0 to " + MaxGapInches + " inches (for example 0.25 or 1/4).";

        if (!TryWordNotesWidth(out _))
        {
            errors["WordNotesWidth"] = "The width of Word notes must be " + Inches.Format(1.0) + " to " + Inches.Format(48.0) + " inches.";
        }

        // Zero is allowed here and means the style's own weight, although the message lists 1 to 5
        // first.
        if (LineWeight < 0 || LineWeight > 5)
            errors["LineWeight"] = "Line weight must be 1 to 5, or the style's own weight.";

        return errors;
    }

    /// <summary>
    /// Writes the page into the settings. Refuses - and writes nothing - when there is
    /// anything wrong with it.
    /// </summary>
    public bool ApplyTo(UserSettings settings)
    {
        if (settings == null) throw new ArgumentNullException(nameof(settings));

        // Checked before anything else, so a rejected page leaves the settings, including the
        // reminder list, untouched.
        if (Validate().Count > 0) return false;

        // The reminder choices are not on the page, so a reset has to clear them here.
        if (_resetReminders) MissingFileReminders.Clear(settings);
        // Cleared only after validation passes, so a refused Save still clears the reminders on
        // the next successful one.
        _resetReminders = false;

        // The results are ignored because Validate has already checked that each parse succeeds.
        TryColumnWidth(out var columnWidth);
        TryGap(StackGapText, out var stackGap);
        TryGap(ArrangeGapText, out var arrangeGap);
        TryGap(ArrangeBorderText, out var arrangeBorder);
        TryWordNotesWidth(out var noteWidth);

        if (!string.Equals(settings.LineStyle, LineStyle, StringComparison.Ordinal))
        {
            settings.LineStyle = LineStyle;
        }

        var wasStyleWeight = settings.UseStyleWeight;
        // A weight of 0 turns the style-weight flag on; any positive weight turns it off.
        if (wasStyleWeight != (LineWeight == 0)) settings.UseStyleWeight = LineWeight == 0;
        if (LineWeight > 0 && settings.LineWeight != LineWeight)
        {
            settings.LineWeight = LineWeight;
        }
        else if (LineWeight == 0 && !wasStyleWeight && settings.Get("lineWeight") == null)
        {
            settings.LineWeight = 1;
        }

        if (settings.FlattenWeights != !KeepExcelWeights) settings.FlattenWeights = !KeepExcelWeights;
        if (settings.PerRoleLines != PerRoleLines) settings.PerRoleLines = PerRoleLines;

        if (!string.Equals(settings.FontName, FontName ?? string.Empty, StringComparison.Ordinal))
        {
            settings.FontName = FontName ?? string.Empty;
        }

        if (settings.ColumnWidthPercent != columnWidth) settings.ColumnWidthPercent = columnWidth;
        if (settings.PlaceOnSheet != PlaceOnSheet) settings.PlaceOnSheet = PlaceOnSheet;
        if (settings.StackGapInches != stackGap) settings.StackGapInches = stackGap;
        if (settings.ArrangeFromTopRight != ArrangeFromTopRight) settings.ArrangeFromTopRight = ArrangeFromTopRight;

        if (settings.ArrangeGapInches != arrangeGap) settings.ArrangeGapInches = arrangeGap;
        if (settings.ArrangeBorderInches != arrangeBorder) settings.ArrangeBorderInches = arrangeBorder;

        if (settings.WordNotesWidthInches != noteWidth) settings.WordNotesWidthInches = noteWidth;
        if (settings.WordNotesIncludeAbove != WordNotesIncludeAbove) settings.WordNotesIncludeAbove = WordNotesIncludeAbove;

        if (settings.WarnBeforePrintExport != WarnBeforePrintExport) settings.WarnBeforePrintExport = WarnBeforePrintExport;
        // The set is compared rather than the text, so the same choices in a different order are
        // not rewritten.
        if (!settings.HiddenRibbonTools.SetEquals(HiddenRibbonTools)) settings.HiddenRibbonTools = HiddenRibbonTools;

        foreach (var role in LineRoleNames.All)
        {
            var spec = RoleLine(role);

            // A missing override counts as the default, so unchanged roles are skipped and nothing
            // is written.
            if (spec.Equals(settings.RoleLine(role) ?? DefaultRoleLine(role))) continue;

            // Written only when it differs from the default, so a file that never
            // customised this boundary stays exactly as it was.
            if (spec.Equals(DefaultRoleLine(role)))
                settings.Set("roleLine." + LineRoleNames.Key(role), null);
            else
                settings.SetRoleLine(role, spec);
        }

        return true;
    }

    public bool IsDefault
    {
        get
        {
            var d = Defaults();

            // Font names are compared without case here, while ApplyTo compares them ordinally.
            if (LineStyle != d.LineStyle || LineWeight != d.LineWeight || KeepExcelWeights != d.KeepExcelWeights
                || PerRoleLines != d.PerRoleLines || !string.Equals(FontName, d.FontName, StringComparison.OrdinalIgnoreCase)
                || PlaceOnSheet != d.PlaceOnSheet || ArrangeFromTopRight != d.ArrangeFromTopRight
                || WordNotesIncludeAbove != d.WordNotesIncludeAbove || WarnBeforePrintExport != d.WarnBeforePrintExport
                || HiddenRibbonTools.Count > 0) return false;

            if (!TryColumnWidth(out var width) || width != DefaultColumnWidthPercent) return false;
            // Compared as numbers, so "1/2" and "0.5" both count as the default.
            if (!TryGap(StackGapText, out var stack) || stack != 0.5) return false;
            if (!TryGap(ArrangeGapText, out var gap) || gap != 0.5) return false;
            if (!TryGap(ArrangeBorderText, out var border) || border != 0.25) return false;
            if (!TryWordNotesWidth(out var noteWidth) || noteWidth != 6.0) return false;

            foreach (var role in LineRoleNames.All)
            {
                if (!RoleLine(role).Equals(DefaultRoleLine(role))) return false;
            }

            return true;
        }
    }

    bool TryColumnWidth(out int percent)
    {
        return int.TryParse((ColumnWidthText ?? string.Empty).Trim().TrimEnd('%').Trim(),
                   NumberStyles.Integer, CultureInfo.InvariantCulture, out percent)
            && percent >= DefaultColumnWidthPercent / 2
            && percent <= DefaultColumnWidthPercent * 3;
    }

    static bool TryGap(string text, out double inches) =>
        Inches.TryParse(text, out inches) && inches >= 0 && inches <= MaxGapInches;

    bool TryWordNotesWidth(out double inches) =>
        Inches.TryParse(WordNotesWidthText, out inches)
        && inches >= 1
        && inches <= 48;
}
