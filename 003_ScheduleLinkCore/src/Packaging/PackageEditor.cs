using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace ScheduleLink.Core.Packaging
{
    /// <summary>
    /// An OPC package held in memory for editing. XML parts are parsed once and handed out as the
    /// same document, so edits made to it are saved when the part is marked changed. Save writes
    /// every entry back in its original order and name; only changed parts are re-serialized.
    /// </summary>
    internal sealed class PackageEditor
    {
        private readonly List<string> _order = new List<string>();
        private readonly Dictionary<string, (string Name, byte[] Content)> _parts =
            new Dictionary<string, (string, byte[])>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, XDocument> _xml = new Dictionary<string, XDocument>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private PackageEditor()
        {
        }

        /// <summary>Throws InvalidDataException when the bytes are not a zip archive.</summary>
        public static PackageEditor Open(byte[] package)
        {
            if (package == null) throw new ArgumentNullException(nameof(package));
            var editor = new PackageEditor();
            using (var memory = new MemoryStream(package, writable: false))
            using (var archive = new ZipArchive(memory, ZipArchiveMode.Read))
            {
                foreach (var entry in archive.Entries)
                {
                    var key = Normalize(entry.FullName);
                    using (var stream = entry.Open())
                    using (var buffer = new MemoryStream())
                    {
                        stream.CopyTo(buffer);
                        // A repeated name keeps its first position and the later content.
                        if (!editor._parts.ContainsKey(key)) editor._order.Add(key);
                        editor._parts[key] = (entry.FullName, buffer.ToArray());
                    }
                }
            }
            return editor;
        }

        public bool HasPart(string part) => _parts.ContainsKey(Normalize(part));

        /// <summary>The part's XML, the same document on every call; InvalidDataException when it is missing or malformed.</summary>
        public XDocument Xml(string part)
        {
            var key = Normalize(part);
            if (_xml.TryGetValue(key, out var document))
                return document;
            if (!_parts.TryGetValue(key, out var entry))
                throw new InvalidDataException($"Part '{part}' is missing.");
            document = XmlParts.Load(entry.Content, key);
            _xml[key] = document;
            return document;
        }

        /// <summary>The relationships of a part, or of the package itself for "".</summary>
        public IEnumerable<PackageRelationship> Relationships(string sourcePart)
        {
            var rels = RelationshipsPartOf(sourcePart);
            return PackageRelationship.Read(HasPart(rels) ? Xml(rels) : null, Normalize(sourcePart));
        }

        public void ReplaceXml(string part, XDocument document)
        {
            var key = Normalize(part);
            if (!_parts.ContainsKey(key))
                throw new InvalidDataException($"Part '{part}' is missing.");
            _xml[key] = document;
            _changed.Add(key);
        }

        public void MarkChanged(string part) => _changed.Add(Normalize(part));

        public bool HasChanges => _changed.Count > 0;

        public byte[] Save()
        {
            using (var memory = new MemoryStream())
            {
                using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, leaveOpen: true))
                {
                    foreach (var key in _order)
                    {
                        var (name, content) = _parts[key];
                        if (_changed.Contains(key) && _xml.TryGetValue(key, out var document))
                            content = XmlParts.Save(document);
                        var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
                        using (var stream = entry.Open())
                            stream.Write(content, 0, content.Length);
                    }
                }
                return memory.ToArray();
            }
        }

        /// <summary>The part name as a key: "/xl/workbook.xml" and "xl\workbook.xml" both give "xl/workbook.xml".</summary>
        public static string Normalize(string entryOrPartName) =>
            (entryOrPartName ?? string.Empty).Replace('\\', '/').TrimStart('/');

        /// <summary>"xl/workbook.xml" gives "xl/_rels/workbook.xml.rels"; "" (the package) gives "_rels/.rels".</summary>
        public static string RelationshipsPartOf(string part)
        {
            var name = Normalize(part);
            var slash = name.LastIndexOf('/');
            return name.Substring(0, slash + 1) + "_rels/" + name.Substring(slash + 1) + ".rels";
        }
    }
}
