// Stand-in for AutoCAD (a CAD host program, not rebuilt): symbol tables, block definitions and
// layouts the add-in calls, written from its callers for building and running the add-in here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>The INSUNITS codes.</summary>
    public enum UnitsValue
    {
        /// <summary>
        /// Only these six INSUNITS codes have names in this stub. AutoCAD's UnitsValue also names
        /// the other codes, such as miles, yards, microns and decimeters, so a value cast from one
        /// of those has no name here.
        /// </summary>
        Undefined = 0,
        Inches = 1,
        Feet = 2,
        Millimeters = 4,
        Centimeters = 5,
        Meters = 6,
    }

    public enum BlockScaling { Any = 0, Uniform = 1 }

    /// <summary>Enumerates the live ids of a table or block, as they stood when it started.</summary>
    public sealed class SymbolTableIterator : IEnumerator
    {
        private readonly IEnumerator<ObjectId> _ids;

        internal SymbolTableIterator(IEnumerable<ObjectId> ids) { _ids = ids.Where(i => !i.IsErased).ToList().GetEnumerator(); }

        public ObjectId Current => _ids.Current;
        object IEnumerator.Current => Current;
        public bool MoveNext() => _ids.MoveNext();
        public void Reset() => throw new NotSupportedException();
    }

    public sealed class BlockTableRecordEnumerator : IEnumerator
    {
        private readonly SymbolTableIterator _inner;

        internal BlockTableRecordEnumerator(IEnumerable<ObjectId> ids) { _inner = new SymbolTableIterator(ids); }

        public ObjectId Current => _inner.Current;
        object IEnumerator.Current => Current;
        public bool MoveNext() => _inner.MoveNext();
        public void Reset() => throw new NotSupportedException();
    }

    /// <summary>Names compare without case; erased records do not count.</summary>
    public abstract class SymbolTable : DBObject, IEnumerable
    {
        private List<ObjectId> _records = new List<ObjectId>();

        public bool Has(string key) => Lookup(key) != null;

        public ObjectId this[string key] => Lookup(key)?.ObjectId ?? throw new Exception(ErrorStatus.KeyNotFound, "No record " + key);

        public ObjectId Add(SymbolTableRecord value)
        {
            AssertWrite();
            if (Has(value.Name)) throw new Exception(ErrorStatus.DuplicateRecordName, "Duplicate name " + value.Name);
            return Database.Insert(ObjectId, value);
        }

        public SymbolTableIterator GetEnumerator() => new SymbolTableIterator(_records);
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal SymbolTableRecord? Lookup(string name) =>
            _records.Select(r => r.Target).OfType<SymbolTableRecord>()
                .FirstOrDefault(r => !r._erased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

        internal override void Adopt(ObjectId id) => _records.Add(id);
        internal override IEnumerable<ObjectId> Owned() => base.Owned().Concat(_records);
    }

    public sealed class BlockTable : SymbolTable { }
    public sealed class LayerTable : SymbolTable { }
    public sealed class TextStyleTable : SymbolTable { }
    public sealed class RegAppTable : SymbolTable { }

    public abstract class SymbolTableRecord : DBObject
    {
        private string _name = string.Empty;

        /// <summary>A name another live record of the table has is refused.</summary>
        public string Name
        {
            get => _name;
            set
            {
                if (_ownerId.Target is SymbolTable table && table.Lookup(value) is { } other && other != this)
                    throw new Exception(ErrorStatus.DuplicateRecordName, "Duplicate name " + value);
                Set(ref _name, value);
            }
        }

        public bool IsDependent => _name.IndexOf('|') >= 0;

        internal override string Describe() => _name;
    }

    public sealed class RegAppTableRecord : SymbolTableRecord { }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        private Color _color = Color.FromColorIndex(ColorMethod.ByAci, 7);
        private bool _frozen, _locked, _off;
        private string _description = string.Empty;

        public Color Color { get => _color; set => Set(ref _color, value); }
        public bool IsFrozen { get => _frozen; set => Set(ref _frozen, value); }
        public bool IsLocked { get => _locked; set => Set(ref _locked, value); }
        public bool IsOff { get => _off; set => Set(ref _off, value); }
        public string Description { get => _description; set => Set(ref _description, value); }
    }

    public sealed class TextStyleTableRecord : SymbolTableRecord
    {
        private FontDescriptor _font;
        private bool _shapeFile, _vertical;
        private byte _flagBits;
        private double _oblique, _size, _xScale = 1;
        private string _fileName = string.Empty;

        public FontDescriptor Font { get => _font; set => Set(ref _font, value); }
        public bool IsShapeFile { get => _shapeFile; set => Set(ref _shapeFile, value); }
        public bool IsVertical { get => _vertical; set => Set(ref _vertical, value); }
        public byte FlagBits { get => _flagBits; set => Set(ref _flagBits, value); }
        public double ObliquingAngle { get => _oblique; set => Set(ref _oblique, value); }
        public double TextSize { get => _size; set => Set(ref _size, value); }
        public double XScale { get => _xScale; set => Set(ref _xScale, value); }
        public string FileName { get => _fileName; set => Set(ref _fileName, value); }
    }

    public class BlockTableRecord : SymbolTableRecord
    {
        private List<ObjectId> _entities = new List<ObjectId>();
        private Point3d _origin;
        private UnitsValue _units;
        private BlockScaling _scaling;
        private bool _explodable = true;
        private string _comments = string.Empty;
        internal ObjectId _layoutId;

        public Point3d Origin { get => _origin; set => Set(ref _origin, value); }
        public UnitsValue Units { get => _units; set => Set(ref _units, value); }
        public BlockScaling BlockScaling { get => _scaling; set => Set(ref _scaling, value); }
        public bool Explodable { get => _explodable; set => Set(ref _explodable, value); }
        public string Comments { get => _comments; set => Set(ref _comments, value); }
        public bool IsLayout => !_layoutId.IsNull;
        public ObjectId LayoutId => _layoutId;
        /// <summary>
        /// Both are fixed at false in this stub, which has no external references. In AutoCAD,
        /// IsFromExternalReference is true for a block that comes from an xref, and
        /// IsFromOverlayReference is true for one attached as an overlay.
        /// </summary>
        public bool IsFromExternalReference => false;
        public bool IsFromOverlayReference => false;

        public ObjectId AppendEntity(Entity entity)
        {
            AssertWrite();
            if (_db == null) throw new Exception(ErrorStatus.NotApplicable, "The block is not in a database yet.");
            return _db.Insert(ObjectId, entity);
        }

        public BlockTableRecordEnumerator GetEnumerator() => new BlockTableRecordEnumerator(_entities);

        /// <summary>
        /// Live references to this block whose owner is live; without <paramref name="directOnly"/>
        /// also the references to every block that holds one of those, and so on outwards.
        /// </summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
        {
            var found = new List<BlockReference>();
            var blocks = new List<ObjectId> { ObjectId };
            for (int i = 0; i < blocks.Count; i++)
            {
                foreach (var r in _db!.Live<BlockReference>().Where(r => r.BlockTableRecord == blocks[i] && r._ownerId.Target is { _erased: false }))
                {
                    if (found.Contains(r)) continue;
                    found.Add(r);
                    if (!directOnly && !blocks.Contains(r._ownerId)) blocks.Add(r._ownerId);
                }
                if (directOnly) break;
            }
            var ids = new ObjectIdCollection();
            foreach (var r in found) ids.Add(r.ObjectId);
            return ids;
        }

        internal IEnumerable<Entity> Entities => _entities.Select(i => i.Target).OfType<Entity>().Where(e => !e._erased);
        internal override void Adopt(ObjectId id) => _entities.Add(id);
        internal override IEnumerable<ObjectId> Owned() => base.Owned().Concat(_entities);
    }

    public sealed class AnnotationScale
    {
        public string Name { get; set; } = string.Empty;
        public double PaperUnits { get; set; } = 1;
        public double DrawingUnits { get; set; } = 1;
    }

    public class Layout : DBObject
    {
        private string _name;
        private int _tabOrder;
        private ObjectId _btrId;

        internal Layout(string name, int tabOrder, ObjectId btrId)
        {
            _name = name;
            _tabOrder = tabOrder;
            _btrId = btrId;
        }

        public string LayoutName => _name;
        public int TabOrder { get => _tabOrder; set => Set(ref _tabOrder, value); }
        public ObjectId BlockTableRecordId => _btrId;

        public ObjectIdCollection GetViewports()
        {
            var ids = new ObjectIdCollection();
            if (_btrId.Target is BlockTableRecord space)
                foreach (var v in space.Entities.OfType<Viewport>()) ids.Add(v.ObjectId);
            return ids;
        }

        /// <summary>The stand-in's layouts carry no plot settings, so there is nothing to copy but the check.</summary>
        public void CopyFrom(Layout other) => AssertWrite();

        internal override string Describe() => _name + " (tab " + _tabOrder + ")";
    }

    /// <summary>Works on <see cref="HostApplicationServices.WorkingDatabase"/>, as AutoCAD's does.</summary>
    public sealed class LayoutManager
    {
        private LayoutManager() { }

        public static LayoutManager Current { get; } = new LayoutManager();

        private static Database Db =>
            HostApplicationServices.WorkingDatabase ?? throw new Exception(ErrorStatus.NotApplicable, "No working database.");

        /// <summary>Switching sets what TILEMODE and CVPORT read: the Model tab, or a layout's paper space.</summary>
        public string CurrentLayout
        {
            get => Db.CurrentLayoutName;
            set
            {
                var db = Db;
                var layout = db.LayoutNamed(value) ?? throw new Exception(ErrorStatus.KeyNotFound, "No layout " + value);
                db.CurrentLayoutName = layout.LayoutName;
                if (!db.IsModelLayout) db.LastPaperLayout = layout.LayoutName;
                db.Cvport = (short)(db.IsModelLayout ? 2 : 1);
            }
        }

        public ObjectId CreateLayout(string name)
        {
            var db = Db;
            SymbolUtilityServices.ValidateSymbolName(name, false);
            if (db.LayoutNamed(name) != null) throw new Exception(ErrorStatus.DuplicateRecordName, "Duplicate layout " + name);
            var blocks = (BlockTable)db.BlockTableId.Target!;
            int n = 0;
            while (blocks.Has("*Paper_Space" + n)) n++;
            var tab = db.Live<Layout>().Max(l => l.TabOrder) + 1;
            return db.AddLayout(name, "*Paper_Space" + n, tab);
        }

        public ObjectId GetLayoutId(string name) => Db.LayoutNamed(name)?.ObjectId ?? ObjectId.Null;

        /// <summary>Erases the layout, its paper space and what is on it; Model and the last layout stay.</summary>
        public void DeleteLayout(string name)
        {
            var db = Db;
            var layout = db.LayoutNamed(name) ?? throw new Exception(ErrorStatus.KeyNotFound, "No layout " + name);
            var others = db.Live<Layout>().Where(l => l != layout && l.LayoutName != "Model").OrderBy(l => l.TabOrder).ToList();
            if (layout.LayoutName == "Model" || others.Count == 0)
                throw new Exception(ErrorStatus.NotApplicable, "Layout " + name + " cannot be deleted.");
            var tx = db.TransactionManager.Top;
            var space = (BlockTableRecord)layout.BlockTableRecordId.Target!;
            var layouts = (DBDictionary)db.LayoutDictionaryId.Target!;
            foreach (var o in space.Entities.Cast<DBObject>().Concat(new DBObject[] { space, layout, layouts }))
                tx?.OpenForWrite(o);
            foreach (var e in space.Entities.ToList()) e._erased = true;
            space._erased = layout._erased = true;
            layouts.Drop(layout.LayoutName);
            if (string.Equals(db.CurrentLayoutName, layout.LayoutName, StringComparison.OrdinalIgnoreCase))
                CurrentLayout = others[0].LayoutName;
            if (string.Equals(db.LastPaperLayout, layout.LayoutName, StringComparison.OrdinalIgnoreCase))
                db.LastPaperLayout = others[0].LayoutName;
        }
    }
}
