// Stand-in for AutoCAD (a CAD host program, not rebuilt): the drawing database, object ids,
// transactions, dictionaries and extended data the add-in calls, written from its callers for
// building and running the add-in here. Everything lives in memory; a transaction keeps what it
// needs to undo its adds, erases and changes when it is aborted.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1 }

    public enum DxfCode
    {
        Start = 0,
        Text = 1,
        Int32 = 90,
        ExtendedDataAsciiString = 1000,
        ExtendedDataRegAppName = 1001,
    }

    public enum DuplicateRecordCloning { Ignore = 1 }

    public enum DwgVersion { Current = 0 }

    public struct Handle
    {
        public Handle(long value) { Value = value; }

        public long Value { get; }

        public override string ToString() => Value.ToString("X", CultureInfo.InvariantCulture);
    }

    /// <summary>A database and a handle; equal when both are.</summary>
    public struct ObjectId : IEquatable<ObjectId>
    {
        private readonly Database? _db;
        private readonly long _handle;

        internal ObjectId(Database db, long handle) { _db = db; _handle = handle; }

        public static ObjectId Null => default;
        public bool IsNull => _db == null;
        public Database Database => _db!;
        public Handle Handle => new Handle(_handle);
        public bool IsValid => Target != null;
        public bool IsErased => Target?._erased ?? false;

        internal DBObject? Target => _db?.Find(_handle);

        public bool Equals(ObjectId other) => ReferenceEquals(_db, other._db) && _handle == other._handle;
        public override bool Equals(object? obj) => obj is ObjectId id && Equals(id);
        public override int GetHashCode() => _handle.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => "(" + _handle.ToString("X", CultureInfo.InvariantCulture) + ")";
    }

    public sealed class ObjectIdCollection : IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> _ids = new List<ObjectId>();

        public int Count => _ids.Count;
        public ObjectId this[int index] => _ids[index];

        public int Add(ObjectId id) { _ids.Add(id); return _ids.Count - 1; }
        internal void Remove(ObjectId id) => _ids.Remove(id);

        public IEnumerator<ObjectId> GetEnumerator() => _ids.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }

        public short TypeCode { get; }
        public object Value { get; }

        public override string ToString() => "(" + TypeCode + " " + Convert.ToString(Value, CultureInfo.InvariantCulture) + ")";
    }

    public sealed class ResultBuffer : IEnumerable<TypedValue>, IDisposable
    {
        private readonly List<TypedValue> _values;

        public ResultBuffer(params TypedValue[] values) { _values = new List<TypedValue>(values); }

        public TypedValue[] AsArray() => _values.ToArray();
        public IEnumerator<TypedValue> GetEnumerator() => _values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Dispose does nothing in this stub. AutoCAD's ResultBuffer wraps native memory, which
        /// Dispose releases.
        /// </summary>
        public void Dispose() { }
    }

    public struct IdPair
    {
        internal IdPair(ObjectId value) { Value = value; }

        public ObjectId Value { get; }
    }

    /// <summary>Source id to clone id, filled by the clone calls.</summary>
    public sealed class IdMapping
    {
        private readonly Dictionary<ObjectId, ObjectId> _map = new Dictionary<ObjectId, ObjectId>();

        public IdPair this[ObjectId key] =>
            _map.TryGetValue(key, out var v) ? new IdPair(v) : throw new Exception(ErrorStatus.KeyNotFound, "Not cloned: " + key);

        internal void Set(ObjectId from, ObjectId to) => _map[from] = to;
        internal bool TryGet(ObjectId from, out ObjectId to) => _map.TryGetValue(from, out to);
    }

    public abstract class DBObject : RXObject
    {
        [NonSerialized] internal Database? _db;
        [NonSerialized] internal long _handle;
        [NonSerialized] internal Transaction? _writer;
        [NonSerialized] internal Transaction? _reader;
        [NonSerialized] internal Transaction? _createdIn;
        internal ObjectId _ownerId;
        internal ObjectId _extDict;
        internal bool _erased;
        internal List<TypedValue> _xdata = new List<TypedValue>();

        public ObjectId ObjectId => _db == null ? ObjectId.Null : new ObjectId(_db, _handle);
        public Handle Handle => new Handle(_handle);
        public Database Database => _db!;
        public ObjectId OwnerId => _ownerId;
        public ObjectId ExtensionDictionary => _extDict;
        public bool IsErased => _erased;
        public bool IsWriteEnabled => _db == null || _writer != null;

        /// <summary>Setting it replaces, per application named in it, that application's data; a name alone clears it.</summary>
        public ResultBuffer XData
        {
            get => _xdata.Count == 0 ? null! : new ResultBuffer(_xdata.ToArray());
            set
            {
                AssertWrite();
                var values = value?.AsArray() ?? new TypedValue[0];
                if (values.Length > 0 && values[0].TypeCode != (short)DxfCode.ExtendedDataRegAppName)
                    throw new Exception(ErrorStatus.BadDxfSequence, "Extended data must start with an application name (1001).");
                foreach (var group in Groups(values))
                {
                    var app = (string)group[0].Value;
                    if (_db != null && !_db.RegApps.Has(app))
                        throw new Exception(ErrorStatus.RegappIdNotFound, "Application " + app + " is not registered.");
                    var kept = Groups(_xdata.ToArray()).Where(g => !string.Equals((string)g[0].Value, app, StringComparison.OrdinalIgnoreCase));
                    _xdata = kept.SelectMany(g => g).Concat(group.Count > 1 ? group : Enumerable.Empty<TypedValue>()).ToList();
                }
            }
        }

        public ResultBuffer GetXDataForApplication(string appName)
        {
            var group = Groups(_xdata.ToArray()).FirstOrDefault(g => string.Equals((string)g[0].Value, appName, StringComparison.OrdinalIgnoreCase));
            return group == null ? null! : new ResultBuffer(group.ToArray());
        }

        private static IEnumerable<List<TypedValue>> Groups(TypedValue[] values)
        {
            List<TypedValue>? group = null;
            foreach (var v in values)
            {
                if (v.TypeCode == (short)DxfCode.ExtendedDataRegAppName)
                {
                    if (group != null) yield return group;
                    group = new List<TypedValue>();
                }
                group?.Add(v);
            }
            if (group != null) yield return group;
        }

        public void CreateExtensionDictionary()
        {
            AssertWrite();
            if (!_extDict.IsNull) return;
            var dict = new DBDictionary();
            _db!.Put(dict, ObjectId, _writer ?? _db.TransactionManager.Top);
            _extDict = dict.ObjectId;
        }

        public void Erase() => Erase(true);

        public void Erase(bool erasing)
        {
            AssertWrite();
            _erased = erasing;
        }

        public void UpgradeOpen()
        {
            if (IsWriteEnabled) return;
            var tx = _reader is { Active: true } ? _reader : _db!.TransactionManager.Top;
            if (tx == null) throw new Exception(ErrorStatus.NotInTransaction);
            tx.OpenForWrite(this);
        }

        internal void AssertWrite()
        {
            if (!IsWriteEnabled) throw new Exception(ErrorStatus.NotOpenForWrite, GetType().Name + " is not open for write.");
        }

        /// <summary>Every setter goes through here, so an object opened for read refuses changes.</summary>
        protected void Set<T>(ref T field, T value)
        {
            AssertWrite();
            field = value;
        }

        /// <summary>The objects this one owns, cloned and purged with it.</summary>
        internal virtual IEnumerable<ObjectId> Owned() => _extDict.IsNull ? Enumerable.Empty<ObjectId>() : new[] { _extDict };

        /// <summary>The symbol records this object points at.</summary>
        internal virtual IEnumerable<ObjectId> References() => Enumerable.Empty<ObjectId>();

        /// <summary>Adds a newly resident child to this object's list of owned ids.</summary>
        internal virtual void Adopt(ObjectId id) => throw new Exception(ErrorStatus.NotApplicable);

        internal virtual string Describe() => string.Empty;

        internal DBObject CloneState()
        {
            var copy = (DBObject)MemberwiseClone();
            foreach (var f in State.Fields(GetType())) f.SetValue(copy, State.Copy(f.GetValue(this)));
            copy._db = null; copy._handle = 0; copy._writer = copy._reader = copy._createdIn = null;
            return copy;
        }
    }

    /// <summary>Copies an object's fields for undo and cloning; bookkeeping fields are marked NonSerialized.</summary>
    internal static class State
    {
        private static readonly Dictionary<Type, FieldInfo[]> Known = new Dictionary<Type, FieldInfo[]>();

        internal static FieldInfo[] Fields(Type type)
        {
            lock (Known)
            {
                if (Known.TryGetValue(type, out var fields)) return fields;
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(RXObject); t = t.BaseType)
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => !f.IsNotSerialized));
                return Known[type] = list.ToArray();
            }
        }

        internal static object? Copy(object? value) =>
            value is IList list && value.GetType().IsGenericType ? Activator.CreateInstance(value.GetType(), list) : value;

        internal static object?[] Take(DBObject o) => Fields(o.GetType()).Select(f => Copy(f.GetValue(o))).ToArray();

        internal static void Restore(DBObject o, object?[] state)
        {
            var fields = Fields(o.GetType());
            for (int i = 0; i < fields.Length; i++) fields[i].SetValue(o, Copy(state[i]));
        }

        /// <summary>Rewrites every id the object holds; ids mapped to null drop out of id lists.</summary>
        internal static void Remap(DBObject o, Func<ObjectId, ObjectId> map)
        {
            foreach (var f in Fields(o.GetType()))
            {
                switch (f.GetValue(o))
                {
                    case ObjectId id:
                        f.SetValue(o, id.IsNull ? id : map(id));
                        break;
                    case List<ObjectId> ids:
                        f.SetValue(o, ids.Select(map).Where(i => !i.IsNull).ToList());
                        break;
                    case List<DBDictionaryEntry> entries:
                        f.SetValue(o, entries.Select(e => new DBDictionaryEntry(e.Key, map(e.Value))).Where(e => !e.Value.IsNull).ToList());
                        break;
                    case List<TypedValue> values:
                        f.SetValue(o, values.Select(v => v.Value is ObjectId i ? new TypedValue(v.TypeCode, map(i)) : v).ToList());
                        break;
                }
            }
        }
    }

    public class Xrecord : DBObject
    {
        private List<TypedValue> _data = new List<TypedValue>();
        private bool _xlate;

        public ResultBuffer Data
        {
            get => _data.Count == 0 ? null! : new ResultBuffer(_data.ToArray());
            set => Set(ref _data, value == null ? new List<TypedValue>() : value.AsArray().ToList());
        }

        public bool XlateReferences { get => _xlate; set => Set(ref _xlate, value); }

        internal override string Describe() => string.Join(" ", _data);
    }

    public struct DBDictionaryEntry
    {
        internal DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }

        public string Key { get; }
        internal ObjectId Value { get; }
    }

    public sealed class DbDictionaryEnumerator : IEnumerator
    {
        private readonly IEnumerator<DBDictionaryEntry> _inner;

        internal DbDictionaryEnumerator(IEnumerable<DBDictionaryEntry> entries) { _inner = entries.ToList().GetEnumerator(); }

        public DBDictionaryEntry Current => _inner.Current;
        object IEnumerator.Current => Current;
        public bool MoveNext() => _inner.MoveNext();
        public void Reset() => throw new NotSupportedException();
    }

    /// <summary>Keys compare without case; entries whose object is erased do not count.</summary>
    public class DBDictionary : DBObject, IEnumerable
    {
        private List<DBDictionaryEntry> _entries = new List<DBDictionaryEntry>();

        private IEnumerable<DBDictionaryEntry> Live => _entries.Where(e => e.Value.Target is { _erased: false });

        private DBDictionaryEntry? Entry(string key) =>
            Live.Where(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase)).Cast<DBDictionaryEntry?>().FirstOrDefault();

        public bool Contains(string key) => Entry(key) != null;

        public ObjectId GetAt(string key) =>
            Entry(key)?.Value ?? throw new Exception(ErrorStatus.KeyNotFound, "No entry " + key);

        public ObjectId SetAt(string key, DBObject value)
        {
            AssertWrite();
            if (Entry(key) is { } old && old.Value.Target is { } replaced && replaced != value)
            {
                (_writer ?? _db!.TransactionManager.Top)?.OpenForWrite(replaced);
                replaced._erased = true;
                _entries.Remove(old);
            }
            if (value._db == null) _db!.Put(value, ObjectId, _writer ?? _db.TransactionManager.Top);
            else value._ownerId = ObjectId;
            if (Entry(key) == null) _entries.Add(new DBDictionaryEntry(key, value.ObjectId));
            return value.ObjectId;
        }

        public ObjectId Remove(string key)
        {
            AssertWrite();
            var entry = Entry(key) ?? throw new Exception(ErrorStatus.KeyNotFound, "No entry " + key);
            _entries.Remove(entry);
            return entry.Value;
        }

        public DbDictionaryEnumerator GetEnumerator() => new DbDictionaryEnumerator(Live);
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal void Add(string key, ObjectId id) => _entries.Add(new DBDictionaryEntry(key, id));
        internal void Drop(string key) => _entries.RemoveAll(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
        internal override IEnumerable<ObjectId> Owned() => base.Owned().Concat(_entries.Select(e => e.Value));
        internal override string Describe() => string.Join(", ", Live.Select(e => e.Key));
    }

    public sealed class TransactionManager
    {
        private readonly Database _db;
        private readonly List<Transaction> _open = new List<Transaction>();

        internal TransactionManager(Database db) { _db = db; }

        internal Transaction? Top => _open.Count == 0 ? null : _open[_open.Count - 1];

        public Transaction StartTransaction()
        {
            var tx = new Transaction(this, Top);
            _open.Add(tx);
            return tx;
        }

        public OpenCloseTransaction StartOpenCloseTransaction() => new OpenCloseTransaction(this);

        internal void Ended(Transaction tx) => _open.Remove(tx);
    }

    /// <summary>
    /// Objects are changed in place; a transaction keeps each object's state from the moment it
    /// opened it for write, and the objects it created, so Abort (or Dispose without Commit) puts
    /// them back. A nested transaction that commits hands what it kept to the one around it.
    /// </summary>
    public class Transaction : IDisposable
    {
        private readonly TransactionManager _manager;
        private readonly Transaction? _outer;
        private readonly List<(DBObject Obj, object?[] State, Transaction? Writer)> _saved = new List<(DBObject, object?[], Transaction?)>();
        private readonly HashSet<DBObject> _savedSet = new HashSet<DBObject>();
        private readonly List<DBObject> _created = new List<DBObject>();

        internal Transaction(TransactionManager manager, Transaction? outer)
        {
            _manager = manager;
            _outer = outer;
        }

        internal bool Active { get; private set; } = true;

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (!Active) throw new Exception(ErrorStatus.NotInTransaction, "The transaction has ended.");
            if (id.IsNull) throw new Exception(ErrorStatus.NullObjectId);
            var obj = id.Target ?? throw new Exception(ErrorStatus.UnknownHandle, "No object " + id);
            if (obj._erased && !openErased) throw new Exception(ErrorStatus.WasErased, "Object " + id + " was erased.");
            if (mode == OpenMode.ForWrite)
            {
                if (!forceOpenOnLockedLayer && obj is Entity e && e.OnLockedLayer())
                    throw new Exception(ErrorStatus.OnLockedLayer, "Object " + id + " is on a locked layer.");
                OpenForWrite(obj);
            }
            obj._reader = this;
            return obj;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (obj._db == null) throw new Exception(ErrorStatus.NotApplicable, "The object is not in a database yet.");
            if (add && obj._createdIn == null) Created(obj);
        }

        public void Commit() => End(true);

        public void Abort() => End(false);

        public void Dispose()
        {
            if (Active) End(false);
        }

        internal void OpenForWrite(DBObject obj)
        {
            if (obj._writer == this) return;
            if (_savedSet.Add(obj)) _saved.Add((obj, State.Take(obj), obj._writer));
            obj._writer = this;
        }

        internal void Created(DBObject obj)
        {
            _created.Add(obj);
            obj._createdIn = this;
            obj._writer = this;
        }

        private void End(bool commit)
        {
            if (!Active) throw new Exception(ErrorStatus.NotInTransaction, "The transaction has already ended.");
            Active = false;
            _manager.Ended(this);
            if (commit && _outer is { Active: true })
            {
                foreach (var s in _saved)
                {
                    if (_outer._savedSet.Add(s.Obj)) _outer._saved.Add(s);
                    if (s.Obj._writer == this) s.Obj._writer = _outer;
                }
                foreach (var c in _created)
                {
                    _outer._created.Add(c);
                    c._createdIn = _outer;
                    if (c._writer == this) c._writer = _outer;
                }
                return;
            }
            if (!commit)
            {
                for (int i = _saved.Count - 1; i >= 0; i--) State.Restore(_saved[i].Obj, _saved[i].State);
                foreach (var c in _created) c._erased = true;
            }
            foreach (var s in _saved)
                if (s.Obj._writer == this) s.Obj._writer = s.Writer is { Active: true } ? s.Writer : null;
            foreach (var c in _created)
                if (c._writer == this) c._writer = null;
        }
    }

    /// <summary>Not stacked with the others; it reads and writes the same objects.</summary>
    public sealed class OpenCloseTransaction : Transaction
    {
        internal OpenCloseTransaction(TransactionManager manager) : base(manager, null) { }
    }

    public abstract class HostApplicationServices
    {
        private static Database? _working;

        public static HostApplicationServices Current { get; } = new StandIn();

        /// <summary>The active drawing's database unless a caller set another.</summary>
        public static Database WorkingDatabase
        {
            get => _working!;
            set => _working = value;
        }

        /// <summary>
        /// In this stub the key is a fixed string. In AutoCAD it is the registry key of the running
        /// product and its installed language.
        /// </summary>
        public virtual string UserRegistryProductRootKey => @"Software\StandIn\AutoCAD\R24.0\ACAD-0:409";

        private sealed class StandIn : HostApplicationServices { }
    }

    public static class SymbolUtilityServices
    {
        public static void ValidateSymbolName(string name, bool allowVerticalBar)
        {
            const string refused = "<>/\\\":;?*,=`";
            if (string.IsNullOrWhiteSpace(name) || name.Length > 255
                || name.Any(c => refused.IndexOf(c) >= 0 || char.IsControl(c) || (c == '|' && !allowVerticalBar)))
                throw new Exception(ErrorStatus.InvalidSymbolTableName, "Invalid symbol name: " + name);
        }
    }

    /// <summary>A drawing held in memory: tables, dictionaries, layouts and header values.</summary>
    public sealed class Database : IDisposable
    {
        private readonly SortedDictionary<long, DBObject> _objects = new SortedDictionary<long, DBObject>();
        private long _next = 1;

        /// <summary>A new drawing with layer 0, text style Standard, model space, and one layout (Layout1).</summary>
        public Database() : this(true) { }

        private Database(bool defaults)
        {
            TransactionManager = new TransactionManager(this);
            if (!defaults) return;
            BlockTableId = Put(new BlockTable(), ObjectId.Null);
            LayerTableId = Put(new LayerTable(), ObjectId.Null);
            TextStyleTableId = Put(new TextStyleTable(), ObjectId.Null);
            RegAppTableId = Put(new RegAppTable(), ObjectId.Null);
            NamedObjectsDictionaryId = Put(new DBDictionary(), ObjectId.Null);
            LayoutDictionaryId = Put(new DBDictionary(), NamedObjectsDictionaryId);
            ((DBDictionary)NamedObjectsDictionaryId.Target!).Add("ACAD_LAYOUT", LayoutDictionaryId);
            LayerZero = Insert(LayerTableId, new LayerTableRecord { Name = "0", Color = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7) });
            TextStyle = Insert(TextStyleTableId, new TextStyleTableRecord { Name = "Standard", FileName = "txt", XScale = 1 });
            Insert(RegAppTableId, new RegAppTableRecord { Name = "ACAD" });
            AddLayout("Model", "*Model_Space", 0);
            AddLayout("Layout1", "*Paper_Space", 1);
        }

        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId { get; private set; }
        public ObjectId LayerTableId { get; private set; }
        public ObjectId TextStyleTableId { get; private set; }
        public ObjectId RegAppTableId { get; private set; }
        public ObjectId NamedObjectsDictionaryId { get; private set; }
        public ObjectId LayoutDictionaryId { get; private set; }
        public ObjectId LayerZero { get; private set; }
        public UnitsValue Insunits { get; set; } = UnitsValue.Inches;
        public AnnotationScale Cannoscale { get; set; } = new AnnotationScale { Name = "1:1", PaperUnits = 1, DrawingUnits = 1 };
        public string Filename { get; private set; } = string.Empty;

        internal ObjectId TextStyle { get; private set; }
        internal string CurrentLayoutName { get; set; } = "Model";
        internal string LastPaperLayout { get; set; } = "Layout1";
        internal short Cvport { get; set; } = 2;
        internal bool IsModelLayout => string.Equals(CurrentLayoutName, "Model", StringComparison.OrdinalIgnoreCase);
        internal RegAppTable RegApps => (RegAppTable)RegAppTableId.Target!;
        internal bool IsDisposed { get; private set; }

        /// <summary>Model space on the Model tab or inside a viewport, the layout's paper space otherwise.</summary>
        public ObjectId CurrentSpaceId =>
            (IsModelLayout || Cvport != 1 ? LayoutNamed("Model") : LayoutNamed(CurrentLayoutName))?.BlockTableRecordId ?? ObjectId.Null;

        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            if (Find(objHandle.Value) != null || createIfNotFound) return new ObjectId(this, objHandle.Value);
            throw new Exception(ErrorStatus.UnknownHandle, "No object with handle " + objHandle);
        }

        public bool TryGetObjectId(Handle handle, out ObjectId id)
        {
            id = Find(handle.Value) != null ? new ObjectId(this, handle.Value) : ObjectId.Null;
            return !id.IsNull;
        }

        /// <summary>A copy of the whole drawing, every live object under its own handle.</summary>
        public Database Wblock()
        {
            var copy = new Database(false)
            {
                Insunits = Insunits, Cannoscale = Cannoscale, CurrentLayoutName = CurrentLayoutName,
                LastPaperLayout = LastPaperLayout, Cvport = Cvport, _next = _next,
            };
            foreach (var o in _objects.Values.Where(o => !o._erased))
            {
                var c = o.CloneState();
                c._db = copy;
                c._handle = o._handle;
                copy._objects[o._handle] = c;
            }
            ObjectId Map(ObjectId id) => copy.Find(id.Handle.Value) != null ? new ObjectId(copy, id.Handle.Value) : ObjectId.Null;
            foreach (var c in copy._objects.Values) State.Remap(c, Map);
            copy.BlockTableId = Map(BlockTableId); copy.LayerTableId = Map(LayerTableId);
            copy.TextStyleTableId = Map(TextStyleTableId); copy.RegAppTableId = Map(RegAppTableId);
            copy.NamedObjectsDictionaryId = Map(NamedObjectsDictionaryId); copy.LayoutDictionaryId = Map(LayoutDictionaryId);
            copy.LayerZero = Map(LayerZero); copy.TextStyle = Map(TextStyle);
            return copy;
        }

        /// <summary>
        /// deferXlation is ignored here, so ids are always translated inside this call. In AutoCAD
        /// a true value leaves translation for a later clone call with false, so that several calls
        /// can share one IdMapping.
        /// </summary>
        public void DeepCloneObjects(ObjectIdCollection ids, ObjectId owner, IdMapping mapping, bool deferXlation) =>
            CloneInto(ids, owner, mapping);

        /// <summary>
        /// Both cloning and deferXlation are ignored here. A same-named symbol record in the target
        /// is always kept and used, as with Ignore. AutoCAD follows the DuplicateRecordCloning
        /// value given, such as Replace, and can defer translation.
        /// </summary>
        public void WblockCloneObjects(ObjectIdCollection ids, ObjectId owner, IdMapping mapping, DuplicateRecordCloning cloning, bool deferXlation) =>
            CloneInto(ids, owner, mapping);

        /// <summary>Takes out of <paramref name="ids"/> everything still in use, so what stays may be erased.</summary>
        public void Purge(ObjectIdCollection ids)
        {
            var used = new HashSet<ObjectId>(_objects.Values.Where(o => !o._erased).SelectMany(o => o.References()));
            foreach (var id in ids.ToList())
                if (used.Contains(id) || id == LayerZero || id == TextStyle || id.Target is BlockTableRecord { IsLayout: true })
                    ids.Remove(id);
        }

        /// <summary>Writes the drawing's contents as text; the stand-in has no DWG writer.</summary>
        public void SaveAs(string fileName, DwgVersion version)
        {
            // The version argument is ignored here and the file holds a text listing. AutoCAD's
            // SaveAs writes a DWG file in the version asked for.
            File.WriteAllText(fileName, Dump());
            Filename = fileName;
        }

        /// <summary>Every live object, one line each, under its owner.</summary>
        private string Dump()
        {
            var text = new StringBuilder();
            void Write(DBObject o, int depth)
            {
                text.Append(' ', depth * 2).Append(o.GetType().Name).Append(' ').Append(o.Handle).Append(' ').AppendLine(o.Describe());
                foreach (var child in o.Owned().Select(id => id.Target).Where(c => c is { _erased: false } && c._ownerId == o.ObjectId))
                    Write(child!, depth + 1);
            }
            foreach (var root in _objects.Values.Where(o => o._ownerId.IsNull && !o._erased)) Write(root, 0);
            return text.ToString();
        }

        /// <summary>
        /// This stub only sets a flag. Later Put calls then throw DatabaseDisposed, but objects
        /// already resident can still be found. AutoCAD's Dispose releases the native database.
        /// </summary>
        public void Dispose() => IsDisposed = true;

        internal void SetFilename(string fileName) => Filename = fileName;

        internal DBObject? Find(long handle) => _objects.TryGetValue(handle, out var o) ? o : null;

        internal IEnumerable<T> Live<T>() where T : DBObject => _objects.Values.OfType<T>().Where(o => !o._erased);

        /// <summary>Makes the object resident under a new handle; a transaction given takes it as created.</summary>
        internal ObjectId Put(DBObject obj, ObjectId owner, Transaction? tx = null)
        {
            if (IsDisposed) throw new Exception(ErrorStatus.DatabaseDisposed);
            if (obj._db != null) throw new Exception(ErrorStatus.InvalidInput, "The object is already in a database.");
            obj._db = this;
            obj._handle = _next++;
            obj._ownerId = owner;
            _objects[obj._handle] = obj;
            tx?.Created(obj);
            return obj.ObjectId;
        }

        /// <summary>Adds a child to an owner that keeps a list (table, block), in the owner's transaction.</summary>
        internal ObjectId Insert(ObjectId ownerId, DBObject child)
        {
            var owner = ownerId.Target!;
            var tx = owner._writer ?? TransactionManager.Top;
            tx?.OpenForWrite(owner);
            var id = Put(child, ownerId, tx);
            owner.Adopt(id);
            return id;
        }

        internal Layout? LayoutNamed(string name)
        {
            var layouts = (DBDictionary)LayoutDictionaryId.Target!;
            return layouts.Contains(name) ? layouts.GetAt(name).Target as Layout : null;
        }

        internal ObjectId AddLayout(string name, string blockName, int tabOrder)
        {
            var btrId = Insert(BlockTableId, new BlockTableRecord { Name = blockName });
            var layout = new Layout(name, tabOrder, btrId);
            var tx = TransactionManager.Top;
            var layouts = (DBDictionary)LayoutDictionaryId.Target!;
            tx?.OpenForWrite(layouts);
            var id = Put(layout, LayoutDictionaryId, tx);
            layouts.Add(name, id);
            ((BlockTableRecord)btrId.Target!)._layoutId = id;
            return id;
        }

        /// <summary>
        /// Clones the objects with what they own into <paramref name="ownerId"/>'s database. Across
        /// databases the layers, styles and blocks they point at come along, unless a record of the
        /// same name is there already (it is used instead, as with DuplicateRecordCloning.Ignore).
        /// </summary>
        private void CloneInto(IEnumerable<ObjectId> ids, ObjectId ownerId, IdMapping map)
        {
            var dest = ownerId.Database;
            var owner = ownerId.Target ?? throw new Exception(ErrorStatus.NullObjectId, "No owner to clone into.");
            var tx = owner._writer ?? dest.TransactionManager.Top;
            var todo = new List<(DBObject Src, ObjectId Owner)>();
            var seen = new HashSet<DBObject>();

            void Collect(DBObject src, ObjectId into)
            {
                if (!seen.Add(src)) return;
                if (dest != this && src is SymbolTableRecord record && into.Target is SymbolTable table && table.Lookup(record.Name) is { } existing)
                {
                    map.Set(src.ObjectId, existing.ObjectId);
                    return;
                }
                todo.Add((src, into));
                foreach (var child in src.Owned().Select(i => i.Target).Where(c => c is { _erased: false }))
                    Collect(child!, ObjectId.Null);
                if (dest == this) return;
                foreach (var r in src.References().Select(i => i.Target).OfType<SymbolTableRecord>())
                    Collect(r, dest.TableLike(r._ownerId.Target!));
                foreach (var app in src._xdata.Where(v => v.TypeCode == (short)DxfCode.ExtendedDataRegAppName).Select(v => (string)v.Value))
                    if (!dest.RegApps.Has(app) && RegApps.Lookup(app) is { } reg) Collect(reg, dest.RegAppTableId);
            }

            foreach (var id in ids) Collect(id.Target ?? throw new Exception(ErrorStatus.NullObjectId), ownerId);
            var clones = todo.Select(t =>
            {
                var c = t.Src.CloneState();
                dest.Put(c, ObjectId.Null, tx);
                map.Set(t.Src.ObjectId, c.ObjectId);
                return (c, t.Src, t.Owner);
            }).ToList();
            foreach (var (c, src, into) in clones)
            {
                State.Remap(c, i => map.TryGet(i, out var to) ? to : i.Database == dest ? i : ObjectId.Null);
                if (into.IsNull) continue;
                c._ownerId = into;
                var container = into.Target!;
                tx?.OpenForWrite(container);
                container.Adopt(c.ObjectId);
            }
        }

        private ObjectId TableLike(DBObject sourceTable) =>
            new[] { BlockTableId, LayerTableId, TextStyleTableId, RegAppTableId }.First(t => t.Target!.GetType() == sourceTable.GetType());
    }
}
