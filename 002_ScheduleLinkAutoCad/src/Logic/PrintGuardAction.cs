namespace ScheduleLink.AutoCad.Logic
{
    /// <summary>What the Print or Publish guard should do.</summary>
    public enum PrintGuardAction
    {
        /// <summary>Print as usual.</summary>
        Allow,

        /// <summary>Print as usual, but say something.</summary>
        WarnOnly,

        /// <summary>Stop the print and ask.</summary>
        StopAndAsk,
    }
}
