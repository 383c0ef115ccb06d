namespace ScheduleLink.AutoCad.Logic
{
    /// <summary>
    /// PassThrough is value 0, so it is the default action.
    /// </summary>
    public enum DoubleClickAction
    {
        PassThrough,

        Edit,

        Consume,
    }

    public enum DoubleClickGuardState
    {
        Off,

        WaitingForEdit,

        Editing,

        Settling,
    }
}
