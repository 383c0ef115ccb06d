/*
 * Result status of a harness scenario: pass, fail, skip or error.
 */
namespace ScheduleLink.Core.Harness
{
    public enum ScenarioStatus { Pass, Fail, Skip, Error }
}
