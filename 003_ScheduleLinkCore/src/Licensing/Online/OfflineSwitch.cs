namespace ScheduleLink.Core.Licensing.Online
{
    using System;

    /// <summary>
    /// The switch IT sets to keep Schedule Link off the network: the registry value (through <see cref="Registry"/>)
    /// or the environment variable SELFSAME_OFFLINE=1. Read on every call, so a change takes effect at once.
    /// </summary>
    public static class OfflineSwitch
    {
        public const string Variable = "SELFSAME_OFFLINE";

        public static IOfflineSwitchSource? Registry { get; set; }

        public static bool IsSet()
        {
            return (Registry?.IsSet() ?? false) || IsOn(Environment.GetEnvironmentVariable(Variable));
        }

        /// <summary>A text value turns the switch on when it reads "1".</summary>
        public static bool IsOn(string? value)
        {
            return (value ?? string.Empty).Trim() == "1";
        }
    }
}
