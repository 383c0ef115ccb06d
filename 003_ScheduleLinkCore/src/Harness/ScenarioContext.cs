using System;
using System.Collections.Generic;

namespace ScheduleLink.Core.Harness
{
    /// <summary>Thrown when a check of a scenario does not hold.</summary>
    public sealed class ExpectationFailedException : Exception
    {
        public ExpectationFailedException(string message) : base(message)
        {
        }
    }

    /// <summary>Thrown when a scenario cannot run on this host.</summary>
    public sealed class ScenarioSkippedException : Exception
    {
        public ScenarioSkippedException(string reason) : base(reason)
        {
        }
    }

    /// <summary>What a host hands a scenario: a place to record what it found, and a way to fail it.</summary>
    public sealed class ScenarioContext
    {
        private readonly List<string> _observed = new List<string>();

        /// <summary>What the scenario observed, in the order it observed it. The run report's evidence.</summary>
        public IReadOnlyList<string> Observed { get { return _observed; } }

        public void Observe(string line)
        {
            _observed.Add(line);
        }

        /// <summary>
        /// Ends the scenario as skipped: this host cannot run it. It is not a failure, and no pass is
        /// logged for it.
        /// </summary>
        public void Skip(string reason)
        {
            // This always throws, so no code after a call to Skip runs.
            throw new ScenarioSkippedException(reason);
        }

        /// <summary>Records the check and fails the scenario when it does not hold.</summary>
        public void Expect(bool condition, string what)
        {
            // The check is recorded before any throw, so a failed check is the last line of the
            // evidence.
            _observed.Add((condition ? "ok: " : "NOT: ") + what);
            if (!condition)
            {
                throw new ExpectationFailedException(what);
            }
        }
    }
}
