// Stand-in for AutoCAD (a CAD host program, not rebuilt): runtime, colour and font types the add-in
// calls, written from its callers for building and running the add-in here.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Runtime
{
    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
        Redraw = 0x4,
        UsePickSet = 0x8,
        NoBlockEditor = 0x80000,
    }

    /// <summary>Marks a command; a host finds these by reflection, as AutoCAD does on NETLOAD.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags) => GlobalName = globalName;

        public string GlobalName { get; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    /// <summary>The reasons the stand-in refuses an operation.</summary>
    public enum ErrorStatus
    {
        InvalidInput,
        NullObjectId,
        UnknownHandle,
        WasErased,
        NotOpenForWrite,
        NotInTransaction,
        OnLockedLayer,
        KeyNotFound,
        DuplicateRecordName,
        InvalidSymbolTableName,
        RegappIdNotFound,
        BadDxfSequence,
        InvalidExtents,
        NotApplicable,
        LockViolation,
        DatabaseDisposed,
    }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus status) : this(status, status.ToString()) { }

        public Exception(ErrorStatus status, string message) : base(message) { }
    }

    public sealed class RXClass
    {
        private static readonly Dictionary<Type, RXClass> Classes = new Dictionary<Type, RXClass>();

        private RXClass() { }

        internal static RXClass For(Type type)
        {
            lock (Classes)
            {
                if (!Classes.TryGetValue(type, out var c)) Classes[type] = c = new RXClass();
                return c;
            }
        }
    }

    public abstract class RXObject : IDisposable
    {
        public static RXClass GetClass(Type type) => RXClass.For(type);

        public void Dispose() { }
    }

    /// <summary>Overrules registered per class; entities look them up for their own class and its bases.</summary>
    public abstract class Overrule : RXObject
    {
        private static readonly Dictionary<RXClass, List<Overrule>> Registered = new Dictionary<RXClass, List<Overrule>>();
        private bool _customFilter;

        public static bool Overruling { get; set; }

        public static void AddOverrule(RXClass targetClass, Overrule overrule, bool addAtLast)
        {
            if (!Registered.TryGetValue(targetClass, out var list)) Registered[targetClass] = list = new List<Overrule>();
            if (addAtLast) list.Add(overrule); else list.Insert(0, overrule);
        }

        public static void RemoveOverrule(RXClass targetClass, Overrule overrule)
        {
            if (Registered.TryGetValue(targetClass, out var list)) list.Remove(overrule);
        }

        public virtual bool IsApplicable(RXObject overruledSubject) => true;

        public void SetCustomFilter() => _customFilter = true;

        /// <summary>The first registered overrule of type T that takes this subject, or null.</summary>
        internal static T? For<T>(RXObject subject) where T : Overrule
        {
            if (!Overruling) return null;
            for (var type = subject.GetType(); type != null; type = type.BaseType)
            {
                if (!Registered.TryGetValue(RXClass.For(type), out var list)) continue;
                foreach (var o in list.ToArray())
                    if (o is T t && (!o._customFilter || o.IsApplicable(subject))) return t;
            }
            return null;
        }
    }
}

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod
    {
        ByLayer = 0xC0,
        ByAci = 0xC3,
    }

    public sealed class Color
    {
        private Color(ColorMethod method, short index) { ColorMethod = method; ColorIndex = index; }

        internal ColorMethod ColorMethod { get; }
        internal short ColorIndex { get; }

        public static Color FromColorIndex(ColorMethod method, short index) => new Color(method, index);
    }

    public enum TransparencyMethod
    {
        ByLayer = 0,
    }

    /// <summary>Only by-layer transparency is asked for, and nothing reads it back.</summary>
    public struct Transparency
    {
        public Transparency(TransparencyMethod method) { }
    }
}

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public struct FontDescriptor
    {
        public FontDescriptor(string typeFace, bool bold, bool italic, int characterSet, int pitchAndFamily)
        {
            TypeFace = typeFace;
            Bold = bold;
            Italic = italic;
        }

        public string TypeFace { get; }
        public bool Bold { get; }
        public bool Italic { get; }
    }
}

namespace Autodesk.AutoCAD.Windows
{
    /// <summary>The add-in imports this namespace but calls nothing in it; this keeps the namespace present.</summary>
    internal static class NamespaceMarker { }
}
