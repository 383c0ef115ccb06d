using System.Collections.Generic;

namespace ScheduleLink.Ui.Hosting;

/// <summary>
/// What a host-side operation achieved: how many schedules it handled, how many
/// changed or were already current, where they landed, and anything that went
/// wrong along the way.
/// </summary>
public sealed class HostResult
{
    /// <summary>
    /// Problems keep every entry, repeats included; notes keep each text only once.
    /// </summary>
    private readonly List<string> _problems = new();
    private readonly List<string> _notes = new();

    /// <summary>Schedules handled successfully.</summary>
    public int Succeeded { get; set; }

    /// <summary>The sheet the schedules were put on, for example "on sheet E-201".</summary>
    public string? Where { get; set; }

    /// <summary>Schedules that changed.</summary>
    public int Changed { get; set; }

    /// <summary>Schedules that were already current.</summary>
    public int AlreadyCurrent { get; set; }

    public System.Collections.Generic.IReadOnlyList<string> Problems => _problems;

    /// <summary>
    /// Ok depends only on problems; notes never make a result fail.
    /// </summary>
    public bool Ok => _problems.Count == 0;

    public void Problem(string message)
    {
        _problems.Add(message);
    }

    /// <summary>Things that were left alone: an object not taken from the drawing, or not found in this one.</summary>
    public System.Collections.Generic.IReadOnlyList<string> Notes => _notes;

    public void Note(string message)
    {
        // The check compares exact text, so the same note from several schedules shows once.
        if (!_notes.Contains(message))
        {
            _notes.Add(message);
        }
    }

    /// <summary>Every line to show in the window: problems first, then notes.</summary>
    public System.Collections.Generic.IReadOnlyList<string> Lines
    {
        get
        {
            // Lines is a fresh copy on each read, problems first, then notes.
            var all = new System.Collections.Generic.List<string>(_problems.Count + _notes.Count);
            all.AddRange(_problems);
            all.AddRange(_notes);
            return all;
        }
    }

    /// <summary>Folds another operation's result into this one, for counting a whole run.</summary>
    public void Merge(HostResult other)
    {
        Succeeded += other.Succeeded;
        Changed += other.Changed;
        AlreadyCurrent += other.AlreadyCurrent;
        // Problems are added as they are, but notes go through Note, so merged runs do not repeat
        // a note.
        _problems.AddRange(other.Problems);
        foreach (var note in other.Notes)
        {
            Note(note);
        }
    }

    /// <summary>The one-line summary shown in the window, counting schedules.</summary>
    public string Summary(string verbPast) => Summary(verbPast, "schedule", "schedules");

    /// <summary>The one-line summary shown in the window.</summary>
    public string Summary(string verbPast, string singular, string plural)
    {
        var text = $"{verbPast} {Succeeded} {(Succeeded == 1 ? singular : plural)}";
        // Where is added only when something succeeded, so "0 schedules on sheet E-201" never
        // shows.
        if (Succeeded > 0 && !string.IsNullOrEmpty(Where))
        {
            text += " " + Where;
        }

        // The split shows only when changed plus current add up to succeeded, for example 3
        // succeeded as 2 changed and 1 current.
        text += Succeeded > 0 && Changed + AlreadyCurrent == Succeeded
            ? $": {Changed} changed, {AlreadyCurrent} already current."
            : ".";

        if (_problems.Count > 0)
        {
            // The problem count is added after the stop, for example "Linked 2 schedules. 1
            // problem."
            text += $" {_problems.Count} problem{(_problems.Count == 1 ? string.Empty : "s")}.";
        }

        return text;
    }
}
