/*
 * Holds the fixed set of checklist steps the harness can run unattended, each as a Scenario with
 * an id, the checklist it comes from, a short title and a description of what a pass looks like.
 * ScenarioCatalog keeps one list for Revit and one for AutoCAD as static arrays, built once when
 * the type is first used and exposed read-only. For picks a whole list by host name, and Get finds
 * a single step by id across both lists. Nothing here runs a step; it only names and describes
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ScheduleLink.Core.Harness
{
    /// <summary>One checklist step, run unattended and judged on what the drawing or the file afterwards holds.</summary>
    public sealed class Scenario
    {
        /// <summary>
        /// Internal, so only this assembly builds scenarios. The values are stored as given,
        /// without checks, so a null id or text stays null.
        /// </summary>
        internal Scenario(string id, string checklist, string title, string expect)
        {
            Id = id;
            Checklist = checklist;
            Title = title;
            Expect = expect;
        }

        /// <summary>The id the harness, the log and the run report all use: RV07, AC04.</summary>
        public string Id { get; }

        /// <summary>The checklist the step comes from, by name, so a reader can open it.</summary>
        public string Checklist { get; }

        /// <summary>
        /// Several steps share a Checklist value (RV11 to RV16 all come from Revit checklist 12),
        /// and the same title can appear under both hosts (RV03 and AC03), so only Id tells one
        /// step from another.
        /// </summary>
        public string Title { get; }

        /// <summary>What a pass looks like, for the report and for whoever reruns it.</summary>
        public string Expect { get; }
    }

    /// <summary>
    /// The checklist steps that can run unattended, for each host.
    /// </summary>
    public static class ScenarioCatalog
    {
        /// <summary>
        /// The host comparison ignores case, and only "autocad" selects the AutoCAD list. Any other
        /// value, including null, an empty string or an unknown host name, gets the Revit list. For
        /// example, "AutoCAD" returns the ten AC steps and "REVIT" returns the twenty-two RV steps.
        /// </summary>
        public static IReadOnlyList<Scenario> For(string host)
        {
            return string.Equals(host, "autocad", StringComparison.OrdinalIgnoreCase) ? AutoCad : Revit;
        }

        /// <summary>
        /// Matches the id exactly and with case, so "RV07" is found but "rv07" throws. An unknown
        /// or null id throws ArgumentException instead of returning null, so a mistyped id stops
        /// the caller at once.
        /// </summary>
        public static Scenario Get(string id)
        {
            // Revit is searched before AutoCad, and the search stops at the first match. The ids
            // in the two lists do not overlap (RV01 to RV22 and AC01 to AC10), so the search order
            // does not change which scenario is returned.
            return (Revit.Concat(AutoCad)).FirstOrDefault(s => s.Id == id)
                ?? throw new ArgumentException("No scenario " + id, nameof(id));
        }
        /// <summary>
        /// Twenty-two Revit steps, RV01 to RV22, kept in checklist order. The Expect texts quote
        /// the fixture files and the messages a pass requires, so a changed message or fixture has
        /// to be changed here as well.
        /// </summary>
        public static IReadOnlyList<Scenario> Revit { get; } = new[]
        {
            new Scenario("RV01", "Revit checklist 1", "Add-in loaded",
                "Schedule Link starts in this Revit year with the expected version, and no other model is open."),
            new Scenario("RV02", "Revit checklist 2, smoke test R2", "Link pump_schedule.xlsx",
                "A drafting view named PUMP SCHEDULE is created with drawn text and lines, one link is stored, and the text type 1/8\" Arial Narrow exists."),
            new Scenario("RV03", "Revit checklist 2", "Link the same workbook again",
                "The second view is named PUMP SCHEDULE (2)."),
            new Scenario("RV04", "Revit checklist 2", "Link ahu_schedule, points_list and abbreviations_notes",
                "Each workbook links without a problem and gets its own drafting view."),
            new Scenario("RV05", "Revit checklist 2", "Link the sheet 'Pumps, Phase 2' of comma_sheet_name.xlsx",
                "The sheet with a comma in its name links without a problem."),
            new Scenario("RV06", "Revit checklist 3", "Link a broken workbook",
                "broken.xlsx is refused with a problem that names it, and no view is created for it."),
            new Scenario("RV07", "Revit checklist 4, smoke test R3 and R4", "Reload after an Excel change",
                "The new value (P-1 flow 250) is drawn, your own text note, detail line and pasted copy of a drawn note are still there, and the viewport's top-left corner on the sheet did not move."),
            new Scenario("RV08", "Revit checklist 4", "One undo step per reload",
                "Reload commits exactly one Schedule Link transaction for the schedule, so Ctrl+Z reverts it in one step."),
            new Scenario("RV09", "Revit checklist 0c item 4", "Reload refused by a detail group",
                "With a drawn text inside a detail group, Reload is refused with a message about the group, and nothing changed: the group and every drawn element are still there."),
            new Scenario("RV10", "Revit checklist 12, smoke test R6", "Edit Cell C4 from 240 to 250",
                "Edit Cell describes Cell C4, Column PERFORMANCE / FLOW (GPM), Row P-1, value 240. Writing 250 stores the number 250 in the workbook, makes a backup that still holds 240, and the redraw shows 250."),
            new Scenario("RV11", "Revit checklist 12, smoke test R7", "Edit Cell refused: workbook open in Excel",
                "With Excel's owner file next to the workbook, the write is refused with \"is open in Excel\" and the file is unchanged."),
            new Scenario("RV12", "Revit checklist 12", "Edit Cell refused: changed since it was drawn",
                "After the workbook changes without a reload, Edit Cell is refused with \"changed since ... was drawn\" and the file is unchanged."),
            new Scenario("RV13", "Revit checklist 12", "Edit Cell refused: number cell to text",
                "Typing ABOUT 250 into C4 is refused because it changes what kind of value the cell holds; the file is unchanged."),
            new Scenario("RV14", "Revit checklist 12", "Edit Cell refused: formula",
                "Edit Cell on B2 of formulas.xlsx is refused with \"comes from a formula\"."),
            new Scenario("RV15", "Revit checklist 12", "Edit Cell refused: Excel Table header",
                "Writing AIRFLOW over the CFM header of table_schedule.xlsx is refused as an Excel Table header; the file is unchanged."),
            new Scenario("RV16", "Revit checklist 12", "Edit Cell refused: read-only file",
                "With the workbook marked read-only, the write is refused with \"read-only\" and the file is unchanged."),
            new Scenario("RV17", "Revit checklist 13", "Edit Notes in Excel",
                "Changing note 2 and adding a note writes 4 numbered notes to the workbook and the redraw succeeds."),
            new Scenario("RV18", "Revit checklist 14", "Column Width on the SERVICE border",
                "Moving the border 1\" to the right writes a wider column B to the workbook and the redraw succeeds."),
            new Scenario("RV19", "Revit checklist 5", "Manage Links status",
                "A linked workbook shows Up to date, then Changed after it is edited, then Not found after it is renamed."),
            new Scenario("RV20", "Revit checklist 5", "Unlink",
                "After Unlink the drawn elements stay in the view but the link is no longer listed."),
            new Scenario("RV21", "Revit checklist 9", "Link Word Notes general_notes.docx",
                "One text note is created in a drafting view with the 7 notes of general_notes.docx, and the link is stored."),
            new Scenario("RV22", "Desk drive rule 2", "Close without saving",
                "Every model the run opened is closed without saving and no other model was touched."),
        };

        /// <summary>
        /// Ten AutoCAD steps, AC01 to AC10. Static initializers run in textual order, so this list
        /// is built after Revit, but both are complete before For or Get can run.
        /// </summary>
        public static IReadOnlyList<Scenario> AutoCad { get; } = new[]
        {
            new Scenario("AC01", "AutoCAD checklist 10", "Add-in loaded in the Core Console",
                "Schedule Link loads in accoreconsole with the expected version and runs the self-test command."),
            new Scenario("AC02", "AutoCAD checklist 4", "Link pump_schedule.xlsx in model space",
                "A block named SCHD-PUMP SCHEDULE is defined and inserted, on layer G-ANNO-SCHD, and one link is stored."),
            new Scenario("AC03", "AutoCAD checklist 3", "Link the same workbook again",
                "The second block is named SCHD-PUMP SCHEDULE (2)."),
            new Scenario("AC04", "AutoCAD checklist 6", "Reload after an Excel change",
                "The block is redrawn with the new value (P-1 flow 250) and the block reference did not move."),
            new Scenario("AC05", "AutoCAD checklist 15", "Edit Cell C4 from 240 to 250",
                "Edit Cell describes Cell C4, Column PERFORMANCE / FLOW (GPM), Row P-1, value 240. Writing 250 stores 250, makes a backup and the redraw shows 250."),
            new Scenario("AC06", "AutoCAD checklist 15", "Edit Cell refused: workbook open in Excel",
                "With Excel's owner file next to the workbook, the write is refused with \"is open in Excel\" and the file is unchanged."),
            new Scenario("AC07", "AutoCAD checklist 15", "Edit Cell refused: changed since it was drawn",
                "After the workbook changes without SCHEDRELOAD, Edit Cell is refused and the file is unchanged."),
            new Scenario("AC08", "AutoCAD checklist 15", "Edit Cell refused: number cell to text",
                "Typing ABOUT 250 into C4 is refused; the file is unchanged."),
            new Scenario("AC09", "AutoCAD checklist 8", "Unlink",
                "After Unlink the block stays but the link is no longer listed."),
            new Scenario("AC10", "Desk drive rule 2", "Close without saving",
                "The drawing the run made is discarded without saving."),
        };
    }
}
