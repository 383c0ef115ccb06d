// AutoCAD's part of starting the add-in, on the AutoCAD stand-in (stubs/AutoCad) and no more:
// load the add-in, find its IExtensionApplication and [CommandMethod]s by reflection as NETLOAD
// does, open an empty drawing, Initialize, one idle, the commands named on the command line,
// then Terminate.
//   mono AutoCadHost.exe [path/ScheduleLink.AutoCad.dll] [COMMAND ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AutoCadHost;

internal static class Program
{
    private static int Main(string[] args)
    {
        var addinPath = args.FirstOrDefault(a => a.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ScheduleLink.AutoCad.dll");
        var commands = args.Where(a => !a.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)).ToList();

        var addin = Assembly.LoadFrom(Path.GetFullPath(addinPath));
        var types = LoadableTypes(addin);
        var appType = types.Single(t => Loads(() => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract));
        // The command table: global name to method, as AutoCAD builds it from the attributes.
        var table = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var type in types.Where(t => Loads(() => t.GetMethods() != null)))
            foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                foreach (var command in method.GetCustomAttributes<CommandMethodAttribute>())
                    table[command.GlobalName] = method;
        Console.WriteLine($"Loaded {addin.GetName().Name}: {appType.FullName}, {table.Count} commands ({string.Join(" ", table.Keys.OrderBy(k => k))})");

        var document = AcadApp.DocumentManager.Add();
        var app = (IExtensionApplication)Activator.CreateInstance(appType);
        app.Initialize();
        AcadApp.RaiseIdle();

        foreach (var name in commands)
        {
            if (!table.TryGetValue(name, out var method))
            {
                document.Editor.WriteMessage("\nUnknown command \"" + name.ToUpperInvariant() + "\".");
                continue;
            }
            document.Editor.WriteMessage("\nCommand: " + name.ToUpperInvariant());
            // An instance command gets an object of its class to run on.
            var target = method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType);
            try { document.RunCommand(name.ToUpperInvariant(), () => method.Invoke(target, null)); }
            catch (TargetInvocationException e)
            {
                // AutoCAD reports an exception that escapes a command and carries on.
                document.Editor.WriteMessage("\nUnhandled exception in " + name.ToUpperInvariant() + ": " + e.InnerException?.Message);
            }
            AcadApp.RaiseIdle();
        }

        Console.WriteLine("--- command line ---");
        Console.WriteLine(string.Concat(document.Editor.Messages).TrimStart('\n'));
        Console.WriteLine("--- drawing ---");
        PrintDrawing(document.Database);

        app.Terminate();
        return 0;
    }

    /// <summary>The add-in's types; those that cannot load here (no WPF under Mono) are left out, as they would fail to load in AutoCAD too.</summary>
    private static Type[] LoadableTypes(Assembly assembly)
    {
        try { return assembly.GetTypes(); }
        catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
    }

    /// <summary>False for a type that cannot load here.</summary>
    private static bool Loads(Func<bool> test)
    {
        try { return test(); }
        catch (TypeLoadException) { return false; }
    }

    private static void PrintDrawing(Database db)
    {
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (ObjectId id in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
            {
                var block = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                var entities = new List<string>();
                foreach (ObjectId entityId in block)
                    entities.Add(tr.GetObject(entityId, OpenMode.ForRead).GetType().Name);
                Console.WriteLine($"block {block.Name}: {entities.Count} entities"
                    + (entities.Count == 0 ? string.Empty : " (" + string.Join(", ", entities.GroupBy(e => e).Select(g => g.Count() + " " + g.Key)) + ")"));
            }
            foreach (ObjectId id in (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))
                Console.WriteLine("layer " + ((LayerTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name);
            foreach (ObjectId id in (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead))
                Console.WriteLine("regapp " + ((RegAppTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name);
            foreach (DBDictionaryEntry entry in (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead))
                Console.WriteLine("named object " + entry.Key);
            tr.Commit();
        }
    }
}
