/*
 * Builds the sentences the edit dialogs show when an edit is refused or fails. FromRefusal maps
 * each WriteBackRefusal reason to an EditProblem with a title, a detail, the reason, and for some
 * reasons a retry flag, a fix phrase, a ready-made sentence or extra help. The other factories
 * build problems for checks made before or around a write: a changed, missing, foreign, unreadable
 * or failing source. Show and Footer then turn an EditProblem into the text shown, choosing
 * between its ready-made sentence, a sentence that leads with the fix, or the footer.
 */
using System.IO;
using ScheduleLink.Core.WriteBack;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Links;

namespace ScheduleLink.Ui.Editing;

/// <summary>
/// The sentences the edit dialogs show when an edit is refused or fails.
/// </summary>
public static class EditMessages
{
    /// <summary>
    /// Appended to most details, usually through the `why` text in FromRefusal, so the reader
    /// learns the file is untouched.
    /// </summary>
    public const string NothingWritten = "Nothing was written.";

    public const string FormulaResultsLater =
        "Values calculated by formulas update after the workbook is opened and saved in Excel "
            + "(Excel stores their results); then Reload.";

    public const string MoreHelpButton = "Still says open?";

    /// <summary>
    /// The wording with no host named; UndoDoesNotRevertIn builds the same sentence around a given
    /// host name.
    /// </summary>
    public const string UndoDoesNotRevert =
        "Undo in Revit or AutoCAD does not undo a change written to the file. To go back, restore the backup.";

    /// <summary>The closing footer: what to do next, and never more than one instruction.</summary>
    public static string Footer(EditProblem problem, string action, string program)
    {
        if (problem == null) throw new ArgumentNullException(nameof(problem));

        // Trailing periods and spaces are cut so the title can be joined with ". " or ": " without
        // doubled punctuation, e.g. "Book.xlsx cannot be written." becomes "Book.xlsx cannot be
        // written".
        var sentence = problem.Title.TrimEnd('.', ' ');

        // Three shapes: not retryable sends the user to the other program, retryable without a fix
        // asks for a generic retry, retryable with a fix gives "Title: fix, then action again.",
        // e.g. "Book.xlsx cannot be written: make it writable, then Save again."
        if (!problem.CanRetry)
            return sentence + ". Cancel, then fix this in " + program + ".";

        if (problem.Fix == null)
            return sentence + ". Fix this, then " + action + " again, or Cancel.";

        return sentence + ": " + problem.Fix + ", then " + action + " again.";
    }

    /// <summary>
    /// One sentence that says what is wrong and what to do. A retryable problem with a fix and a
    /// detail leads with the fix; otherwise the footer carries the whole thing.
    /// </summary>
    public static ShownProblem Show(EditProblem problem, string action, string program)
    {
        if (problem == null) throw new ArgumentNullException(nameof(problem));

        // A ready-made sentence wins over everything else; its "{action}" placeholder takes the
        // button name and the detail is left empty.
        if (problem.Plain != null)
            return new ShownProblem(problem.Plain.Replace("{action}", action), string.Empty, problem.MoreHelp);

        // Leads with the fix only when the detail has visible text to explain it; Fix must be
        // non-empty here, since its first character is read.
        if (problem.CanRetry && problem.Fix != null && problem.Message.Trim().Length > 0)
        {
            // The fix phrase is stored lower-case for use inside Footer, so its first letter is
            // raised: "type another number" with action "Save" gives "Type another number, then
            // Save again."
            var sentence = char.ToUpperInvariant(problem.Fix[0]) + problem.Fix.Substring(1)
                + ", then " + action + " again.";
            return new ShownProblem(sentence, problem.Message, problem.MoreHelp);
        }

        // Every other case shows the footer, with the refusal message as the detail.
        return new ShownProblem(Footer(problem, action, program), problem.Message, problem.MoreHelp);
    }

    /// <summary>
    /// The undo notice naming the hosting program; the general one when no host is given.
    /// </summary>
    public static string UndoDoesNotRevertIn(string host)
    {
        // Blank or whitespace host names fall back to the general wording; a given name is trimmed
        // before it is inserted.
        return string.IsNullOrWhiteSpace(host)
            ? UndoDoesNotRevert
            : "Undo in " + host.Trim() + " does not undo a change written to the file. To go back, restore the backup.";
    }

    /// <summary>The backup reassurance, once for both kinds instead of two divergent copies.</summary>
    public static string BackupHint(string fileWord)
    {
        // fileWord is dropped in as is, so the caller supplies the noun, such as "workbook".
        return "Schedule Link saves a backup of the " + fileWord + " before every change; the result notice says "
            + "where and has an Open backup folder button.";
    }

    private static string StillOpen(string file, string program, string evidence)
    {
        // Looks at the start of the refusal message for "<name> was found next to it"; the lazy
        // capture stops at the first such phrase and must begin with a non-space character.
        var match = System.Text.RegularExpressions.Regex.Match(
            evidence ?? string.Empty,
            @"^(?<lock>\S.*?) was found next to it");

        // Without that phrase the lock file name is guessed as "~$" plus the file name, e.g.
        // "~$Book.xlsx".
        var lockFile = match.Success ? match.Groups["lock"].Value : "~$" + file;

        return "If " + file + " is closed on every computer and Schedule Link still says it is open, "
            + program + " probably closed unexpectedly and left its lock file " + lockFile + " next to it. "
            + "Delete that file, then try again.";
    }

    /// <summary>
    /// Turns a write refusal into a sentence that names the fix.
    /// </summary>
    public static EditProblem FromRefusal(WriteBackRefusedException ex, string path, string program)
    {
        if (ex == null) throw new ArgumentNullException(nameof(ex));

        // Titles use only the file name; the full path is still passed for the password case,
        // where it is needed to open the file.
        var file = Path.GetFileName(path);
        // Shared detail tail for most cases: the refusal's own message, then NothingWritten.
        var why = ex.Message.TrimEnd() + " " + NothingWritten;

        switch (ex.Reason)
        {
            case WriteBackRefusal.FileMissing:
                return new EditProblem(file + " was not found",
                    why + " Use Manage Links > Relink if it was moved.", ex.Reason);

            case WriteBackRefusal.FileChanged:
                // Does not use `why`; it gives its own explanation and ends with NothingWritten.
                return new EditProblem(file + " changed since it was drawn",
                    "Someone saved " + file + " after the schedule was last drawn, so writing now could "
                        + "overwrite their change. Reload the schedule first, then make the edit again. "
                        + NothingWritten, ex.Reason);

            case WriteBackRefusal.FileOpenInOffice:
                // The only case with extra arguments beyond the fix phrase: a sentence holding the
                // "{action}" placeholder that Show fills in, and the lock-file help from
                // StillOpen.
                return new EditProblem(file + " is open in " + program,
                    "Save and close it in " + program + " on every computer that has it open, then try again. "
                        + why, ex.Reason, true,
                    "save and close it there",
                    "Close " + file + " in " + program + ", then click {action}.",
                    StillOpen(file, program, ex.Message));

            case WriteBackRefusal.FileInUse:
                // Retryable with a fix phrase, so Show leads with "Close the program that has it
                // open, then … again."
                return new EditProblem(file + " is in use by another program",
                    "Close the program that has it open (a sync client or a viewer, for example), then try again. "
                        + why, ex.Reason, true,
                    "close the program that has it open");

            case WriteBackRefusal.FileReadOnly:
                return new EditProblem(file + " cannot be written",
                    why + " Check that it is not read-only and that you may change files in its folder.", ex.Reason, true,
                    "make it writable");

            case WriteBackRefusal.UnsupportedFile:
                return new EditProblem("Schedule Link cannot edit " + file, why, ex.Reason);

            case WriteBackRefusal.FormulaCell:
                // Not retryable: a formula is only changed in the source program, so Footer ends
                // with "Cancel, then fix this in …".
                return new EditProblem("This value comes from a formula",
                    "Formulas are only changed in " + program + ". Change the cells the formula uses instead. "
                        + why, ex.Reason);

            case WriteBackRefusal.FormulaRange:
                return new EditProblem("This value is filled by a formula",
                    "It belongs to an array formula, a spill range or a data table, so it is only changed in "
                        + program + ". " + why, ex.Reason);

            case WriteBackRefusal.ProtectedSheet:
                return new EditProblem("This sheet is protected", why, ex.Reason);

            case WriteBackRefusal.TableHeaderCell:
                return new EditProblem("This is an Excel Table header",
                    "Excel Table headers and totals are named by the table itself. Rename the column in Excel. "
                        + why, ex.Reason);

            case WriteBackRefusal.NonFiniteNumber:
                return new EditProblem("That is not a number Excel can store", why, ex.Reason, true,
                    "type another number");

            case WriteBackRefusal.WouldChangeCellType:
                // Points at units or words typed after a number, since those would turn the cell
                // into text.
                return new EditProblem("That would change what kind of value the cell holds", why, ex.Reason, true,
                    "type only the value, with no units or words");

            case WriteBackRefusal.InvalidValue:
                return new EditProblem("That value cannot be entered here", why, ex.Reason, true,
                    "change the value");

            case WriteBackRefusal.MergedCell:
                return new EditProblem("This cell is part of merged cells", why, ex.Reason);

            case WriteBackRefusal.MissingCellReferences:
                return new EditProblem("This sheet cannot be edited safely",
                    "The workbook was saved by a program that leaves out cell addresses. Open it in Excel "
                        + "and save it once, then try again. " + why, ex.Reason);

            case WriteBackRefusal.NotesLayout:
                return new EditProblem("These notes cannot be edited from the drawing", why, ex.Reason);

            case WriteBackRefusal.RowsInUse:
                return new EditProblem("There is no room for the new notes", why, ex.Reason);

            case WriteBackRefusal.ProtectedContent:
                return new EditProblem(program + " content would be lost", why, ex.Reason);

            case WriteBackRefusal.ValidationFailed:
                return new EditProblem("The edit failed a safety check", why + " " + file + " is unchanged.", ex.Reason);

            case WriteBackRefusal.PasswordToModify:
                // Not retryable, with no fix phrase; it passes a ready-made sentence, the full
                // path and a button caption for opening the file in the source program.
                return new EditProblem(file + " is protected by its owner",
                    why,
                    ex.Reason, false, null,
                    file + " needs a password to change it. Ask its owner, or open it in "
                        + program + " and save a copy.",
                    null,
                    path,
                    "Open in " + program);

            case WriteBackRefusal.AmbiguousNumber:
                // The fix phrase refers to the Store buttons the dialog offers when a number can
                // be read two ways.
                return new EditProblem("That number can be read two ways", why, ex.Reason, true,
                    "pick one of the Store buttons");

            default:
                // Reasons with no case of their own still get a generic title and the refusal's
                // message.
                return new EditProblem("The edit was refused", why, ex.Reason);
        }
    }

    /// <summary>The source exists but the file has been altered since the schedule was drawn.</summary>
    public static EditProblem ChangedSinceDrawn(string linkName, string path, string program)
    {
        // Shares the FileChanged reason with the refusal from the write itself, so callers
        // treat both alike.
        return new EditProblem(Path.GetFileName(path) + " changed since " + linkName + " was drawn",
            "Reload " + linkName + " first so you edit what is really in " + program + ", then make the "
                + "edit again. " + NothingWritten,
            WriteBackRefusal.FileChanged);
    }

    /// <summary>The link's source is missing or unreadable.</summary>
    public static EditProblem NotFound(string linkName, string path)
    {
        // The detail names the full expected path, so the user can see where the link points
        // before relinking.
        return new EditProblem(Path.GetFileName(path) + " was not found",
            "The file linked to " + linkName + " is not at " + path + ". Use Manage Links > Relink. "
                + NothingWritten,
            WriteBackRefusal.FileMissing);
    }

    /// <summary>The path sits outside the link's own folder.</summary>
    public static EditProblem OtherProject(string linkName, string path)
    {
        // Reported as FileMissing, because from this project's side the file is missing even
        // though a copy exists elsewhere.
        return new EditProblem(Path.GetFileName(path) + " is not in this project's folder",
            "It exists only at its original location (" + path + "), which may belong to another project. "
                + "Schedule Link never writes to it. "
                + "Copy the file into this project's folder or use Manage Links > Relink. " + NothingWritten,
            WriteBackRefusal.FileMissing);
    }

    /// <summary>The source could not be read at all.</summary>
    public static EditProblem Unreadable(string path, string detail)
    {
        // Uses the same closing words as NothingWritten; detail must not be null, since it is
        // trimmed before use.
        return new EditProblem(Path.GetFileName(path) + " could not be read",
            detail.TrimEnd() + " Nothing was written.");
    }

    /// <summary>Any other failure while writing.</summary>
    public static EditProblem Failed(string path, Exception ex)
    {
        // No refusal reason is passed and the problem is retryable, so Footer asks the user to fix
        // it and repeat the action, or Cancel.
        return new EditProblem(ArrangeCandidate.FileNameOf(path) + " was not changed",
            ex.Message.TrimEnd() + " " + NothingWritten, null, true);
    }
}
