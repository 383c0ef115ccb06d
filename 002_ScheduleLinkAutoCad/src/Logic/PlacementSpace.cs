/*
 * Three values: Paper, Model and ModelThroughViewport; no logic is declared.
 */
namespace ScheduleLink.AutoCad.Logic
{
    public enum PlacementSpace
    {
        Paper,
        Model,
        ModelThroughViewport,
    }
}
