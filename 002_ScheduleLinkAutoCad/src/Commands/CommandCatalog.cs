using System.Collections.Generic;
using ScheduleLink.Ui.Windows;

namespace ScheduleLink.AutoCad.Commands;

/// <summary>One command of this plug-in, with its ribbon button's label, icon and hint (tooltip).</summary>
public sealed class CommandEntry
{
    /// <summary>Creates an entry of the command catalog.</summary>
    public CommandEntry(string panel, string command, string text, IconKind? icon, string tip, bool available)
    {
        // The catalog keeps entries as given; ribbon order is the order of the list.
        Panel = panel;
        Command = command;
        Text = text;
        // Null means the button shows only its label.
        Icon = icon;
        Tip = tip;
        // False marks an entry that is listed but not offered as available, like the entry that
        // only runs another command.
        Available = available;
    }

    /// <summary>The ribbon group the command belongs to.</summary>
    public string Panel { get; }
    /// <summary>The AutoCAD command name.</summary>
    public string Command { get; }
    /// <summary>The ribbon button's label.</summary>
    public string Text { get; }
    /// <summary>The button's icon, or null when it has none.</summary>
    public IconKind? Icon { get; }
    /// <summary>The hint (tooltip) the ribbon shows for the button.</summary>
    public string Tip { get; }
    /// <summary>Whether the command is available.</summary>
    public bool Available { get; }
}

/// <summary>The 11 commands, in ribbon order, and what each one's ribbon button shows.</summary>
public static class CommandCatalog
{
    /// <summary>Every command, already in ribbon order, with its label, icon and tooltip.</summary>
    public static readonly IReadOnlyList<CommandEntry> All = new CommandEntry[]
    {
        new("Link", "SCHEDLINK", "Link\nSchedules", IconKind.Link,
            "Link one Excel schedule or several, check them on this layout, then place them as blocks (SCHEDLINK).", true),
        new("Link", "SCHEDLINKMULTI", "Link\nMultiple", IconKind.LinkMultiple,
            "Link Schedules (SCHEDLINKMULTI runs the same command).", false),
        new("Update", "SCHEDRELOAD", "Reload", IconKind.Reload,
            "Redraw the selected linked schedules from Excel, or press Enter to reload every changed one (SCHEDRELOAD). Only what Schedule Link drew is replaced.", true),
        new("Update", "SCHEDRELOADALL", "Reload\nAll", IconKind.ReloadAll,
            "Redraw every linked schedule in the drawing from Excel (SCHEDRELOADALL).", true),
        new("Manage", "SCHEDMANAGE", "Manage\nLinks", IconKind.ManageLinks,
            "See which linked schedules are up to date, and reload, relink, open in Excel, go to or unlink them (SCHEDMANAGE).", true),
        new("Link", "SCHEDWORDNOTES", "Link Word\nNotes", IconKind.WordNotes,
            "Link Word general notes as one MText with numbered paragraphs, in paper or model space (SCHEDWORDNOTES).", true),
        new("Arrange", "SCHEDARRANGE", "Arrange\non Sheet", IconKind.Arrange,
            "Pack linked tables into an area of this layout, tallest first, around keep-out areas and existing content. The area is saved for the title block (SCHEDARRANGE).", true),
        new("Arrange", "SCHEDQUICKARRANGE", "Quick\nArrange", IconKind.QuickArrange,
            "Window over linked schedules and press Enter: they are arranged in the saved area with your last settings, no windows, one undo (SCHEDQUICKARRANGE).", true),
        new("Edit", "SCHEDEDITCELL", "Edit\nCell", IconKind.EditCell,
            "Click a value in a linked schedule and change it in Excel; the block is redrawn. Double-clicking a value does the same (SCHEDEDITCELL).", true),
        new("Edit", "SCHEDEDITNOTES", "Edit\nNotes", IconKind.EditNotes,
            "Select the notes under a linked schedule, or linked Word notes, to add, change, remove or renumber them (SCHEDEDITNOTES).", true),
        new("Edit", "SCHEDCOLWIDTH", "Column\nWidth", IconKind.ColumnWidth,
            "Select a column border and pick its new position; the width is written to Excel. Dragging a border grip of a selected schedule does the same (SCHEDCOLWIDTH).", true)
    };
}
