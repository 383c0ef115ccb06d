using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace ScheduleLink.Core.Packaging
{
    /// <summary>
    /// A read-only OPC package (.xlsx, .docx): its parts by name and their relationships. Part
    /// names are compared ignoring case and without a leading "/", as OPC names are.
    /// </summary>
    internal sealed class OpcPackage : IDisposable
    {
        private readonly ZipArchive _archive;
        private readonly Dictionary<string, ZipArchiveEntry> _entries =
            new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Throws InvalidDataException when the stream is not a zip archive. The stream stays open.</summary>
        public OpcPackage(Stream stream)
        {
            _archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
            // A repeated entry name keeps the later entry.
            foreach (var entry in _archive.Entries)
                _entries[PackageEditor.Normalize(entry.FullName)] = entry;
        }

        public bool HasPart(string part) => _entries.ContainsKey(PackageEditor.Normalize(part));

        /// <summary>The part as XML; InvalidDataException when it is missing or not well-formed.</summary>
        public XDocument LoadXml(string part)
        {
            if (!_entries.TryGetValue(PackageEditor.Normalize(part), out var entry))
                throw new InvalidDataException($"Part '{part}' is missing.");
            using (var stream = entry.Open())
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return XmlParts.Load(buffer.ToArray(), part);
            }
        }

        public IEnumerable<PackageRelationship> RootRelationships() => RelationshipsOf(string.Empty);

        /// <summary>The relationships of a part; empty when it has none.</summary>
        public IReadOnlyList<PackageRelationship> RelationshipsOf(string part)
        {
            var rels = PackageEditor.RelationshipsPartOf(part);
            return PackageRelationship.Read(HasPart(rels) ? LoadXml(rels) : null, PackageEditor.Normalize(part));
        }

        /// <summary>
        /// A relationship target resolved against the folder of its source ("" for the package
        /// root, else ending in "/"): "worksheets/sheet1.xml" from "xl/" is "xl/worksheets/sheet1.xml",
        /// a target starting with "/" is taken from the root, and "." and ".." segments are folded.
        /// </summary>
        public static string ResolveTarget(string sourceFolder, string target)
        {
            var path = target.Replace('\\', '/');
            if (!path.StartsWith("/", StringComparison.Ordinal))
                path = sourceFolder + path;
            var segments = new List<string>();
            foreach (var segment in path.Split('/'))
            {
                if (segment.Length == 0 || segment == ".")
                    continue;
                if (segment == "..")
                {
                    // ".." above the root stays at the root.
                    if (segments.Count > 0) segments.RemoveAt(segments.Count - 1);
                    continue;
                }
                segments.Add(segment);
            }
            return string.Join("/", segments);
        }

        public void Dispose() => _archive.Dispose();
    }
}
