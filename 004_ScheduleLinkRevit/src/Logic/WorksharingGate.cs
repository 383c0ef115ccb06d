namespace ScheduleLink.Revit.Logic;

using System;
using System.Collections.Generic;

/// <summary>
/// Records which documents a read is currently loading, so that what they
/// raise can be told apart from the user's own work. A document counts as
/// foreign while the read is open and for a short grace after it closes.
/// </summary>
public sealed class WorksharingGate
{
  /// <summary>Covers warnings that arrive on a later pump, or when nothing pumped at all</summary>
  public static readonly TimeSpan Grace = TimeSpan.FromSeconds(3);

  private readonly Func<DateTime> _clock;
  private readonly Dictionary<object, State> _states = new();

  public WorksharingGate(Func<DateTime>? clock = null) => _clock = clock ?? (() => DateTime.UtcNow);

  private sealed class State
  {
    public int Depth;
    public DateTime? EndedUtc;
  }

  public void Begin(object? document)
  {
    if (document is null) return;
    // Begin and End nest per document, and End only closes the grace when the depth reaches zero.
    if (!_states.TryGetValue(document, out var state)) _states[document] = state = new State();
    state.Depth++;
  }

  public void End(object? document)
  {
    if (document is null) return;
    // An End without a Begin still starts a grace for that document, and the depth never goes
    // below zero.
    if (!_states.TryGetValue(document, out var state)) _states[document] = state = new State();
    if (state.Depth > 0) state.Depth--;
    // Keep it standing past the close too: a warning queued by the close
    // arrives after it, and the grace exists to cover that
    state.EndedUtc = _clock();
  }

  /// <summary>True while the read is still open, or within the grace after it closed</summary>
  public bool IsForeign(object? document)
  {
    if (document is null || !_states.TryGetValue(document, out var state)) return false;
    if (state.Depth > 0) return true;
    // A document ended two seconds ago is still foreign, and at three seconds it is not. Entries
    // are removed only by Forget.
    return state.EndedUtc is { } ended && _clock() - ended < Grace;
  }

  /// <summary>Drops everything recorded for a document</summary>
  public void Forget(object? document)
  {
    if (document is not null) _states.Remove(document);
  }
}
