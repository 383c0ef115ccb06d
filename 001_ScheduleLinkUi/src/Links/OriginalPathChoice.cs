using System;

namespace ScheduleLink.Ui.Links;

/// <summary>
/// The draw flow's "Yes to all / No to all" memory (S0c): whether to fall back to a
/// link's recorded original path, asked per link until the user answers "to all".
/// Kept as a class so the decision can be tested with an injected asker.
/// </summary>
public sealed class OriginalPathChoice
{
    /// <summary>Use this original path.</summary>
    public const string Yes = "Yes";

    /// <summary>Use this original path and every later one this run.</summary>
    public const string YesToAll = "Yes to all";

    /// <summary>Refuse this original path.</summary>
    public const string No = "No";

    /// <summary>Refuse and every later fallback too.</summary>
    public const string NoToAll = "No to all";

    /// <summary>True/false once the user chose "To all"; null until then.</summary>
    public bool? ForAll { get; private set; }

    /// <summary>Forget the in-run memory (start of a new draw run).</summary>
    public void Reset() => ForAll = null;

    /// <summary>
    /// True when the fallback should be used. <paramref name="ask"/> shows the prompt
    /// and returns one of the four results above; it's called only while no "to all"
    /// answer is remembered.
    /// </summary>
    public bool Decide(Func<string> ask)
    {
        if (ask is null)
        {
            throw new ArgumentNullException(nameof(ask));
        }
        // Once "to all" is answered, the asker is never called again until Reset.
        if (ForAll is { } remembered)
        {
            return remembered;
        }
        string answer = ask();
        // Any answer other than the four constants is treated as a single "no".
        if (answer == YesToAll) ForAll = true;
        else if (answer == NoToAll) ForAll = false;
        return answer == Yes || answer == YesToAll;
    }
}
