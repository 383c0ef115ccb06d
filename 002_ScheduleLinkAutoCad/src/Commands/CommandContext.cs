using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using ScheduleLink.Ui.Windows;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ScheduleLink.AutoCad.Commands;

/// <summary>
/// What a command hands its worker: the drawing it was called in, and ways to report results
/// on the command line and in a result notice.
/// </summary>
public sealed class CommandContext
{
    internal CommandContext(Document doc)
    {
        Document = doc;
    }

    /// <summary>The drawing the command was called in.</summary>
    public Document Document { get; }
    /// <summary>The drawing's database.</summary>
    public Autodesk.AutoCAD.DatabaseServices.Database Database => Document.Database;
    /// <summary>The drawing's editor, for prompts and the command line.</summary>
    public Editor Editor => Document.Editor;

    /// <summary>
    /// The handle of the main AutoCAD window, the owner for Schedule Link's own windows.
    /// </summary>
    public nint Owner => AutoCad.Hosting.HostUi.MainHandle;

    /// <summary>Writes a paragraph to the command line below the current line.</summary>
    public void Say(string text)
    {
        // WriteMessage adds no line break, so each message is started on its own line.
        Editor.WriteMessage("\n" + text);
    }

    /// <summary>Reports a result on the command line and in a result notice, counting schedules.</summary>
    public void Notice(ScheduleLink.Ui.Hosting.HostResult result, string verbPast)
    {
        Notice(result, verbPast, "schedule", "schedules");
    }

    /// <summary>
    /// Reports a result on the command line and in a result notice, using the given
    /// singular and plural for the count.
    /// </summary>
    public void Notice(ScheduleLink.Ui.Hosting.HostResult result, string verbPast,
        string singular, string plural)
    {
        // The notice kind depends on both the overall outcome and how many succeeded.
        NoticeKind notice = NoticePolicy.KindOf(result.Ok, result.Succeeded);
        // The same summary text goes to the command line and to the notice.
        string summary = result.Summary(verbPast, singular, plural);
        Say("Schedule Link: " + summary);
        foreach (string problem in result.Problems)
        {
            // Problems are written to the log and to the command line; notes go to the command
            // line only.
            ScheduleLink.Ui.Diagnostics.Log.Warn(verbPast + ": " + problem);
            Say("  " + problem);
        }
        foreach (string note in result.Notes)
        {
            Say("  " + note);
        }
        // The notice comes after the command-line lines, so the text is already there when the
        // notice appears.
        ResultNotice.Show(Owner, summary, result.Lines, notice);
    }

    /// <summary>Reads an AutoCAD system variable as an integer; any problem reads as 0.</summary>
    public static int IntVariable(string name)
    {
        try
        {
            // A null value reads as 0, like a failed read.
            var value = AcadApp.GetSystemVariable(name);
            // integer system variables are read the same way in every culture
            return value == null ? 0 : System.Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
        }
        // a missing or non-numeric value reads as 0, so a command is not stopped by it
        catch (System.Exception ex) when (ex
            is Autodesk.AutoCAD.Runtime.Exception
            or System.FormatException or System.InvalidCastException
            or System.OverflowException)
        {
            // Only conversion and AutoCAD errors are swallowed; any other exception still reaches
            // the caller.
            return 0;
        }
    }
}
