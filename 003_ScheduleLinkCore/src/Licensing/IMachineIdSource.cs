namespace ScheduleLink.Core.Licensing
{
    /// <summary>Where the machine identifier is read from. The registry in
    /// production; a stub in tests, which is how the lease identity test runs
    /// the machine id bit-identically across two restarts.</summary>
    public interface IMachineIdSource
    {
        /// <summary>The Windows machine GUID, \{...\} and all, or an empty string when
        /// it cannot be read.</summary>
        string ReadMachineGuid();
    }
}
