using Autodesk.Revit.DB;
using ScheduleLink.Revit.Logic;

namespace ScheduleLink.Revit.Drawing;

/// <summary>
/// What a failure-whispering transaction refused, and whether it rolled back:
/// the word a result must be written from, so a report never says a link was
/// kept or compared when Revit discarded the work.
/// </summary>
public sealed class FailureCapture
{
    private readonly List<string> _errors = [];

    public IReadOnlyList<string> Errors => _errors;
    public bool RolledBack { get; private set; }

    internal void Record(IEnumerable<string> errors)
    {
        // Any recorded failure marks the transaction as rolled back, even when the error list
        // passed in is empty.
        RolledBack = true;
        _errors.AddRange(errors);
    }

    /// <summary>The phrased reason the work was undone, or null when it was
    /// kept.</summary>
    public string Message(string name, string outcome) =>
        RolledBack ? FailurePolicy.RolledBackMessage(name, outcome, _errors) : null;
}
