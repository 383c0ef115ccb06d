// Stand-in for AutoCAD (a CAD host program, not rebuilt): the command-line editor the add-in calls,
// written from its callers for building and running the add-in here. Prompts take their answers
// from Editor.Answers, which the host or test fills; what is written to the command line is kept in
// Editor.Messages.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None, OK, Keyword, Cancel, Error }

    /// <summary>
    /// For a host or test, an answer to GetEntity or GetNestedEntity: the entity, where it was
    /// picked (world), and the block references it lies in, innermost first.
    /// </summary>
    public sealed class EntityPick
    {
        public EntityPick(ObjectId entity, Point3d? point = null, params ObjectId[] containers)
        {
            Entity = entity;
            Point = point;
            Containers = containers;
        }

        public ObjectId Entity { get; }
        public Point3d? Point { get; }
        public ObjectId[] Containers { get; }
    }

    public abstract class PromptOptions
    {
        private string[] _keywords = new string[0];

        protected PromptOptions(string message) { Message = message; }

        public string Message { get; set; }

        public void SetMessageAndKeywords(string messageAndKeywords, string globalKeywords)
        {
            Message = messageAndKeywords;
            _keywords = globalKeywords.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        internal string? Keyword(string typed) =>
            _keywords.FirstOrDefault(k => string.Equals(k, typed, StringComparison.OrdinalIgnoreCase));
    }

    public class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }

        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
        public bool AllowNone { get; set; }
    }

    public sealed class PromptCornerOptions : PromptPointOptions
    {
        public PromptCornerOptions(string message, Point3d basePoint) : base(message)
        {
            BasePoint = basePoint;
            UseBasePoint = true;
        }
    }

    public sealed class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }

        public bool AllowSpaces { get; set; }
    }

    public sealed class PromptEntityOptions : PromptOptions
    {
        private readonly List<(Type Type, bool Exact)> _allowed = new List<(Type, bool)>();

        public PromptEntityOptions(string message) : base(message) { }

        internal string RejectMessage { get; private set; } = "\n*Invalid selection*";

        public void SetRejectMessage(string message) => RejectMessage = message;

        public void AddAllowedClass(Type type, bool exactMatch) => _allowed.Add((type, exactMatch));

        internal bool Allows(Type type) =>
            _allowed.Count == 0 || _allowed.Any(a => a.Exact ? a.Type == type : a.Type.IsAssignableFrom(type));
    }

    public sealed class PromptNestedEntityOptions : PromptOptions
    {
        public PromptNestedEntityOptions(string message) : base(message) { }

        public bool AllowNone { get; set; }
    }

    public sealed class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; } = "\nSelect objects: ";
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string? text = null) { Status = status; StringResult = text!; }

        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public sealed class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value = default, string? keyword = null) : base(status, keyword) { Value = value; }

        public Point3d Value { get; }
    }

    public class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId id = default, Point3d picked = default) : base(status)
        {
            ObjectId = id;
            PickedPoint = picked;
        }

        public ObjectId ObjectId { get; }
        public Point3d PickedPoint { get; }
    }

    public sealed class PromptNestedEntityResult : PromptEntityResult
    {
        private readonly ObjectId[] _containers;

        internal PromptNestedEntityResult(PromptStatus status, ObjectId id = default, Point3d picked = default,
                                          ObjectId[]? containers = null, Matrix3d transform = default)
            : base(status, id, picked)
        {
            _containers = containers ?? new ObjectId[0];
            Transform = transform;
        }

        /// <summary>Block coordinates of the entity to world, through its containers.</summary>
        public Matrix3d Transform { get; }

        /// <summary>Innermost first.</summary>
        public ObjectId[] GetContainers() => (ObjectId[])_containers.Clone();
    }

    public sealed class SelectionSet
    {
        private readonly ObjectId[] _ids;

        internal SelectionSet(ObjectId[] ids) { _ids = ids; }

        public int Count => _ids.Length;
        public ObjectId[] GetObjectIds() => (ObjectId[])_ids.Clone();
    }

    public sealed class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet? value = null) { Status = status; Value = value!; }

        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    /// <summary>Only DXF code 0 (entity type names, comma-separated) is understood.</summary>
    public sealed class SelectionFilter
    {
        private readonly string[] _types;

        public SelectionFilter(TypedValue[] values)
        {
            if (values.Any(v => v.TypeCode != (short)DxfCode.Start))
                throw new NotSupportedException("The AutoCAD stand-in filters selections by entity type (DXF code 0) only.");
            _types = values.SelectMany(v => ((string)v.Value).Split(',')).Select(t => t.Trim()).ToArray();
        }

        internal bool Matches(ObjectId id) =>
            id.Target is Entity { IsErased: false } e && (_types.Length == 0 || _types.Any(t => string.Equals(t, e.DxfName, StringComparison.OrdinalIgnoreCase)));
    }

    public sealed class Editor
    {
        private readonly Document _document;
        private ObjectId[] _implied = new ObjectId[0];

        internal Editor(Document document) { _document = document; }

        /// <summary>
        /// For a host or test: the answers the prompts take, in order. A Point3d answers a point or
        /// corner prompt; a string answers GetString, or is a keyword at a point prompt ("" is
        /// Enter); an ObjectId or EntityPick answers an entity prompt; ObjectId[] answers
        /// GetSelection; a PromptStatus (Cancel, None) answers any prompt. With no answer left, a
        /// prompt is cancelled, as Esc does.
        /// </summary>
        public Queue<object> Answers { get; } = new Queue<object>();

        /// <summary>For a host or test: everything written to the command line, prompts included.</summary>
        public List<string> Messages { get; } = new List<string>();

        public Matrix3d CurrentUserCoordinateSystem { get; set; }

        public void WriteMessage(string message) => Messages.Add(message);

        public PromptPointResult GetPoint(PromptPointOptions options) => Point(options);

        public PromptPointResult GetCorner(PromptCornerOptions options) => Point(options);

        public PromptResult GetString(PromptStringOptions options)
        {
            var answer = Next(options.Message);
            if (answer is PromptStatus status) return new PromptResult(status);
            if (!(answer is string text)) throw Misfit(answer, "GetString");
            // Without AllowSpaces a space ends the input, as Enter does.
            return new PromptResult(PromptStatus.OK, options.AllowSpaces ? text : text.Split(' ')[0]);
        }

        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                var answer = Next(options.Message);
                if (answer is PromptStatus status) return new PromptEntityResult(status);
                var pick = AsPick(answer, "GetEntity");
                if (!(pick.Entity.Target is Entity { IsErased: false } entity)) { WriteMessage("\n*Invalid selection*"); continue; }
                if (!options.Allows(entity.GetType())) { WriteMessage(options.RejectMessage); continue; }
                return new PromptEntityResult(PromptStatus.OK, pick.Entity, pick.Point ?? Centre(entity, Matrix3d.Identity));
            }
        }

        /// <summary>The transform is the containers' block transforms, outermost applied last.</summary>
        public PromptNestedEntityResult GetNestedEntity(PromptNestedEntityOptions options)
        {
            while (true)
            {
                var answer = Next(options.Message);
                if (answer is PromptStatus status)
                {
                    if (status == PromptStatus.None && !options.AllowNone) continue;
                    return new PromptNestedEntityResult(status);
                }
                var pick = AsPick(answer, "GetNestedEntity");
                if (!(pick.Entity.Target is Entity { IsErased: false } entity)) { WriteMessage("\n*Invalid selection*"); continue; }
                var transform = Matrix3d.Identity;
                foreach (var c in pick.Containers)
                    transform = ((BlockReference)c.Target!).BlockTransform * transform;
                return new PromptNestedEntityResult(PromptStatus.OK, pick.Entity, pick.Point ?? Centre(entity, transform),
                                                    pick.Containers, transform);
            }
        }

        /// <summary>Enter with nothing selected, or nothing left after the filter, is Error.</summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            var answer = Next(options.MessageForAdding);
            if (answer is PromptStatus status) return new PromptSelectionResult(status == PromptStatus.None ? PromptStatus.Error : status);
            if (!(answer is IEnumerable<ObjectId> ids)) throw Misfit(answer, "GetSelection");
            return Selected(ids.Where(filter.Matches));
        }

        /// <summary>Entities of the current space whose extents overlap the window (points in the UCS).</summary>
        public PromptSelectionResult SelectCrossingWindow(Point3d pt1, Point3d pt2, SelectionFilter filter)
        {
            var a = pt1.TransformBy(CurrentUserCoordinateSystem);
            var b = pt2.TransformBy(CurrentUserCoordinateSystem);
            double minX = Math.Min(a.X, b.X), maxX = Math.Max(a.X, b.X), minY = Math.Min(a.Y, b.Y), maxY = Math.Max(a.Y, b.Y);
            var space = (BlockTableRecord)_document.Database.CurrentSpaceId.Target!;
            return Selected(space.Entities.Where(e => filter.Matches(e.ObjectId) && e.Bounds() is { } x
                && x.MinPoint.X <= maxX && x.MaxPoint.X >= minX && x.MinPoint.Y <= maxY && x.MaxPoint.Y >= minY)
                .Select(e => e.ObjectId));
        }

        /// <summary>The pickfirst set, as a host or SetImpliedSelection left it.</summary>
        public PromptSelectionResult SelectImplied() => Selected(_implied.Where(i => i.Target is { IsErased: false }));

        public void SetImpliedSelection(ObjectId[] ids) => _implied = (ObjectId[])ids.Clone();

        /// <summary>Temporary graphics; the stand-in draws nothing, so there is nothing to keep.</summary>
        public void DrawVector(Point3d from, Point3d to, int color, bool drawHighlighted) { }

        /// <summary>Clears temporary graphics; there are none in the stand-in.</summary>
        public void Regen() { }

        /// <summary>Into the layout's first model viewport (number 2 up); refused where there is none.</summary>
        public void SwitchToModelSpace()
        {
            var db = _document.Database;
            if (db.IsModelLayout) return;
            var space = (BlockTableRecord)db.LayoutNamed(db.CurrentLayoutName)!.BlockTableRecordId.Target!;
            var viewport = space.Entities.OfType<Viewport>().FirstOrDefault(v => v.Number > 1)
                ?? throw new Exception(ErrorStatus.NotApplicable, "There is no viewport on this layout to switch into.");
            db.Cvport = (short)viewport.Number;
        }

        /// <summary>Refused on the Model tab.</summary>
        public void SwitchToPaperSpace()
        {
            var db = _document.Database;
            if (db.IsModelLayout) throw new Exception(ErrorStatus.NotApplicable, "Paper space needs a layout.");
            db.Cvport = 1;
        }

        private PromptPointResult Point(PromptPointOptions options)
        {
            while (true)
            {
                var answer = Next(options.Message);
                switch (answer)
                {
                    case Point3d p:
                        return new PromptPointResult(PromptStatus.OK, p);
                    case PromptStatus status:
                        if (status != PromptStatus.None || options.AllowNone) return new PromptPointResult(status);
                        break;
                    case string text when text.Length == 0:
                        if (options.AllowNone) return new PromptPointResult(PromptStatus.None);
                        break;
                    case string text:
                        if (options.Keyword(text) is { } keyword) return new PromptPointResult(PromptStatus.Keyword, default, keyword);
                        WriteMessage("\nPoint or option keyword required.");
                        break;
                    default:
                        throw Misfit(answer, "a point prompt");
                }
            }
        }

        /// <summary>Shows the prompt and takes the next answer; with none left, Esc.</summary>
        private object Next(string prompt)
        {
            WriteMessage(prompt);
            if (Answers.Count > 0) return Answers.Dequeue();
            WriteMessage("*Cancel*");
            return PromptStatus.Cancel;
        }

        private static EntityPick AsPick(object answer, string prompt) =>
            answer as EntityPick ?? (answer is ObjectId id ? new EntityPick(id) : throw Misfit(answer, prompt));

        private static Point3d Centre(Entity entity, Matrix3d transform)
        {
            if (!(entity.Bounds() is { } box)) return Point3d.Origin;
            var centre = new Point3d((box.MinPoint.X + box.MaxPoint.X) / 2, (box.MinPoint.Y + box.MaxPoint.Y) / 2, (box.MinPoint.Z + box.MaxPoint.Z) / 2);
            return centre.TransformBy(transform);
        }

        private static PromptSelectionResult Selected(IEnumerable<ObjectId> ids)
        {
            var list = ids.ToArray();
            return list.Length == 0 ? new PromptSelectionResult(PromptStatus.Error) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(list));
        }

        private static InvalidOperationException Misfit(object answer, string prompt) =>
            new InvalidOperationException("The next answer (" + answer.GetType().Name + ") does not fit " + prompt + ".");
    }
}
