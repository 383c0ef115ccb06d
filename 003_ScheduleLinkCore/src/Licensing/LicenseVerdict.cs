namespace ScheduleLink.Core.Licensing
{
    /// <summary>
    /// What the check found a licence file to be, with the reason in a person's words.
    /// </summary>
    public sealed class LicenseVerdict
    {
        internal LicenseVerdict(LicenseState state, string message, LicenseFile? file = null,
                                TrustedKey? signedBy = null, SeatActivation? seat = null)
        {
            State = state;
            Message = message;
            File = file;
            SignedBy = signedBy;
            Seat = seat;
        }

        public LicenseState State { get; }

        public string Message { get; }

        /// <summary>The file as read; null when the text was not a licence file.</summary>
        public LicenseFile? File { get; }

        /// <summary>The trusted key the signature verified against; null when none did.</summary>
        public TrustedKey? SignedBy { get; }

        /// <summary>This computer's entry in the licence; null when it is not listed.</summary>
        public SeatActivation? Seat { get; }
    }
}
