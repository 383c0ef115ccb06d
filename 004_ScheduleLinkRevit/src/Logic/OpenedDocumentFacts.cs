namespace ScheduleLink.Revit.Logic
{
    /// <summary>
    /// The facts an opened document is judged by before any of it is touched:
    /// whether the open worked, whether it is a family, whether it is read-only,
    /// whether it is linked, and whether it is already active in the user interface.
    /// </summary>
    public sealed class OpenedDocumentFacts
    {
        /// <summary>
        /// Succeeded and IsActiveInUi default to true, so a caller that never sets them is judged
        /// as a successful open of the active document.
        /// </summary>
        public bool Succeeded { get; set; } = true;
        public bool IsFamily { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsLinked { get; set; }
        public bool IsActiveInUi { get; set; } = true;
    }
}
