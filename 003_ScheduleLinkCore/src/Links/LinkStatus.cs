using System.Linq;

namespace ScheduleLink.Core.Links
{
    /// <summary>
    /// How a linked file was located; only NotFound means nothing exists on disk.
    /// </summary>
    public enum LinkStatus
    {
        /// <summary>Found in the saved link set (SELF2-51-1).</summary>
        Found,

        /// <summary>Not in the set, but the file exists at the path it was cached
        /// from. Cross-machine alone does not count as changed (the "Never mind,
        /// it's OK" case the brief calls out).</summary>
        FoundOnlyAtOriginalPath,

        /// <summary>Nothing on disk. The error the brief's worked example from
        /// "Layout v33.xlsb" quotes.</summary>
        NotFound
    }
}
