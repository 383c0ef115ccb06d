using System;

namespace ScheduleLink.Core.WriteBack
{
    /// <summary>
    /// Thrown when write-back is refused. Carries the <see cref="WriteBackRefusal"/> reason.
    /// </summary>
    public sealed class WriteBackRefusedException : Exception
    {
        /// <summary>
        /// The reason is kept apart from the message so callers can branch on it without parsing
        /// text.
        /// </summary>
        public WriteBackRefusedException(WriteBackRefusal reason, string message, Exception inner = null)
            : base(message, inner) { Reason = reason; }

        public WriteBackRefusal Reason { get; }
    }
}
