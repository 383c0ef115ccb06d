namespace ScheduleLink.Core.Licensing
{
    /// <summary>Which key a blob is verified against.</summary>
    public enum KeyRole
    {
        Offline,
        Web
    }

    /// <summary>What a stored value was found to be.</summary>
    public enum LicenseMode
    {
        Licensed,
        Trial,
        NotLicensed
    }

    /// <summary>The states of spec §4.4. Every non-valid value has one defined outcome:
    /// unlicensed, which is the same as no registration at all.</summary>
    public enum LicenseState
    {
        Valid,
        UpdatesEnded,
        TrialFileExpired,
        OtherComputer,
        CheckInRequired,
        Invalid
    }

    /// <summary>The editions on spec §1.4.</summary>
    public enum LicenseEdition
    {
        Standard,
        Founding,
        Firm,
        Site,
        Trial,
        Complimentary
    }
}
