/*
 * Checks the rules the AutoCAD commands depend on. It covers linking a sheet twice and then
 * discarding the second link, reloading a split schedule whose sheet grew, reloading when the
 * workbook is gone, the open-drawing check with its offer text, and the plot veto. It also covers
 * storing an arrange area, a licence refusal, and the help and settings messages. Each test uses
 * its own Sources and reuses the LinkTests helpers to link and to list a block's entities. Tests
 * that set License.Current rely on Sources restoring it on dispose.
 */
using Autodesk.AutoCAD.DatabaseServices;
using ScheduleLink.AutoCad.Checks;
using ScheduleLink.AutoCad.Commands;
using ScheduleLink.AutoCad.Linking;
using ScheduleLink.AutoCad.Logic;
using ScheduleLink.AutoCad.Storage;
using ScheduleLink.Core.Layout;
using ScheduleLink.Core.Licensing;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Licensing;
using ScheduleLink.Ui.Links;

namespace ScheduleLink.AutoCad.Tests;

/// <summary>The checks, stores and refusals the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// The same header and data row as in LinkTests.
    /// </summary>
    private static readonly string[][] Doors = { new[] { "Mark", "Width" }, new[] { "D1", "36" } };

    [Fact]
    public void A_cancelled_link_check_takes_back_the_new_block_and_restores_the_unplaced_one_it_replaced()
    {
        using var s = new Sources();
        var book = s.Workbook("doors.xlsx", "Doors", Doors);
        var first = LinkTests.Link(s, book, new HostResult());
        // Linking the same book again replaces the first block: the first definition is erased and
        // the new block takes over the name SCHD-DOORS.
        var second = LinkTests.Link(s, book, new HostResult());
        Assert.True(first.BlockId.IsErased);
        Assert.Equal("SCHD-DOORS", second.Name);

        // Discard takes the new block back and brings the replaced one back too, so the single
        // record left points at the first block id again and that id is no longer erased.
        new LinkService(s.Drawing).Discard(new[] { second });

        Assert.True(second.BlockId.IsErased);
        var link = Assert.Single(new LinkService(s.Drawing).ReadAll());
        Assert.Equal(first.BlockId, link.BlockId);
        Assert.Equal("SCHD-DOORS", link.Name);
    }

    [Fact]
    public void A_split_schedule_whose_sheet_grew_redraws_its_parts_and_adds_the_new_part_uninserted()
    {
        using var s = new Sources();
        // Builds the header plus rows D1 to Dcount; with two data rows per piece, four rows make
        // two parts and six make three.
        string[][] Rows(int count) => new[] { Doors[0] }.Concat(Enumerable.Range(1, count).Select(i => new[] { "D" + i, "36" })).ToArray();
        var book = s.Workbook("doors.xlsx", "Doors", Rows(4));
        var service = new LinkService(s.Drawing);
        var options = new LinkOptions { SheetName = "Doors" };
        options.Split.RowsPerPiece = 2;
        // A null placement links without a picked point; AllBlockIds holds one block per part,
        // here two.
        var first = service.Link(new LinkRequest(book, options, false), service.Units(new HostResult())!, null!, new HostResult());
        Assert.Equal(2, first.AllBlockIds.Count);
        s.Workbook("doors.xlsx", "Doors", Rows(6));

        var result = service.Reload(service.ReadAll());

        var parts = service.ReadAll().OrderBy(l => l.Options.SplitPart).ToList();
        Assert.Equal(new[] { 1, 2, 3 }, parts.Select(p => p.Options.SplitPart));
        Assert.Equal(new[] { "SCHD-DOORS PART 1 OF 3", "SCHD-DOORS PART 2 OF 3", "SCHD-DOORS PART 3 OF 3" }, parts.Select(p => p.Name));
        // The first two parts keep their block ids, so only part 3 is a new block.
        Assert.Equal(first.AllBlockIds, parts.Take(2).Select(p => p.BlockId));
        // Every part shares one SplitGroup, which ties them together as one schedule.
        Assert.Single(parts.Select(p => p.Options.SplitGroup).Distinct());
        // The new part isn't inserted by the reload, so the notes tell the user to insert it with
        // INSERT.
        Assert.Contains(result.Notes, n => n.Contains("insert each new block with INSERT"));
        // D5 opens the third part: D1 and D2 fill part 1, and D3 and D4 fill part 2.
        Assert.Contains("D5", LinkTests.Entities(s.Drawing.Database, parts[2].BlockId).OfType<DBText>().Select(t => t.TextString));
    }

    [Fact]
    public void A_reload_of_a_link_whose_workbook_is_gone_says_where_it_looked_and_leaves_the_block_alone()
    {
        using var s = new Sources();
        var book = s.Workbook("doors.xlsx", "Doors", Doors);
        var block = LinkTests.Link(s, book, new HostResult());
        var drawn = LinkTests.Entities(s.Drawing.Database, block.BlockId).Select(e => e.ObjectId).ToList();
        // Deleting the file after linking leaves the record pointing at a path that no longer
        // exists.
        File.Delete(book);
        var service = new LinkService(s.Drawing);

        var result = service.Reload(service.ReadAll());

        Assert.Equal(0, result.Succeeded);
        // The problem names the link, the relative path, the full path it looked at and the
        // command that repairs it.
        Assert.Equal("SCHD-DOORS: doors.xlsx was not found at " + book + ". Use SCHEDMANAGE > Relink.", Assert.Single(result.Problems));
        // The entity ids are unchanged, so the failed reload neither erased nor redrew anything.
        Assert.Equal(drawn, LinkTests.Entities(s.Drawing.Database, block.BlockId).Select(e => e.ObjectId));
    }

    [Fact]
    public void An_opened_drawing_is_checked_unless_read_only_and_its_changed_link_is_offered_for_reload()
    {
        // The drawing opens read-only; only OpenCheckPolicy's answer depends on that, and the link
        // check below still runs.
        using var s = new Sources(readOnly: true);
        var book = s.Workbook("doors.xlsx", "Doors", Doors);
        LinkTests.Link(s, book, new HostResult());
        s.Workbook("doors.xlsx", "Doors", Doors[0], Doors[1], new[] { "D2", "42" });
        var record = Assert.Single(new LinkService(s.Drawing).ReadAll()).ToRecord();

        // FullCheck compares the record with the file on disk and finds the extra row as Changed.
        var check = new LinkStatusChecker().FullCheck(record, s.Drawing.Name);

        Assert.Equal(LinkState.Changed, check.State);
        // With only IsNamed set from the drawing, SkipReason returns null and the check runs;
        // setting IsReadOnly from this read-only drawing gives the reason read-only.
        Assert.Null(OpenCheckPolicy.SkipReason(new OpenedDrawingFacts { IsNamed = s.Drawing.IsNamedDrawing }));
        Assert.Equal("read-only", OpenCheckPolicy.SkipReason(new OpenedDrawingFacts { IsNamed = true, IsReadOnly = s.Drawing.IsReadOnly }));
        // One changed name gives the singular wording, and each name appears on its own indented
        // line.
        Assert.Equal("1 linked schedule in sheet.dwg has changed in Excel or Word since it was drawn:\n  SCHD-DOORS\n\nReload the changed schedules now?",
            OpenCheckPolicy.OfferText("sheet.dwg", new[] { check.Record.Name }, 0));
    }

    [Fact]
    public void A_plot_goes_on_while_links_are_current_and_with_an_out_of_date_link_is_vetoed_to_ask_first_and_a_dash_plot_only_warns()
    {
        using var s = new Sources();
        var book = s.Workbook("doors.xlsx", "Doors", Doors);
        LinkTests.Link(s, book, new HostResult());
        var monitor = new OutOfDateMonitor();
        // Attach hooks the monitor into commands; the finally block disposes it so later tests
        // aren't vetoed.
        monitor.Attach();
        try
        {
            // RunCommand returns whether the command goes ahead: with every link current, PLOT
            // proceeds.
            Assert.True(s.Drawing.RunCommand("PLOT"));
            s.Workbook("doors.xlsx", "Doors", Doors[0], Doors[1], new[] { "D2", "42" });
            // Once the workbook changes, PLOT is vetoed so the user can be asked first.
            Assert.False(s.Drawing.RunCommand("PLOT"));
            // The command-line -PLOT still runs, and the editor message is its only warning.
            Assert.True(s.Drawing.RunCommand("-PLOT"));
            Assert.Contains("\nSchedule Link: 1 linked schedule is out of date or missing. Use SCHEDRELOAD to update.", s.Drawing.Editor.Messages);
        }
        finally
        {
            monitor.Dispose();
        }
    }

    [Fact]
    public void The_area_an_arrange_drew_is_stored_for_its_title_block_and_read_back_next_time()
    {
        using var s = new Sources();
        var db = s.Drawing.Database;
        // The area and its one inner rectangle are compared through Serialize, so both must come
        // back.
        var area = new SheetPackingArea(new LayoutRect(1, 1, 20, 10), new[] { new LayoutRect(15, 1, 5, 2) });
        // Areas are stored per key; a layout key is a separate entry and reads back null.
        var key = ArrangeKeys.ForTitleBlock("ARCH D title");
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // Writing needs a committed transaction; reading needs only an open-close one.
            ArrangeAreaStorage.Write(tr, db, key, area);
            tr.Commit();
        }

        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            Assert.Equal(area.Serialize(), ArrangeAreaStorage.Read(tr, db, key)!.Serialize());
            Assert.Null(ArrangeAreaStorage.Read(tr, db, ArrangeKeys.ForLayout("Layout1")));
        }
    }

    [Fact]
    public void A_command_past_the_trials_last_day_is_refused_with_where_to_add_a_license_and_its_worker_does_not_run()
    {
        using var s = new Sources();
        var folder = Path.Combine(s.Folder, "licence");
        // Builds a licence check for a chosen day, offline, with its licence folders inside the
        // test folder so no other licence is read.
        FileLicenseCheck On(DateTime day) => new FileLicenseCheck(() => new LicenseService(
            new LicenseLocations(Path.Combine(folder, "user"), Path.Combine(folder, "all")),
            BuildStamp.Current, ThisComputer.Read(MachineIdSources.Default), () => day), offline: () => true, today: () => day);
        // The startup check on today starts the trial, so a check sixty days on is past its last
        // day.
        Assert.True(On(DateTime.Today).Check(LicenseCheckPoint.Startup, "Startup").Allowed);
        // License.Current is process-wide; Sources puts the previous check back on dispose.
        License.Current = On(DateTime.Today.AddDays(60));

        s.Drawing.RunCommand("SCHEDRELOAD", Commands.Commands.Reload);

        // The refusal is the only message, which shows the command's worker wrote nothing.
        var line = Assert.Single(s.Drawing.Editor.Messages);
        Assert.StartsWith("\nReload needs a Schedule Link license.", line);
        Assert.EndsWith(" Type SCHEDLICENSE to open About / License.", line);
    }

    [Fact]
    public void SCHEDHELP_gives_the_quick_start_address()
    {
        using var s = new Sources();

        s.Drawing.RunCommand(LicenseCommands.HelpCommand, LicenseCommands.Help);

        Assert.Equal("\nSchedule Link quick start: https://vendor.example/help/schedule-link", Assert.Single(s.Drawing.Editor.Messages));
    }

    [Fact]
    public void SCHEDSETTINGS_without_a_window_says_where_the_settings_file_is()
    {
        using var s = new Sources();

        s.Drawing.RunCommand(LicenseCommands.SettingsCommand, LicenseCommands.Settings);

        // Sources sets AppPaths.Root to the test folder's appdata, so the message names
        // settings.txt there.
        Assert.Equal("\nSchedule Link settings are in " + Path.Combine(s.Folder, "appdata", "settings.txt"), Assert.Single(s.Drawing.Editor.Messages));
    }
}
