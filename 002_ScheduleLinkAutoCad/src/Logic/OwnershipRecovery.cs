namespace ScheduleLink.AutoCad.Logic
{
    /// <summary>
    /// Decides when the drawn content of a schedule has lost its record and the
    /// add-in has to take it back rather than deleting or refusing to unlink it.
    /// Saving in the Block Editor gives drawn objects new handles, so the handles
    /// the record names are gone while the objects still carry the add-in's tag.
    /// </summary>
    public static class OwnershipRecovery
    {
        /// <summary>
        /// True when no handle the record names is still in the insert's block and
        /// the block holds at least one object tagged as drawn by this add-in,
        /// which is exactly the state the Block Editor save leaves behind.
        /// </summary>
        public static bool ShouldAdopt(int recordedStillThere, int taggedInBlock)
            => recordedStillThere == 0 && taggedInBlock > 0;

        /// <summary>
        /// One line, so it fits the status line the way every other notice in this
        /// add-in does.
        /// </summary>
        public static string AdoptedForUnlinkNotice(string name, int count)
            => string.Format(
                "{0} was saved in the Block Editor, which gave its drawn text and lines new ids. Unlink untagged the {1} ",
                name, count) +
               "entit" + (count == 1 ? "y" : "ies") +
               " tagged as drawn by Schedule Link; they stay in the block as plain AutoCAD objects.";

        public static string AdoptedNotice(string name, int count)
            => string.Format(
                "{0} was saved in the Block Editor, which gave its drawn text and lines new ids. The {1} ",
                name, count) +
               "entit" + (count == 1 ? "y" : "ies") +
               " tagged as drawn by Schedule Link were replaced on Reload. Anything you copied from drawn text inside the Block Editor carries the same tag and was replaced too; content you drew yourself is kept.";
    }
}
