using System;

namespace ScheduleLink.AutoCad.Logic;

public enum DoubleClickGuardState
{
    Off,
    WaitingForEdit,
    Editing,
    Settling
}

/// <summary>
/// PassThrough is value 0, so it is the default action.
/// </summary>
public enum DoubleClickAction
{
    /// <summary>Not a double-click on a link, or a command is running:
    /// AutoCAD keeps the click.</summary>
    PassThrough,

    /// <summary>The click is swallowed.</summary>
    Consume,

    /// <summary>Run SCHEDEDITAT.</summary>
    Edit
}

/// <summary>
/// Follows a click on linked text through the edit it starts, so that the
/// block editor the same gesture would open is vetoed while the guard is on.
/// </summary>
public sealed class DoubleClickGuard
{
    /// <summary>
    /// How long the guard stays on after the edit command has finished.
    /// </summary>
    public static readonly TimeSpan SettleDelay = TimeSpan.FromMilliseconds(500);

    private DateTime _sinceUtc;

    public DoubleClickGuardState State { get; private set; }

    /// <summary>
    /// The first click on linked text: wait for the edit.
    /// </summary>
    public void Arm(DateTime nowUtc)
    {
        State = DoubleClickGuardState.WaitingForEdit;
        _sinceUtc = nowUtc;
    }

    /// <summary>
    /// A double-click on linked text with no command running starts an edit
    /// when the guard is off or settling. Any other double-click is passed
    /// through when the guard is off and consumed otherwise; while settling
    /// that restarts the settling period.
    /// </summary>
    public DoubleClickAction DoubleClick(bool onLinkedValue, bool commandActive, DateTime nowUtc)
    {
        switch (State)
        {
            case DoubleClickGuardState.Off:
                // When off, only a double-click on linked text with no command running starts an
                // edit.
                if (!onLinkedValue || commandActive) return DoubleClickAction.PassThrough;
                return DoubleClickAction.Edit;
            case DoubleClickGuardState.Settling:
                if (onLinkedValue && !commandActive) return DoubleClickAction.Edit;
                // A stray double-click while settling pushes the end of the settling period back.
                _sinceUtc = nowUtc;
                return DoubleClickAction.Consume;
            // Waiting and Editing swallow every double-click, so a repeated click cannot start a
            // second edit.
            default:
                return DoubleClickAction.Consume;
        }
    }

    /// <summary>
    /// True while the guard is on.
    /// </summary>
    public bool QuietEcho => State != DoubleClickGuardState.Off;

    /// <summary>
    /// The given value with bits 0 and 1 set.
    /// </summary>
    public static int QuietMenuEcho(int userValue) => userValue | 0x3;

    public void Restored() => State = DoubleClickGuardState.Off;

    /// <summary>
    /// SCHEDEDITAT starting while waiting or settling moves the guard to
    /// Editing. Otherwise, in those states, true for any command other than
    /// the block editors.
    /// </summary>
    public bool CommandStarting(string globalName, DateTime nowUtc)
    {
        var name = Clean(globalName);
        switch (State)
        {
            case DoubleClickGuardState.WaitingForEdit:
                // Waiting and Settling handle commands the same way: SCHEDEDITAT starts Editing,
                // and any command other than the block editors returns true.
                if (name == "SCHEDEDITAT") { State = DoubleClickGuardState.Editing; _sinceUtc = nowUtc; return false; }
                return !IsBlockEditor(name);
            case DoubleClickGuardState.Settling:
                if (name == "SCHEDEDITAT") { State = DoubleClickGuardState.Editing; _sinceUtc = nowUtc; return false; }
                return !IsBlockEditor(name);
            // Off and Editing never report a command.
            default:
                return false;
        }
    }

    /// <summary>
    /// SCHEDEDITAT finishing starts the settling period.
    /// </summary>
    public void CommandFinished(string globalName, DateTime nowUtc)
    {
        // Only the edit command ends Editing; other commands finishing leave the state alone.
        if (State == DoubleClickGuardState.Editing && Clean(globalName) == "SCHEDEDITAT")
        {
            State = DoubleClickGuardState.Settling;
            _sinceUtc = nowUtc;
        }
    }

    /// <summary>
    /// Whether the guard may be turned off at idle: never with a command
    /// running, after the fallback delay while waiting, and after the
    /// settling delay while settling. Editing with no command running moves
    /// to settling.
    /// </summary>
    public bool IdleMayRestore(DateTime nowUtc, bool commandActive)
    {
        if (commandActive) return false;
        switch (State)
        {
            case DoubleClickGuardState.WaitingForEdit:
                return nowUtc - _sinceUtc >= PendingVariableRestore.IdleFallbackDelay;
            // Editing with no command running at idle moves to Settling, so the guard still stays
            // on for one settling delay before it turns off.
            case DoubleClickGuardState.Editing:
                State = DoubleClickGuardState.Settling;
                _sinceUtc = nowUtc;
                return false;
            case DoubleClickGuardState.Settling:
                return nowUtc - _sinceUtc >= SettleDelay;
            default:
                return false;
        }
    }

    /// <summary>
    /// True for a block editor command while the guard is on; names that
    /// start with # are never vetoed.
    /// </summary>
    public bool ShouldVeto(string globalName)
    {
        if (State == DoubleClickGuardState.Off) return false;
        // Empty names and names starting with # are not vetoed; other names have their leading _ .
        // + stripped before the check.
        if (string.IsNullOrEmpty(globalName) || globalName[0] == '#') return false;
        return IsBlockEditor(Clean(globalName));
    }

    private static bool IsBlockEditor(string name)
        => name is "BEDIT" or "REFEDIT";

    private static string Clean(string name)
        => (name ?? string.Empty).Trim().TrimStart('_', '.', '+').ToUpperInvariant();
}
