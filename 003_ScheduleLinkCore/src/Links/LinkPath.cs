/*
 * Parses absolute drive ("C:\…"), UNC ("\\server\share\…") and slash-rooted ("/…") paths into a
 * root plus segments with "." and ".." already resolved. LinkPathResolver uses these paths to
 * store a link as both a full path and a path relative to its host document's folder. It then
 * resolves the link by trying each host's folder, first as written and then with a mapped drive
 * replaced by its UNC root through IDriveMapper. It falls back to the stored full path. Several
 * host paths can travel in one string, joined by '|'. WindowsDriveMapper asks mpr.dll's
 * WNetGetConnection which share a drive letter maps to.
 */
namespace ScheduleLink.Core.Links
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Immutable. After TryParse, Segments never hold empty, "." or ".." entries. Parent uses the
    /// private constructor directly and skips parsing.
    /// </summary>
    public sealed class LinkPath
    {
        private LinkPath(string root, IReadOnlyList<string> segments, char separator)
        {
            Root = root;
            Segments = segments;
            Separator = separator;
        }

        /// <summary>
        /// One of "X:" with an upper-case letter, "\\server\share", or "/".
        /// </summary>
        public string Root { get; }

        public IReadOnlyList<string> Segments { get; }

        /// <summary>
        /// '\\' for drive and UNC roots, '/' for the slash root.
        /// </summary>
        public char Separator { get; }

        public bool IsDrive => Root.Length == 2 && Root[1] == ':';

        public bool IsUnc => Root.StartsWith(@"\\", StringComparison.Ordinal);

        /// <summary>
        /// Segments are compared case-sensitively only under the "/" root. Drive and UNC segments
        /// ignore case.
        /// </summary>
        private StringComparison Comparison => Root == "/" ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

        public static bool TryParse(string path, out LinkPath result)
        {
            result = null;
            // Blank input is rejected. So is anything containing "://", which is treated as a URL
            // rather than a file path.
            if (string.IsNullOrWhiteSpace(path) || path.IndexOf("://", StringComparison.Ordinal) >= 0)
                return false;

            var value = path.Trim();
            string root;
            string rest;
            char separator;
            if (value.Length >= 2 && char.IsLetter(value[0]) && value[1] == ':')
            {
                // A drive-relative form such as "C:foo" is rejected. A bare "C:" parses as the
                // drive root.
                if (value.Length > 2 && value[2] != '\\' && value[2] != '/')
                    return false;
                root = $"{char.ToUpperInvariant(value[0])}:";
                rest = value.Substring(2);
                separator = '\\';
            }
            else if (value.StartsWith(@"\\", StringComparison.Ordinal) || value.StartsWith("//", StringComparison.Ordinal))
            {
                var segments = Split(value.Substring(2));
                // The first two segments become the root. "\\server" alone, and device paths
                // starting "\\?\" or "\\.\", are rejected.
                if (segments.Count < 2 || segments[0] == "?" || segments[0] == ".")
                    return false;
                root = @"\\" + segments[0] + @"\" + segments[1];
                rest = string.Join("/", segments.Skip(2));
                separator = '\\';
            }
            else if (value.StartsWith("/", StringComparison.Ordinal))
            {
                root = "/";
                // The leading slash stays in rest and disappears when Split drops empty entries.
                rest = value;
                separator = '/';
            }
            else
            {
                // Relative paths such as "docs\a.mpp" are not accepted.
                return false;
            }

            var normalized = new List<string>();
            foreach (var segment in Split(rest))
            {
                if (segment == ".")
                    continue;
                if (segment == "..")
                {
                    // A ".." above the root is dropped rather than failing, so "C:\..\a" parses as
                    // "C:\a".
                    if (normalized.Count > 0)
                        normalized.RemoveAt(normalized.Count - 1);
                    continue;
                }
                normalized.Add(segment);
            }

            result = new LinkPath(root, normalized, separator);
            return true;
        }

        public LinkPath WithRoot(string root)
        {
            // Rebuilds the text on the new root and reparses it, keeping this path if that fails.
            // "Z:\plans\a.mpp" with "\\srv\share" becomes "\\srv\share\plans\a.mpp".
            return TryParse(root + Separator + string.Join(Separator.ToString(), Segments), out var path) ? path : this;
        }

        /// <summary>
        /// The parent of a root-only path is the same root.
        /// </summary>
        public LinkPath Parent => new LinkPath(Root, Segments.Take(Math.Max(0, Segments.Count - 1)).ToList(), Separator);

        public bool SameRoot(LinkPath other)
        {
            return string.Equals(Root, other.Root, StringComparison.OrdinalIgnoreCase);
        }

        public string RelativePathTo(LinkPath target)
        {
            // Different roots give null, so no relative path can be stored.
            if (!SameRoot(target))
                return null;

            var common = 0;
            while (common < Segments.Count && common < target.Segments.Count &&
                   string.Equals(Segments[common], target.Segments[common], Comparison))
            {
                common++;
            }

            // Climb out of the segments that are not shared, then descend into the target's
            // remaining ones. From "\\srv\share\plans" to "\\srv\share\data\x.mpp" this gives
            // "..\data\x.mpp". Identical paths give "".
            var items = Enumerable.Repeat("..", Segments.Count - common)
                .Concat(target.Segments.Skip(common));
            return string.Join(Separator.ToString(), items);
        }

        public LinkPath Append(string relative)
        {
            // Any ".." in relative is resolved by the reparse.
            return TryParse(ToString() + Separator + relative, out var path) ? path : this;
        }

        public override string ToString()
        {
            var tail = string.Join(Separator.ToString(), Segments);
            // A drive root alone prints as "C:\".
            return Root == "/" ? "/" + tail : Root + Separator + tail;
        }

        private static List<string> Split(string text)
        {
            // Both separators are accepted, and empty entries are dropped, so doubled separators
            // collapse.
            return text.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }
    }
}
namespace ScheduleLink.Core.Links
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    public sealed class LinkPathResolver
    {
        private readonly IDriveMapper _drives;
        private readonly Func<string, bool> _fileExists;
        /// <summary>
        /// Separates host document paths packed into one string. JoinHosts skips any path that
        /// already contains it.
        /// </summary>
        public const char HostSeparator = '|';

        public LinkPathResolver(IDriveMapper drives = null, Func<string, bool> fileExists = null)
        {
            // The defaults are the platform's drive mapper and File.Exists. Callers can pass
            // replacements.
            _drives = drives ?? WindowsDriveMapper.ForCurrentPlatform();
            _fileExists = fileExists ?? File.Exists;
        }

        public static string JoinHosts(params string[] hostDocumentPaths)
        {
            // Trims each path and drops blanks and case-insensitive duplicates, keeping the first
            // spelling and order. (" C:\a.mpp", "c:\A.mpp", "") gives "C:\a.mpp", and no usable
            // path gives null.
            var seen = new List<string>();
            foreach (var path in hostDocumentPaths ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(path))
                    continue;
                var value = path.Trim();
                if (value.IndexOf(HostSeparator) >= 0 ||
                    seen.Exists(k => string.Equals(k, value, StringComparison.OrdinalIgnoreCase)))
                    continue;
                seen.Add(value);
            }
            return seen.Count == 0 ? null : string.Join(HostSeparator.ToString(), seen);
        }

        private static List<LinkPath> Hosts(string hostDocumentPath)
        {
            var result = new List<LinkPath>();
            if (string.IsNullOrWhiteSpace(hostDocumentPath))
                return result;
            foreach (var entry in hostDocumentPath.Split(HostSeparator))
            {
                // Entries that are not absolute paths are skipped silently.
                if (LinkPath.TryParse(entry, out var parsed))
                    result.Add(parsed);
            }
            return result;
        }

        public StoredLink CreateLink(string targetFile, string hostDocumentPath)
        {
            if (!LinkPath.TryParse(targetFile, out var target))
                throw new ArgumentException("The linked file must have an absolute path.", "targetFile");

            var hosts = Hosts(hostDocumentPath);
            // With no host, only the full path is stored.
            if (hosts.Count == 0)
                return new StoredLink(target.ToString(), null);

            // Only a relative path to the first host is saved, even when several host documents are given.
            var host = hosts[0].Parent;
            // Both sides are canonicalised, so a drive-letter host and a UNC target on the same
            // share can relate. If Z: maps to \\srv\share, host "Z:\plans\p.mpp" and target
            // "\\srv\share\data\x.mpp" give "..\data\x.mpp". Roots that still differ give null.
            var relative = Canonical(host).RelativePathTo(Canonical(target));
            return new StoredLink(target.ToString(), relative);
        }

        public LinkResolution Resolve(StoredLink link, string hostDocumentPath)
        {
            if (link == null)
                throw new ArgumentNullException("link");

            var hosts = Hosts(hostDocumentPath);
            if (link.RelativePath != null && hosts.Count > 0)
            {
                // The host documents are tried in the order they are given; for each, the relative path is tried from
                // the host's folder as written and then from the drive mapper's canonical (UNC) spelling of it.
                foreach (var host in hosts)
                {
                    var candidate = host.Parent.Append(link.RelativePath).ToString();
                    if (_fileExists(candidate))
                        return new LinkResolution(LinkStatus.Found, candidate);

                    var canonical = Canonical(host.Parent).Append(link.RelativePath).ToString();
                    // The second check is skipped when the canonical spelling is the one just
                    // tried.
                    if (!string.Equals(canonical, candidate, StringComparison.OrdinalIgnoreCase) && _fileExists(canonical))
                        return new LinkResolution(LinkStatus.Found, canonical);
                }

                // The relative path failed from every host. If the original full path still
                // exists, it is reported as found only there. Otherwise the path reported is where
                // the relative path points from the first host.
                return _fileExists(link.FullPath)
                    ? new LinkResolution(LinkStatus.FoundOnlyAtOriginalPath, link.FullPath)
                    : new LinkResolution(LinkStatus.NotFound, hosts[0].Parent.Append(link.RelativePath).ToString());
            }

            // With no relative path or no host, only the full path is checked.
            return _fileExists(link.FullPath)
                ? new LinkResolution(LinkStatus.Found, link.FullPath)
                : new LinkResolution(LinkStatus.NotFound, link.FullPath);
        }

        private LinkPath Canonical(LinkPath path)
        {
            // Only drive roots are mapped. UNC roots, the "/" root and unmapped drives come back
            // unchanged.
            if (!path.IsDrive)
                return path;
            var unc = _drives.UncRootOf(path.Root);
            return unc == null ? path : path.WithRoot(unc);
        }
    }

    public sealed class StoredLink
    {
        public StoredLink(string fullPath, string relativePath)
        {
            FullPath = fullPath;
            RelativePath = relativePath;
        }

        public string FullPath { get; }

        public string RelativePath { get; }
    }

    public sealed class LinkResolution
    {
        internal LinkResolution(LinkStatus status, string path)
        {
            Status = status;
            Path = path;
        }

        public LinkStatus Status { get; }

        public string Path { get; }
    }
}
namespace ScheduleLink.Core.Links
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Text;

    public sealed class WindowsDriveMapper : IDriveMapper
    {
        private const int NoError = 0;
        private const int MoreData = 234;

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

        public static IDriveMapper ForCurrentPlatform()
        {
            // Only Windows gets real drive mapping.
            return System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows)
                ? new WindowsDriveMapper()
                : new NoDriveMapper();
        }

        public string UncRootOf(string driveRoot)
        {
            // Anything other than a two-character "X:" root returns null.
            if (driveRoot.Length != 2 || driveRoot[1] != ':')
                return null;
            // The buffer starts at 260 characters. When the call reports MoreData, length holds
            // the size it needs and the call is repeated once.
            var length = 260;
            var remote = new StringBuilder(length);
            var result = WNetGetConnection(driveRoot, remote, ref length);
            if (result == MoreData)
            {
                remote = new StringBuilder(length);
                result = WNetGetConnection(driveRoot, remote, ref length);
            }
            if (result != NoError)
                return null;
            // Trailing backslashes are trimmed so that WithRoot adds exactly one separator. Only
            // results starting with "\\" count as UNC roots.
            var value = remote.ToString().TrimEnd('\\');
            return value.StartsWith(@"\\", StringComparison.Ordinal) ? value : null;
        }
    }
}
