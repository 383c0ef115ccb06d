/*
 * Holds the user's settings as an ordinal key-to-string map, and puts typed properties on top of
 * Get and Set that turn text into numbers, flags and sets. A reader never throws on bad text: a
 * missing, unparsable or out-of-range value reads as the property's fallback, and is not pulled to
 * the nearest limit. Parse and Format turn the map to and from sorted key=value lines, and Load
 * and Save move that text to and from the settings file. Load and Save log their I/O errors
 * instead of throwing, so Load returns empty settings and a failed Save changes nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ScheduleLink.Ui.Diagnostics;
using ScheduleLink.Ui.Drawing;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Links;

namespace ScheduleLink.Ui.Settings;

/// <summary>
/// The user's settings, kept as key=value lines in the settings file.
/// </summary>
public sealed class UserSettings
{
    /// <summary>
    /// The border fallback when arrangeBorderInches is missing or outside 0 to 12.
    /// </summary>
    public const double DefaultArrangeBorderInches = 0.25;

    public string LastFolder
    {
        get => Get("lastFolder");
        set => Set("lastFolder", value);
    }

    /// <summary>
    /// Range 1 to 5 with fallback 1, so a stored "0" or "9" reads as 1; whether the style's own
    /// weight is used is a separate key, useStyleWeight.
    /// </summary>
    public int LineWeight
    {
        get => GetInt("lineWeight", 1, 1, 5);
        set => Set("lineWeight", value.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Outside 50 to 300 reads as 100: a stored "40" gives 100, not 50.
    /// </summary>
    public int ColumnWidthPercent
    {
        get => GetInt("columnWidthPercent", 100, 50, 300);
        set => Set("columnWidthPercent", value.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Same rule as GetDouble, with range 0 to 12 and fallback 0.5.
    /// </summary>
    public double StackGapInches
    {
        get
        {
            var raw = Get("stackGapInches");

            return raw != null && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var gap)
                && gap >= 0 && gap <= 12
                ? gap
                : SettingsModel.DefaultGapInches;
        }
        // "R" round-trip formatting, so the double read back equals the one written.
        set => Set("stackGapInches", value.ToString("R", CultureInfo.InvariantCulture));
    }

    public bool PlaceOnSheet
    {
        // Defaults to true: only the exact text "false" turns it off.
        get => Get("placeOnSheet") != "false";
        set => Set("placeOnSheet", value ? "true" : "false");
    }

    /// <summary>
    /// Drawing on the sheet is the default; only an explicit "draftingView" turns it off.
    /// </summary>
    public bool DrawOnSheet
    {
        get => Get("drawOn") != "draftingView";
        set => Set("drawOn", value ? "sheet" : "draftingView");
    }

    public double ArrangeGapInches
    {
        get => GetDouble("arrangeGapInches", SettingsModel.DefaultGapInches, 0, 12);
        set => Set("arrangeGapInches", value.ToString("R", CultureInfo.InvariantCulture));
    }

    public double ArrangeBorderInches
    {
        get => GetDouble("arrangeBorderInches", DefaultArrangeBorderInches, 0, 12);
        set => Set("arrangeBorderInches", value.ToString("R", CultureInfo.InvariantCulture));
    }

    public bool ArrangeFromTopRight
    {
        // Case-sensitive: only "topRight" counts, and anything else, or nothing, means the
        // top-left corner.
        get => Get("arrangeCorner") == "topRight";
        set => Set("arrangeCorner", value ? "topRight" : "topLeft");
    }

    /// <summary>
    /// Whether Arrange on Sheet opens on the area saved on the sheet; only "true" turns it on.
    /// </summary>
    public bool ArrangeFromSavedArea => Get("arrangeFromSavedArea") == "true";

    /// <summary>
    /// The area choice Arrange on Sheet opens on; a missing or unknown name reads as Saved.
    /// </summary>
    public ArrangeAreaMode ArrangeAreaMode =>
        Enum.TryParse(Get("arrangeAreaMode"), out ArrangeAreaMode mode) ? mode : ArrangeAreaMode.Saved;

    public double WordNotesWidthInches
    {
        get => GetDouble("wordNotesWidthInches", 6.0, 1, 48);
        set => Set("wordNotesWidthInches", value.ToString("R", CultureInfo.InvariantCulture));
    }

    public bool WordNotesIncludeAbove
    {
        // Defaults to false: only the exact text "true" turns it on.
        get => Get("wordNotesIncludeAbove") == "true";
        set => Set("wordNotesIncludeAbove", value ? "true" : "false");
    }

    public bool WarnBeforePrintExport
    {
        get => Get("warnBeforePrintExport") != "false";
        set => Set("warnBeforePrintExport", value ? "true" : "false");
    }

    // Empty, not null, when nothing is saved; an empty value removes the key.
    public string LineStyle
    {
        get => Get("lineStyle") ?? string.Empty;
        set => Set("lineStyle", string.IsNullOrEmpty(value) ? null : value);
    }

    public bool UseStyleWeight
    {
        get => Get("useStyleWeight") == "true";
        set => Set("useStyleWeight", value ? "true" : "false");
    }

    public bool FlattenWeights
    {
        // On unless the value is exactly "false".
        get => Get("flattenWeights") != "false";
        set => Set("flattenWeights", value ? "true" : "false");
    }

    public bool PerRoleLines
    {
        get => Get("perRoleLines") == "true";
        set => Set("perRoleLines", value ? "true" : "false");
    }

    public string FontName
    {
        get => Get("fontName") ?? string.Empty;
        set => Set("fontName", string.IsNullOrEmpty(value) ? null : value);
    }

    /// <summary>
    /// An optional per-role line override, held under "roleLine.{role}". Null when none is saved.
    /// </summary>
    public LineSpec RoleLine(LineRole role)
    {
        // The key is "roleLine." plus the role's key from LineRoleNames.
        var raw = Get("roleLine." + LineRoleNames.Key(role));

        return raw == null ? null : LineSpec.Parse(raw, null);
    }

    public void SetRoleLine(LineRole role, LineSpec spec) =>
        Set("roleLine." + LineRoleNames.Key(role), spec.Serialize());

    /// <summary>
    /// Roles with no saved line are left as LinkOptions sets them, so an unsaved role follows the
    /// options' own default.
    /// </summary>
    public LinkOptions NewLinkOptions()
    {
        var options = new LinkOptions
        {
            LineWeight = LineWeight,
            ColumnWidthPercent = ColumnWidthPercent,
            LineStyle = LineStyle,
            UseStyleWeight = UseStyleWeight,
            FlattenWeights = FlattenWeights,
            PerRoleLines = PerRoleLines,
            FontName = FontName,
        };

        foreach (var role in LineRoleNames.All)
        {
            var spec = RoleLine(role);

            if (spec != null) options.SetRoleLine(role, spec);
        }

        return options;
    }

    /// <summary>
    /// Writes every plain value unconditionally. A role line is written only when the options hold
    /// one, so a role without one keeps whatever line was saved before.
    /// </summary>
    public void Remember(LinkOptions options)
    {
        LineWeight = options.LineWeight;
        ColumnWidthPercent = options.ColumnWidthPercent;
        LineStyle = options.LineStyle;
        UseStyleWeight = options.UseStyleWeight;
        FlattenWeights = options.FlattenWeights;
        PerRoleLines = options.PerRoleLines;
        FontName = options.FontName;

        foreach (var role in LineRoleNames.All)
        {
            if (options.HasRoleLine(role)) SetRoleLine(role, options.RoleLine(role));
        }
    }

    /// <summary>
    /// Each get parses a new set, so changing the returned set does nothing until it is assigned
    /// back. An empty or null set formats to null, which removes the key.
    /// </summary>
    public HashSet<string> HiddenRibbonTools
    {
        get => RibbonTools.Parse(Get("hiddenRibbonTools"));
        set => Set("hiddenRibbonTools", RibbonTools.Format(value ?? new HashSet<string>()));
    }

    readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Null for a key that is not there, which is what the readers check for.
    /// </summary>
    public string Get(string key) => _values.TryGetValue(key, out var value) ? value : null;

    public void Set(string key, string value)
    {
        // Parse splits each line at its first '=', so a key holding '=' or a line break could not
        // be read back as the same key.
        if (key.IndexOf('=') >= 0 || key.IndexOf('\n') >= 0) throw new ArgumentException("Invalid key.", nameof(key));

        if (value == null)
        {
            _values.Remove(key);

            return;
        }

        // One value per line in the file, so line breaks cannot be stored.
        _values[key] = value.Replace("\r", string.Empty).Replace("\n", " ");
    }

    /// <summary>
    /// Falls back rather than clamping: with range 0 to 12 and fallback 0.5, a stored "15" reads as
    /// 0.5, and so does "abc".
    /// </summary>
    double GetDouble(string key, double fallback, double min, double max)
    {
        var raw = Get(key);

        return raw != null && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            && value >= min && value <= max
            ? value
            : fallback;
    }

    int GetInt(string key, int fallback, int min, int max)
    {
        var raw = Get(key);

        return raw != null && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            && value >= min && value <= max
            ? value
            : fallback;
    }

    public string Format()
    {
        var builder = new StringBuilder();
        var keys = new List<string>(_values.Keys);
        // Ordinal sort, so the same settings always give the same file text.
        keys.Sort(StringComparer.Ordinal);

        foreach (var key in keys)
        {
            // Values may hold '='; Parse keeps everything after the first one.
            builder.Append(key).Append('=').Append(_values[key]).Append('\n');
        }

        return builder.ToString();
    }

    public static UserSettings Parse(string text)
    {
        var settings = new UserSettings();

        if (string.IsNullOrEmpty(text)) return settings;

        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r');
            var split = line.IndexOf('=');

            // Skips lines with no '=', lines whose key would be empty because they start with '=',
            // and '#' comment lines. A repeated key keeps its last value.
            if (split <= 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;

            // The value is not trimmed, so "lineWeight= 3" stores " 3".
            settings._values[line.Substring(0, split)] = line.Substring(split + 1);
        }

        return settings;
    }

    public static UserSettings Load(string path = null)
    {
        // Resolved at call time, not as a default argument.
        path = path ?? AppPaths.SettingsFile;

        try
        {
            // A missing file gives empty settings, so every property reads its fallback.
            return File.Exists(path) ? Parse(File.ReadAllText(path, Encoding.UTF8)) : new UserSettings();
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // Only I/O and access errors are caught; any other exception reaches the caller.
            Log.Error("Could not read settings " + path, ex);

            return new UserSettings();
        }
    }

    public void Save(string path = null)
    {
        // Resolved at call time, not as a default argument.
        path = path ?? AppPaths.SettingsFile;

        try
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(directory);

            var name = Path.GetFileName(path);
            var guid = Guid.NewGuid();
            // The temporary file sits in the target's directory so Replace and Move stay on one
            // volume; the GUID keeps two saves from writing the same temporary file.
            var temporary = Path.Combine(directory, name + "." + guid.ToString("N") + ".tmp");

            // UTF-8 without a byte order mark; Load reads it back as UTF-8.
            File.WriteAllText(temporary, Format(), new UTF8Encoding(false));

            if (File.Exists(path))
            {
                // Replace needs an existing destination, hence the Move branch for a first save; a
                // null backup name keeps no backup copy.
                File.Replace(temporary, path, null);
            }
            else
            {
                File.Move(temporary, path);
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is PlatformNotSupportedException)
        {
            // The caller is not told the save failed; only the log records it.
            Log.Error("Could not save settings " + path, ex);
        }
    }
}

/// <summary>
/// Immutable: the three values are set once in the constructor.
/// </summary>
public readonly struct WindowSize
{
    public WindowSize(double width, double height, double pane)
    {
        Width = width;
        Height = height;
        Pane = pane;
    }

    public double Width { get; }

    public double Height { get; }

    public double Pane { get; }
}
