using Autodesk.AutoCAD.ApplicationServices;
using ScheduleLink.Tests;
using ScheduleLink.Ui.Diagnostics;
using ScheduleLink.Ui.Licensing;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ScheduleLink.AutoCad.Tests;

/// <summary>
/// A test's own folder (the add-in's settings and logs go there too), a drawing saved in it, and
/// small .xlsx and .docx sources written as zip + XML. The licence check a test installs is put
/// back when it ends.
/// </summary>
internal sealed class Sources : IDisposable
{
    private readonly ILicenseCheck _licence = License.Current;

    public Sources(bool readOnly = false)
    {
        Folder = Path.Combine(Path.GetTempPath(), "acad-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        AppPaths.Root = Path.Combine(Folder, "appdata");
        Drawing = AcadApp.DocumentManager.Add(Path.Combine(Folder, "sheet.dwg"), readOnly);
    }

    public string Folder { get; }
    public Document Drawing { get; }

    /// <summary>One sheet of bordered cells, written by the shared <see cref="TestFiles"/>.</summary>
    public string Workbook(string name, string sheet, params string[][] rows) => TestFiles.Workbook(Folder, sheet, rows, name);

    public string Document(string name, params string[] paragraphs) => TestFiles.Document(Folder, name, paragraphs);

    public void Dispose()
    {
        Drawing.CloseAndDiscard();
        AppPaths.Root = null!;
        License.Current = _licence;
        try { Directory.Delete(Folder, true); }
        catch (IOException) { }
    }
}
