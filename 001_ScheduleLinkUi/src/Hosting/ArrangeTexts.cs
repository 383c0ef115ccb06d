using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;

namespace ScheduleLink.Ui.Hosting;

/// <summary>
/// Words the arrange window shows that need more than one line, kept here so they
/// can be tested without WPF.
/// </summary>
public static class ArrangeTexts
{
    /// <summary>The label over the corner choices.</summary>
    public const string StartLabel = "Start from";

    public const string TopLeft = "Top-left corner, filling rightward";

    public const string TopRight = "Top-right corner, filling leftward";

    public const string GapLabel = "Gap between tables (inches)";

    public const string ResetLabel = "Place every table automatically again";

    public const string SheetHint = "Drag a table to move it. Drag on an empty part of the sheet to select several, then drag one to move them all. Ctrl or Shift adds to the selection; hold Alt to move freely.";

    public const string ListHint = "Drag a row by its handle to change the order, onto the sheet to place it there, or onto a sheet tab. Drag a table from the sheet onto this list to take it off the sheet.";

    public const string NotOnSheetHeading = "Not on a sheet";

    public const string HandleTip = "Drag to change the order, or onto the sheet or a sheet tab";

    public const string TakeOffButton = "Take off";

    public const string PlaceButton = "Place";

    public const string PlaceTip = "Put it back in the arrangement. You can also drag it onto the sheet or a sheet tab.";

    public const string QuickNeedsSheet = "Quick Arrange arranges the schedules on the sheet in view. Open the sheet, then Quick Arrange again.";

    public const string QuickNothingPicked = "None of the selected objects is a linked schedule on this sheet. Select linked schedules, then Quick Arrange again.";

    public const string SelectAll = "Select all";

    public const string DeselectAll = "Deselect all";

    public const string SaveFirst = "A new drawing goes in the same folder as this one, and this drawing has not been saved yet. Save it, then arrange again, or continue on a new layout.";

    /// <summary>The label over the border offset field.</summary>
    public const string BorderLabel = "Border offset (inches)";

    public const string BorderHint = "Space kept clear inside the edge of the area, so tables are not against the sheet edge.";

    /// <summary>Label for the same value when it is a setting rather than on a sheet.</summary>
    public const string BorderSettingLabel = "Border offset inside the Arrange area (inches)";

    /// <summary>Shown when the border offset cannot be read.</summary>
    public const string BorderProblem = "Enter a border offset such as 1/4\" or 0.25.";

    /// <summary>What the sizes shown include.</summary>
    public const string SizeHint = "Each size includes the table's outline, so it is a little larger than the drawn size shown in the Link window.";

    /// <summary>Radio option: use the polyline already in the drawing as the area.</summary>
    public const string PolylineAreaChoice = "Pick a closed polyline as the area";

    /// <summary>The steps of Quick Arrange.</summary>
    public static readonly string[] QuickSteps =
    {
        "Window over the schedules to arrange",
        "Press Enter: they are arranged in the saved area",
    };

    /// <summary>The action that opens one sheet.</summary>
    public static string OpenSheetAction(string? sheetNumber) => "Open " + sheetNumber;

    /// <summary>What it says when the chosen sheet is no longer there.</summary>
    public static string SheetGone(string? sheetNumber) => sheetNumber + " is not in the model any more (undone).";

    /// <summary>What it says when the chosen sheet is in another model.</summary>
    public static string SheetInOtherModel(string? sheetNumber) => sheetNumber + " is in another model. Switch to that model to open it.";

    /// <summary>Names what the item is by its kind, for a message with no other name.</summary>
    public static string ItemName(string? kind) => string.IsNullOrWhiteSpace(kind) ? "an item on the sheet" : kind!.Trim();

    /// <summary>
    /// The message when the user has not said which sheet to arrange: one button per
    /// sheet, at most <see cref="MaxSheetsOffered"/>, and one to choose from all
    /// when there are more.
    /// </summary>
    public static PopupMessage OpenSheetFirst(IReadOnlyList<(string Id, string Name, string Subtitle)> sheets)
    {
        // A null list counts as empty; at most MaxSheetsOffered sheets become buttons, for example
        // 5 buttons out of 12.
        var offered = (sheets ?? Array.Empty<(string, string, string)>()).Take(MaxSheetsOffered).ToList();
        if (offered.Count == 0)
        {
            // With no sheets to offer, the general message is shown instead of an empty question.
            return PopupTexts.OpenSheetFirst();
        }

        // More is compared with the full list, so "Choose from all" shows only when some sheets
        // were left out.
        var more = sheets!.Count > offered.Count;
        var message = new PopupMessage(
            PopupKind.Question,
            "Which sheet do you want to arrange?",
            "Arrange on Sheet works on a sheet. Choose one to open it and arrange it.",
            null);
        foreach (var (id, name, subtitle) in offered)
        {
            // The button id is the prefix plus the sheet id as it is, which SheetOf reverses.
            message.Link(
                SheetIdPrefix + id,
                "Open " + name + (string.IsNullOrWhiteSpace(subtitle) ? string.Empty : " - " + subtitle) + " and arrange it",
                null,
                false);
        }

        if (more)
        {
            message.Link(
                AllSheetsId,
                "Choose from all " + sheets.Count.ToString(CultureInfo.InvariantCulture) + " sheets...",
                null,
                false);
        }

        return message.Cancel("Close");
    }

    /// <summary>The sheet an answer chose, or null for another answer.</summary>
    public static string? SheetOf(string? answer)
        => answer is not null && answer.StartsWith(SheetIdPrefix, StringComparison.Ordinal)
            ? answer.Substring(SheetIdPrefix.Length)
            : null;

    public static string TakeOffTip(bool onSheetNow) => onSheetNow
        ? "Take it off the sheet. It is removed from the drawing when you click Arrange and stays linked, so you can place it again later."
        : "Take it out of this arrangement. It stays linked and is not placed.";

    /// <summary>The line under a table taken out of the arrangement.</summary>
    public static string OffSheetLine(bool onSheetNow) => onSheetNow
        ? "Removed from the sheet when you click Arrange. Still linked."
        : "Not placed. Still linked.";

    public static string SheetChip(string? tab)
    {
        var value = (tab ?? string.Empty).Trim();
        // Only a tab that starts with "+ new " is shortened; any other text comes back trimmed.
        if (!value.StartsWith("+ new ", System.StringComparison.Ordinal))
        {
            return value;
        }

        // Six is the length of "+ new ". The next word is dropped too, for example "+ new sheet
        // E-202" gives "E-202"; with no further space the rest is returned.
        var rest = value.Substring(6);
        var space = rest.IndexOf(' ');
        return space >= 0 ? rest.Substring(space + 1) : rest;
    }

    /// <summary>Id of the button that chooses from all sheets.</summary>
    public const string AllSheetsId = "all-sheets";

    /// <summary>Prefix of a button's id for a sheet; the sheet's id follows it as is.</summary>
    public const string SheetIdPrefix = "sheet:";

    /// <summary>
    /// Most sheets offered as buttons. "Choose from all" is there for the rest.
    /// </summary>
    public const int MaxSheetsOffered = 5;

    /// <summary>The note after tables were taken off the sheet.</summary>
    public static string TakenOffNote(IReadOnlyList<string> names) => names.Count == 1
        ? $"Taken off the sheet and still linked: {names[0]}. Arrange it again to place it."
        : $"Taken off the sheet and still linked: {string.Join(", ", names)}. Arrange them again to place them.";

    /// <summary>The new drawing was made, but the tables that did not fit could not be removed from this one.</summary>
    public static string MovedButNotRemoved(string name, string why) => $"{name}.dwg was made with the tables that did not fit, but they could not be removed from this drawing ({why.TrimEnd('.')}). They are in both drawings now; erase them here by hand.";

    /// <summary>Nothing could be arranged: tables bound for a new sheet could not be read from their workbook.</summary>
    public static string CannotMoveUnread(IReadOnlyList<string> names) => $"Nothing was arranged: {string.Join(", ", names)} {(names.Count == 1 ? "goes" : "go")} to a new sheet, which means drawing {(names.Count == 1 ? "it" : "them")} there from the workbook, and the workbook could not be read (see above). Relink {(names.Count == 1 ? "it" : "them")} in Manage Links, or keep {(names.Count == 1 ? "it" : "them")} on this sheet, then arrange again.";

    public static string RedrawnFromWorkbook(string name, string sheet, bool sizeChanged)
        => $"{name} was drawn on {sheet} from its workbook as it is now, as Reload does{(sizeChanged ? $"; its size changed since it was measured, so check it on {sheet}." : ".")}";

    /// <summary>The schedules the dropped files linked, for the open arrange window.</summary>
    public static string LinkedForArrange(IReadOnlyList<string> names)
        => "Linked from the dropped " + (names.Count == 1 ? "file" : "files") + ": " + string.Join(", ", names) + ".";

    /// <summary>The one-line note Quick Arrange leaves in place of a plan.</summary>
    public static string QuickNote(bool newArea) => (newArea
        ? "Quick Arrange used the area you dragged (saved for this title block)"
        : "Quick Arrange used the area saved for this title block")
        + " with your last gap, border offset and corner. Undo puts everything back; "
        + "Arrange on Sheet shows the plan first.";

    public static string AreaFullHeading(AreaFullQuestion q)
        => $"{(q.Count == 1 ? "1 table does not fit" : q.Count + " tables do not fit")} on {q.SheetWord} {(q.AutoCad ? "“" + q.SheetName + "”" : q.SheetName)}.";

    public static string NewDrawingFailed(string name, int tables, string why)
        => $"{name}.dwg could not be made ({why.TrimEnd('.')}). {(tables == 1 ? "The table that did not fit stays" : "The " + tables + " tables that did not fit stay")} where {(tables == 1 ? "it was" : "they were")} in this drawing.";

    public static string AreaHint(bool onLayouts)
    {
        // Layouts continue onto a copy with the same page setup; sheets keep only the title block.
        return "You drag or click the allowed area, then any keep-out areas, and press Enter. Then you check the arrangement before anything changes. Esc cancels with no changes. If the area fills up, the check shows the tables continuing on "
            + (onLayouts ? "a new layout with the same page setup and title block." : "a new sheet with the same title block.");
    }

    public static string TitleBlockName(string? family, string? type)
    {
        var f = (family ?? string.Empty).Trim();
        var t = (type ?? string.Empty).Trim();
        // With no family the type alone is the name, which can be empty too.
        if (f.Length == 0)
        {
            return t;
        }

        // A type equal to the family, ignoring case in the current culture, is not repeated; for
        // example "A1" and "a1" give "A1".
        return t.Length == 0 || string.Equals(f, t, StringComparison.CurrentCultureIgnoreCase)
            ? f
            : f + ": " + t;
    }

    public static string SavedAreaChoice(string titleBlock, bool hasSavedArea)
    {
        return hasSavedArea
            ? $"Use the area saved for {titleBlock}"
            : $"Use a saved area (none is saved for {titleBlock} yet)";
    }

    public static string DragAreaChoice(string titleBlock, bool hasSavedArea)
    {
        return hasSavedArea
            ? "Drag a new area (replaces the saved one)"
            : $"Drag the area (it will be saved for {titleBlock})";
    }

    public static string CornersAreaChoice(bool hasSavedArea)
    {
        return hasSavedArea
            ? "Click the corners of a new area (for an L-shaped or odd area)"
            : "Click the corners of the area (for an L-shaped or odd area)";
    }

    public static string ContinuedNote(string newSheet, int placed, bool allOnThisSheet, string firstSheet, bool firstUnchanged, string sheetWord = "sheet")
    {
        // The count is written in the invariant culture; one table is said as "1 table".
        var count = placed == 1 ? "1 table" : placed.ToString(CultureInfo.InvariantCulture) + " tables";

        // The firstSheet name is added only when firstUnchanged; sheetWord lets layouts use their
        // own word.
        return allOnThisSheet
            ? $"{(placed == 1 ? "The table is" : $"All {count} are")} on new {sheetWord} {newSheet}{(firstUnchanged ? "; " + firstSheet + " is unchanged." : ".")}"
            : $"{count} continued on new {sheetWord} {newSheet}.";
    }
}
