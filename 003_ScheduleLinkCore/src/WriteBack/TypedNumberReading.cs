namespace ScheduleLink.Core.WriteBack
{
    /// <summary>
    /// What the value form should offer the moment a number has been keyed into
    /// it, whether the save is allowed yet or not.
    /// </summary>
    public sealed class TypedNumberReading
    {
        /// <summary>
        /// Alternative is null whenever IsAmbiguous is false.
        /// </summary>
        internal TypedNumberReading(bool ambiguous, string value, string alternative)
        {
            IsAmbiguous = ambiguous;
            Value = value;
            Alternative = alternative;
        }

        public bool IsAmbiguous { get; }
        public string Value { get; }
        public string Alternative { get; }
    }
}
