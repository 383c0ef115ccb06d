namespace ScheduleLink.Revit.Logic;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The facts the prompt needs, lifted out of the event args so the rule holds
/// no Revit object.
/// </summary>
public sealed class PrintEventFacts
{
  public bool IsFamily { get; set; }
  public bool Cancellable { get; set; } = true;
  public bool JournalPlaying { get; set; }
  public bool IsActiveInUi { get; set; } = true;
  public bool WarningEnabled { get; set; } = true;
  public bool SuppressedForSession { get; set; }
}

public static class PrintPromptPolicy
{
  public enum Answer { Continue, ContinueAndStopAsking, Cancel, Dismissed, CancelAndReload }

  /// <summary>The reason to stay silent, or null to prompt</summary>
  public static string? SkipReason(PrintEventFacts facts)
  {
    // An event that cannot be cancelled is checked first, since a prompt there could not stop the
    // export whatever the answer.
    if (!facts.Cancellable) return "not cancellable";
    if (facts.IsFamily) return "family document";
    if (!facts.WarningEnabled) return "turned off in settings (warnBeforePrintExport=false)";
    if (facts.SuppressedForSession) return "turned off for this session";
    // Journal and background checks come after the settings checks, so a turned-off warning
    // reports the setting even during batch runs.
    if (facts.JournalPlaying) return "a journal is playing (batch automation)";
    if (!facts.IsActiveInUi) return "not the active document (a batch or background export)";
    return null;
  }

  /// <summary>Cancel and Cancel-and-Reload both stop the export</summary>
  public static bool CancelsTheOperation(Answer answer) =>
    answer is Answer.Cancel or Answer.CancelAndReload;
}

/// <summary>
/// Which schedules we already warned about, per open document.
/// </summary>
public sealed class PromptMemory
{
  /// <summary>
  /// There is one stored signature per document key. Remembering a new one replaces the old, and
  /// keys compare without regard to case.
  /// </summary>
  private readonly Dictionary<string, string> _answered = new(StringComparer.OrdinalIgnoreCase);

  /// <summary>Whether this document was already asked about the same problems</summary>
  public bool AlreadyAnswered(string documentKey, string signature)
    => _answered.TryGetValue(documentKey, out var seen) && seen == signature;

  /// <summary>
  /// Once a prompt is remembered, the same set of problems stays silent until Forget is called or
  /// the signature changes.
  /// </summary>
  public void Remember(string documentKey, string signature) => _answered[documentKey] = signature;

  /// <summary>After a reload the problem changed and warrants a new prompt</summary>
  public void Forget(string documentKey) => _answered.Remove(documentKey);

  /// <summary>The same problems give the same text, whatever their order</summary>
  public static string Signature(IEnumerable<Ui.Hosting.LinkCheck> problems)
    => string.Join("\n", problems
      .Select(p => p.Record.Id + "|" + p.State + "|" + p.ResolvedPath)
      .OrderBy(s => s, StringComparer.Ordinal));
}
