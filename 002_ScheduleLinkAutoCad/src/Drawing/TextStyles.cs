/*
 * Finds or creates the text style for each bold/italic pair and caches the result, all inside the
 * caller's transaction. For asks TextStyleRules.Choose which style name to use, handing it Facts
 * as a lookup that reads an existing style's font and shape settings. It then either adds a new
 * style record in the schedule's font or takes the existing one's id.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using ScheduleLink.AutoCad.Logic;

namespace ScheduleLink.AutoCad.Drawing
{
    /// <summary>
    /// The text styles a drawn schedule uses, one per bold/italic pair: an
    /// existing style that fits is reused, otherwise one is created in the
    /// schedule's font.
    /// </summary>
    public sealed class TextStyles
    {
        private readonly Transaction _tr;
        private readonly Database _db;
        private readonly string _font;
        /// <summary>
        /// Has at most four keys, so each pair is looked up or created at most once per instance.
        /// </summary>
        private readonly Dictionary<(bool, bool), ObjectId> _cache = new Dictionary<(bool, bool), ObjectId>();

        public TextStyles(Transaction tr, Database db, string fontName = null)
        {
            _tr = tr;
            _db = db;
            // When TextStyleRules.IsDefaultFont says so, the font becomes Arial Narrow; otherwise
            // the given name is used with its surrounding spaces trimmed.
            _font = TextStyleRules.IsDefaultFont(fontName) ? "Arial Narrow" : fontName.Trim();
        }

        public ObjectId For(bool bold, bool italic)
        {
            if (_cache.TryGetValue((bold, italic), out var cached))
                return cached;

            var table = (TextStyleTable)_tr.GetObject(_db.TextStyleTableId, OpenMode.ForRead);
            var (name, create) = TextStyleRules.Choose(bold, italic, n => Facts(table, n), _font);
            ObjectId id;
            if (create)
            {
                // The table was opened for read, and Add needs it open for write.
                table.UpgradeOpen();
                var style = new TextStyleTableRecord
                {
                    Name = name,
                    FileName = TextStyleRules.FontFile(bold, italic, _font),
                    TextSize = 0,
                    XScale = 1,
                    ObliquingAngle = 0
                };
                style.Font = new FontDescriptor(_font, bold, italic, 0, 34);
                id = table.Add(style);
                // Registers the new style with the transaction, so it is committed or undone
                // together with the rest of the schedule.
                _tr.AddNewlyCreatedDBObject(style, true);
            }
            else
            {
                id = table[name];
            }

            // Cached after creation too, so a second call for the same pair finds this style
            // instead of adding it again.
            _cache[(bold, italic)] = id;
            return id;
        }

        private TextStyleFacts Facts(TextStyleTable table, string name)
        {
            // A null result tells Choose that no style of that name exists.
            if (!table.Has(name)) return null;

            var record = (TextStyleTableRecord)_tr.GetObject(table[name], OpenMode.ForRead);
            var font = record.Font;
            // Missing typeface and file names become empty strings, so the rules never see null
            // text.
            return new TextStyleFacts
            {
                TypeFace = font.TypeFace ?? string.Empty,
                FileName = record.FileName ?? string.Empty,
                Bold = font.Bold,
                Italic = font.Italic,
                WidthFactor = record.XScale,
                FixedHeight = record.TextSize,
                ObliqueAngle = record.ObliquingAngle,
                Vertical = record.IsVertical,
                Mirrored = (record.FlagBits & 6) != 0,
                IsShapeFile = record.IsShapeFile
            };
        }
    }
}
