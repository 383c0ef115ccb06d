using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost;

/// <summary>
/// Revit's part and no more, on the stand-in: reads the .addin manifest, loads the assembly it
/// names, starts the application, prints the ribbon, opens a model and runs the named buttons'
/// commands, then shuts the add-in down. What the add-in logged is printed after each step.
/// </summary>
/// <remarks>
/// Usage: RevitHost [--addin path/to/ScheduleLink.addin] [--family] [button ...]
/// A button is named by its id (SL_ReloadAll), its id without "SL_", or its command class.
/// </remarks>
public static class Program
{
    public static int Main(string[] args)
    {
        var manifest = Path.Combine(AppContext.BaseDirectory, "ScheduleLink.addin");
        var family = false;
        var wanted = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--addin" && i + 1 < args.Length) manifest = Path.GetFullPath(args[++i]);
            else if (args[i] == "--family") family = true;
            else wanted.Add(args[i]);
        }

        var log = new LogTail();

        // 1. The manifest, as Revit reads it from its add-in folder.
        var addIn = XDocument.Load(manifest).Root!.Elements("AddIn")
            .First(a => (string?)a.Attribute("Type") == "Application");
        var assemblyPath = Path.Combine(Path.GetDirectoryName(manifest)!, (string)addIn.Element("Assembly")!);
        var className = (string)addIn.Element("FullClassName")!;
        Console.WriteLine($"Manifest {manifest}");
        Console.WriteLine($"  {(string?)addIn.Element("Name")}: {className} in {Path.GetFileName(assemblyPath)}" +
                          $" (client {(string?)addIn.Element("ClientId")}, vendor {(string?)addIn.Element("VendorId")})");

        // 2. The assembly and the application class it names.
        var assembly = Assembly.LoadFrom(assemblyPath);
        var appType = assembly.GetType(className, throwOnError: true)!;
        if (!typeof(IExternalApplication).IsAssignableFrom(appType))
        {
            Console.WriteLine($"{className} is not an IExternalApplication; Revit would not load it.");
            return 1;
        }
        var app = (IExternalApplication)Activator.CreateInstance(appType)!;

        // 3. Start-up, and the ribbon it built.
        var revit = new Application();
        var controlled = new UIControlledApplication(revit);
        Step("OnStartup", () => app.OnStartup(controlled), log);
        PrintRibbon(controlled);

        // 4. A model, opened the way the user opens one.
        var folder = Path.Combine(Path.GetTempPath(), "RevitHost");
        var document = family
            ? new Document(revit, "Example Family", Path.Combine(folder, "Example Family.rfa"), isFamilyDocument: true)
            : Document.NewProject(revit, "Example Project", Path.Combine(folder, "Example Project.rvt"));
        revit.OpenDocument(document);
        Console.WriteLine($"Opened {document.Title}{(family ? " (family)" : string.Empty)}");
        log.Print();

        // 5. The named buttons, each through its availability class first.
        var ui = new UIApplication(revit);
        var buttons = controlled.Panels.SelectMany(p => p.Items).OfType<PushButton>().ToList();
        foreach (var name in wanted)
        {
            var button = buttons.FirstOrDefault(b => Names(b).Contains(name, StringComparer.OrdinalIgnoreCase));
            if (button is null)
            {
                Console.WriteLine($"{name}: no such button on the ribbon");
                continue;
            }
            var available = button.AvailabilityClassName is not { Length: > 0 } availability
                || ((IExternalCommandAvailability)Create(button.AssemblyName, availability))
                    .IsCommandAvailable(ui, new CategorySet());
            Console.WriteLine($"{button.Name}: {(available ? "available" : "greyed out")}");
            if (!available) continue;

            var command = (IExternalCommand)Create(button.AssemblyName, button.ClassName);
            var message = string.Empty;
            Step($"{button.Name} Execute", () => command.Execute(new ExternalCommandData(ui), ref message, new ElementSet()), log);
            if (message.Length > 0) Console.WriteLine($"  message: {message}");
        }

        // 6. Revit's idle moment, then what the model holds.
        Console.WriteLine($"External events run: {ui.RunExternalEvents()}");
        log.Print();
        Console.WriteLine($"{document.Title} holds:");
        foreach (var kind in new FilteredElementCollector(document).GroupBy(e => e.GetType().Name).OrderBy(g => g.Key))
            Console.WriteLine($"  {kind.Count(),3} {kind.Key}");

        // 7. Revit closing.
        Step("OnShutdown", () => app.OnShutdown(controlled), log);
        return 0;
    }

    // Runs one call into the add-in; an exception Revit would catch is printed as such.
    private static void Step(string what, Func<Result> call, LogTail log)
    {
        try { Console.WriteLine($"{what}: {call()}"); }
        catch (Exception ex) { Console.WriteLine($"{what}: threw {ex.GetType().Name}: {ex.Message}"); }
        log.Print();
    }

    private static void PrintRibbon(UIControlledApplication controlled)
    {
        foreach (var tab in controlled.Tabs)
        {
            Console.WriteLine($"Ribbon tab \"{tab}\"");
            foreach (var panel in controlled.Panels.Where(p => p.Tab == tab))
            {
                Console.WriteLine($"  panel \"{panel.Name}\"{(panel.Visible ? string.Empty : " (hidden)")}");
                foreach (var item in panel.Items.OfType<PushButton>())
                    Console.WriteLine($"    {item.Name,-18} \"{item.ItemText.Replace('\n', ' ')}\" -> {item.ClassName}" +
                                      $" [availability {item.AvailabilityClassName ?? "always"}]" +
                                      $"{(item.HasImages ? string.Empty : " (no icons)")}{(item.Visible ? string.Empty : " (hidden)")}");
            }
        }
        if (controlled.Tabs.Count == 0) Console.WriteLine("Ribbon: nothing added");
    }

    private static IEnumerable<string> Names(PushButton button) =>
    [
        button.Name,
        button.Name.StartsWith("SL_", StringComparison.Ordinal) ? button.Name[3..] : button.Name,
        button.ClassName,
        button.ClassName[(button.ClassName.LastIndexOf('.') + 1)..],
    ];

    // Revit finds a button's classes by assembly path and full name.
    private static object Create(string assemblyPath, string typeName) =>
        Activator.CreateInstance(Assembly.LoadFrom(assemblyPath).GetType(typeName, throwOnError: true)!)!;
}

/// <summary>
/// Prints what the add-in wrote to its log since the last look: each entry's first line, and the
/// first line of an exception under it. The add-in logs under the user's application data.
/// </summary>
internal sealed class LogTail
{
    private static readonly Regex Entry = new(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} (\w+) (.*)$");
    private readonly string _folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ScheduleLink", "logs");
    private readonly Dictionary<string, long> _seen = new();

    public LogTail()
    {
        foreach (var file in Files()) _seen[file] = new FileInfo(file).Length;
    }

    public void Print()
    {
        foreach (var file in Files())
        {
            _seen.TryGetValue(file, out var from);
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (stream.Length <= from) continue;
            stream.Seek(from, SeekOrigin.Begin);
            var text = new StreamReader(stream).ReadToEnd();
            _seen[file] = stream.Length;

            var underError = false;
            foreach (var line in text.Split('\n').Select(l => l.TrimEnd('\r')))
            {
                var entry = Entry.Match(line);
                if (entry.Success)
                {
                    Console.WriteLine($"  log {entry.Groups[1].Value}: {entry.Groups[2].Value}");
                    underError = entry.Groups[1].Value == "ERROR";
                }
                else if (underError && line.Length > 0)
                {
                    Console.WriteLine($"    {line}");
                    underError = false;
                }
            }
        }
    }

    private IEnumerable<string> Files() =>
        Directory.Exists(_folder) ? Directory.GetFiles(_folder, "*.log").OrderBy(f => f) : [];
}
