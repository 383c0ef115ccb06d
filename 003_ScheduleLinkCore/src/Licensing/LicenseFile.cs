namespace ScheduleLink.Core.Licensing
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// A licence file as read: its data, and the signature over its lines. Reading it says nothing about whether it
    /// is genuine; <see cref="LicenseService"/> decides that against the keys the build trusts.
    /// </summary>
    /// <remarks>
    /// The file is plain text: the first line "Schedule Link license", then "Name: value" lines, and last a
    /// "Signature: key-id base64" line that signs every line above it, joined with '\n'.
    /// </remarks>
    public sealed class LicenseFile
    {
        internal const string FirstLine = "Schedule Link license";

        private LicenseFile(LicenseData data, string keyId, byte[] signed, byte[] signature)
        {
            Data = data;
            KeyId = keyId;
            Signed = signed;
            Signature = signature;
        }

        public LicenseData? Data { get; }

        internal string KeyId { get; }

        internal byte[] Signed { get; }

        internal byte[] Signature { get; }

        /// <summary>Reads the text; null with the reason (one sentence end) when it is not a licence file.</summary>
        internal static LicenseFile? Parse(string text, out string problem)
        {
            var lines = new List<string>();
            foreach (var raw in (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length > 0)
                    lines.Add(line);
            }

            if (lines.Count < 2 || lines[0] != FirstLine)
            {
                problem = "this is not a Schedule Link license file.";
                return null;
            }

            var last = lines[lines.Count - 1];
            const string signatureField = "Signature:";
            var parts = last.StartsWith(signatureField, StringComparison.Ordinal)
                ? last.Substring(signatureField.Length).Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                : new string[0];
            byte[] signature;
            try
            {
                signature = parts.Length == 2 ? Convert.FromBase64String(parts[1]) : new byte[0];
            }
            catch (FormatException)
            {
                signature = new byte[0];
            }
            if (signature.Length == 0)
            {
                problem = "the license file has no readable signature, so it is incomplete or was changed.";
                return null;
            }

            var fields = new List<KeyValuePair<string, string>>();
            for (var i = 1; i < lines.Count - 1; i++)
            {
                var colon = lines[i].IndexOf(':');
                if (colon <= 0)
                {
                    problem = "line \"" + lines[i] + "\" of the license file is not a \"Name: value\" line.";
                    return null;
                }
                fields.Add(new KeyValuePair<string, string>(lines[i].Substring(0, colon).Trim(), lines[i].Substring(colon + 1).Trim()));
            }

            var data = LicenseData.FromFields(fields, out var dataProblem);
            if (data == null)
            {
                problem = "the license file is not usable: " + dataProblem;
                return null;
            }

            problem = string.Empty;
            var signed = Encoding.UTF8.GetBytes(string.Join("\n", lines.GetRange(0, lines.Count - 1)));
            return new LicenseFile(data, parts[0], signed, signature);
        }
    }
}
