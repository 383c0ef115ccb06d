using Autodesk.AutoCAD.Runtime;

namespace ScheduleLink.AutoCad.Commands;

/// <summary>
/// The AutoCAD commands of this plug-in. Each runs its worker through <see cref="CommandRunner"/>,
/// which checks the licence and reports failures instead of letting an exception escape.
/// </summary>
public sealed class Commands
{
    /// <summary>Type SCHEDLINK: link one Excel schedule or several, placing each as a block.</summary>
    [CommandMethod("SCHEDULELINK", "SCHEDLINK", CommandFlags.Modal | CommandFlags.NoBlockEditor)]
    public static void Link() => CommandRunner.Run("Link Schedules", LinkCommands.LinkSchedules);

    /// <summary>Type SCHEDLINKMULTI: runs the same command as SCHEDLINK.</summary>
    [CommandMethod("SCHEDULELINK", "SCHEDLINKMULTI", CommandFlags.Modal | CommandFlags.NoBlockEditor)]
    public static void LinkMultiple() => CommandRunner.Run("Link Schedules", LinkCommands.LinkSchedules);

    /// <summary>Type SCHEDRELOAD: rebuild selected linked schedules, or every changed one when none are selected.</summary>
    [CommandMethod("SCHEDULELINK", "SCHEDRELOAD", CommandFlags.Redraw | CommandFlags.UsePickSet | CommandFlags.Modal | CommandFlags.NoBlockEditor)]
    public static void Reload() => CommandRunner.Run("Reload", LinkCommands.Reload);

    /// <summary>Type SCHEDRELOADALL: redraw every linked schedule in the drawing from Excel.</summary>
    [CommandMethod("SCHEDULELINK", "SCHEDRELOADALL", CommandFlags.Modal | CommandFlags.NoBlockEditor)]
    public static void ReloadAll() => CommandRunner.Run("Reload All", LinkCommands.ReloadAll);

    /// <summary>Type SCHEDMANAGE: list the links in this drawing and act on them.</summary>
    [CommandMethod("SCHEDULELINK", "SCHEDMANAGE", CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.NoBlockEditor)]
    public static void Manage() => CommandRunner.Run("Manage Links", LinkCommands.Manage);

    /// <summary>Type SCHEDWORDNOTES: link general notes from a Word document as one MText.</summary>
    [CommandMethod("SCHEDULELINK", "SCHEDWORDNOTES", CommandFlags.Modal | CommandFlags.NoBlockEditor)]
    public static void LinkWordNotes() => CommandRunner.Run("Link Word Notes", NotesAndArrangeCommands.LinkWordNotes);

    /// <summary>Type SCHEDARRANGE: arrange the drawing's linked tables, moving each whole.</summary>
    [CommandMethod("SCHEDULELINK", "SCHEDARRANGE", CommandFlags.UsePickSet | CommandFlags.NoBlockEditor)]
    public static void Arrange() => CommandRunner.Run("Arrange on Sheet", NotesAndArrangeCommands.Arrange);

    /// <summary>Type SCHEDQUICKARRANGE: arrange with the last saved settings and no windows.</summary>
    [CommandMethod("SCHEDULELINK", "SCHEDQUICKARRANGE", CommandFlags.UsePickSet | CommandFlags.NoBlockEditor)]
    public static void QuickArrange() => CommandRunner.Run("Quick Arrange", NotesAndArrangeCommands.QuickArrange);

    /// <summary>Type SCHEDEDITCELL: pick a linked value and edit it in Excel (double-click does the same).</summary>
    [CommandMethod("SCHEDULELINK", "SCHEDEDITCELL", CommandFlags.Modal | CommandFlags.NoBlockEditor)]
    public static void EditCell() => CommandRunner.Run("Edit Cell", EditCommands.EditCell);

    /// <summary>Type SCHEDEDITNOTES: pick a linked notes block and edit it in Excel.</summary>
    [CommandMethod("SCHEDULELINK", "SCHEDEDITNOTES", CommandFlags.Modal | CommandFlags.NoBlockEditor)]
    public static void EditNotes() => CommandRunner.Run("Edit Notes", EditCommands.EditNotes);

    /// <summary>Type SCHEDCOLWIDTH: select a column border, pick its new position, write the width to Excel.</summary>
    [CommandMethod("SCHEDULELINK", "SCHEDCOLWIDTH", CommandFlags.Modal | CommandFlags.NoBlockEditor)]
    public static void ColumnWidth() => CommandRunner.Run("Column Width", EditCommands.ColumnWidth);

    /// <summary>Type SCHEDEDITAT: pick a point, edit the linked thing there.</summary>
    [CommandMethod("SCHEDULELINK", "SCHEDEDITAT", CommandFlags.Modal | CommandFlags.NoBlockEditor)]
    public static void EditAt() => CommandRunner.Run("Edit Cell", EditCommands.EditAt);
}
