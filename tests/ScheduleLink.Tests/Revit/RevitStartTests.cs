/*
 * Loads the add-in the way the ScheduleLink.addin manifest beside the test binaries describes it,
 * and checks that the named class implements IExternalApplication. It then checks the two command
 * availability classes with no document open, with a project open, and after a family document is
 * opened.
 */
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ScheduleLink.Revit.Commands;

namespace ScheduleLink.Tests.Revit;

/// <summary>Revit's start as examples/RevitHost does it, on the stand-in, as far as it goes without WPF.</summary>
public class RevitStartTests
{
    [Fact]
    public void The_manifest_names_the_application_and_the_buttons_answer_for_a_project_but_not_a_family()
    {
        var addIn = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "ScheduleLink.addin")).Root!.Element("AddIn")!;
        Assert.Equal("Application", (string?)addIn.Attribute("Type"));
        var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, (string)addIn.Element("Assembly")!));
        var app = assembly.GetType((string)addIn.Element("FullClassName")!);
        Assert.NotNull(app);
        Assert.True(typeof(IExternalApplication).IsAssignableFrom(app));

        var revit = new Application();
        var ui = new UIApplication(revit);
        IExternalCommandAvailability project = new ProjectAvailability(), always = new AlwaysAvailable();
        // With no document open, the project-only availability answers no.
        Assert.False(project.IsCommandAvailable(ui, new CategorySet()));

        revit.OpenDocument(Document.NewProject(revit, "Project"));
        Assert.True(project.IsCommandAvailable(ui, new CategorySet()));

        // After a family document is opened, project availability turns false, while
        // AlwaysAvailable stays true.
        revit.OpenDocument(new Document(revit, "Family", isFamilyDocument: true));
        Assert.False(project.IsCommandAvailable(ui, new CategorySet()));
        Assert.True(always.IsCommandAvailable(ui, new CategorySet()));
    }
}
