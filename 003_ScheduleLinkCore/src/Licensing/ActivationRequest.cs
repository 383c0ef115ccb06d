/*
 * Builds the plain-text activation email for a license holder. The computer code comes from a
 * ThisComputer, and the license id is passed in. The order number, name and replacement question
 * are left blank for the holder to fill in.
 */
namespace ScheduleLink.Core.Licensing
{
    using System.Text;

    /// <summary>
    /// The message a holder sends to have a computer activated.
    /// </summary>
    public static class ActivationRequest
    {
        public const string SupportEmail = "support@brightfold.example";
        public const string ActivationSite = "brightfold.example";

        /// <summary>When the computer code is missing, the text says why instead.</summary>
        public static string EmailText(string product, ThisComputer computer, string licenseId)
        {
            // When the computer or its code is null, the code line carries the reason instead. A
            // null computer gives "(could not be read: unknown)".
            var code = computer?.Code ?? "(could not be read: " + (computer?.Problem ?? "unknown") + ")";
            var text = new StringBuilder();
            // Every line ends with a bare '\n' rather than Environment.NewLine, so the text is
            // identical on every platform.
            text.Append("To: ").Append(SupportEmail).Append('\n');
            text.Append("Subject: Computer activation for ").Append(product).Append('\n');
            text.Append('\n');
            text.Append("Hello Brightfold Software,\n");
            text.Append('\n');
            text.Append("Please activate this computer for my license.\n");
            text.Append('\n');
            text.Append("Computer code: ").Append(code).Append('\n');
            text.Append("Order number: ").Append('\n');
            // A null or empty license id leaves the field blank after the label.
            text.Append("License id: ").Append(string.IsNullOrEmpty(licenseId) ? string.Empty : licenseId).Append('\n');
            text.Append("Name: ").Append('\n');
            text.Append("Is this an added computer or a replacement (which code does it replace)? ").Append('\n');
            text.Append('\n');
            text.Append("(This computer code is the same for every Brightfold Software product on this computer. You can also enter it with\n");
            text.Append("your order number on the activation page at ").Append(ActivationSite).Append(" and download the license file there.)\n");
            return text.ToString();
        }
    }
}
