using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace ScheduleLink.Core.Packaging
{
    /// <summary>One relationship of a package part (or of the package itself), with its target resolved to a part name.</summary>
    internal sealed class PackageRelationship
    {
        private PackageRelationship(string id, string type, bool isExternal, string target, string targetPart)
        {
            Id = id;
            Type = type;
            IsExternal = isExternal;
            Target = target;
            TargetPart = targetPart;
        }

        public string Id { get; }
        public string Type { get; }
        public bool IsExternal { get; }

        /// <summary>The Target attribute as written.</summary>
        public string Target { get; }

        /// <summary>The part the target names, normalized; for an external target, the target itself.</summary>
        public string TargetPart { get; }

        /// <summary>
        /// Matches the last segment of the type URI, so "worksheet" matches both the transitional
        /// and the strict relationship type.
        /// </summary>
        public bool IsOfType(string shortType) =>
            Type.EndsWith("/" + shortType, StringComparison.Ordinal);

        /// <summary>The relationships a .rels document lists for <paramref name="sourcePart"/> ("" for the package).</summary>
        internal static IReadOnlyList<PackageRelationship> Read(XDocument? rels, string sourcePart)
        {
            var list = new List<PackageRelationship>();
            if (rels?.Root == null)
                return list;
            var folder = sourcePart.Substring(0, sourcePart.LastIndexOf('/') + 1);
            foreach (var rel in rels.Root.Children("Relationship"))
            {
                var target = rel.Attr("Target") ?? string.Empty;
                var external = string.Equals(rel.Attr("TargetMode"), "External", StringComparison.OrdinalIgnoreCase);
                list.Add(new PackageRelationship(rel.Attr("Id") ?? string.Empty, rel.Attr("Type") ?? string.Empty, external,
                    target, external ? target : OpcPackage.ResolveTarget(folder, target)));
            }
            return list;
        }
    }
}
