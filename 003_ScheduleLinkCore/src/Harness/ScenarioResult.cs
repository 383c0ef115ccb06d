namespace ScheduleLink.Core.Harness
{
    /// <summary>What one scenario came to, with the evidence: what it drew, observed, or what an assertion found missing.</summary>
    public sealed class ScenarioResult
    {
        /// <summary>
        /// Observed is the evidence as one string, and the duration is in milliseconds.
        /// </summary>
        internal ScenarioResult(Scenario scenario, ScenarioStatus status, string observed, long durationMs)
        {
            this.Scenario = scenario;
            Status = status;
            Observed = observed;
            DurationMs = durationMs;
        }

        public Scenario Scenario { get; }

        public ScenarioStatus Status { get; }

        /// <summary>What the scenario observed.</summary>
        public string Observed { get; }

        public long DurationMs { get; }
    }
}
