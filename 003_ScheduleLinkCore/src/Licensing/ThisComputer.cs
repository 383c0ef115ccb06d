namespace ScheduleLink.Core.Licensing
{
    using System;

    public sealed class FixedMachineId : IMachineIdSource
    {
        private readonly string _value;

        public FixedMachineId(string value)
        {
            _value = value;
        }

        public string ReadMachineGuid()
        {
            return _value;
        }
    }

    public static class MachineIdSources
    {
        /// <summary>
        /// The default source reports no id, so Read gives Unknown until a real source is assigned.
        /// </summary>
        public static IMachineIdSource Default { get; set; } = new FixedMachineId(null);
    }

    /// <summary>
    /// Everything licensing needs to know about the computer Schedule Link is running on.
    /// </summary>
    public sealed class ThisComputer
    {
        private ThisComputer(string code, string problem)
        {
            Code = code;
            Problem = problem;
        }

        /// <summary>The 16-symbol code, or null when the computer's id could not be read.</summary>
        public string Code { get; }

        /// <summary>Why there is no code, in one sentence. Empty when there is one.</summary>
        public string Problem { get; }

        public bool Known => Code != null;

        public static ThisComputer FromCode(string code)
        {
            // A malformed code throws with the user-facing problem text as the message.
            if (!ComputerCode.TryNormalize(code, out var clean, out var problem))
                throw new ArgumentException(problem, "code");
            return new ThisComputer(clean, string.Empty);
        }

        public static ThisComputer Unknown(string problem)
        {
            return new ThisComputer(null, problem);
        }

        public static ThisComputer Read(IMachineIdSource source)
        {
            try
            {
                var machineGuid = source?.ReadMachineGuid();
                // A null source or a blank id reads as unknown rather than failing.
                return string.IsNullOrWhiteSpace(machineGuid)
                    ? Unknown("Windows did not report this computer's id (the MachineGuid value under " +
                              "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Cryptography).")
                    : new ThisComputer(ComputerCode.FromMachineGuid(machineGuid), string.Empty);
            }
            catch (Exception e)
            {
                // Any failure while reading or hashing becomes an explanation instead of an
                // exception.
                return Unknown("This computer's id could not be read (" + e.GetType().Name + ": " + e.Message + ").");
            }
        }
    }
}
