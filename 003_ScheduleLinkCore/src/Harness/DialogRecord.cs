using System;

namespace ScheduleLink.Core.Harness
{
    /// <summary>
    /// One modal window the add-in raised during a run: what it said, and which answer the harness
    /// gave to clear it. The run report keeps the list so a reviewer can see what was shown.
    /// </summary>
    public sealed class DialogRecord
    {
        /// <summary>
        /// Choice is kept as a string, so the record holds no link to a DialogAnswer.
        /// </summary>
        public DialogRecord(DateTime timeUtc, string kind, string id, string message, string choice)
        {
            TimeUtc = timeUtc;
            Kind = kind;
            Id = id;
            Message = message;
            Choice = choice;
        }

        public DateTime TimeUtc { get; }

        /// <summary>Where it came from.</summary>
        public string Kind { get; }

        /// <summary>The host's own name for it.</summary>
        public string Id { get; }

        /// <summary>The text the window was showing.</summary>
        public string Message { get; }

        /// <summary>Which answer was given.</summary>
        public string Choice { get; }
    }
}
