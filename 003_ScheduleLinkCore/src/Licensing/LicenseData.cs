namespace ScheduleLink.Core.Licensing
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// The facts a licence file carries, as read from its signed lines.
    /// </summary>
    public sealed class LicenseData
    {
        private readonly List<SeatActivation> _computers = new List<SeatActivation>();

        private LicenseData()
        {
        }

        public string LicenseId { get; private set; } = string.Empty;

        public LicenseEdition Edition { get; private set; }

        public string Licensee { get; private set; } = string.Empty;

        public string Organization { get; private set; } = string.Empty;

        public string Email { get; private set; } = string.Empty;

        /// <summary>How many computers the licence covers; 0 means no limit.</summary>
        public int Seats { get; private set; }

        public DateTime Issued { get; private set; }

        /// <summary>The last release date this licence covers; null when updates never end.</summary>
        public DateTime? UpdatesUntil { get; private set; }

        /// <summary>The last day of a trial file; null for every other licence.</summary>
        public DateTime? Expires { get; private set; }

        /// <summary>The last day of an online lease; null for an offline licence.</summary>
        public DateTime? LeaseUntil { get; private set; }

        /// <summary>The licence id this one replaces, or empty.</summary>
        public string Replaces { get; private set; } = string.Empty;

        public string Notes { get; private set; } = string.Empty;

        /// <summary>The computer codes listed in the licence, in file order.</summary>
        public IReadOnlyList<string> AllComputers()
        {
            return _computers.Select(c => c.Code).ToList();
        }

        internal SeatActivation? SeatFor(string? computerCode)
        {
            return _computers.FirstOrDefault(c => string.Equals(c.Code, computerCode, StringComparison.Ordinal));
        }

        /// <summary>The updates term as a person reads it, noting when this build is past it.</summary>
        public string UpdatesText(LicenseVerdict? verdict)
        {
            if (UpdatesUntil == null)
                return "No end date";
            return FriendlyDate(UpdatesUntil.Value)
                + (verdict?.State == LicenseState.UpdatesEnded ? " (this version was released later)" : string.Empty);
        }

        /// <summary>Dates are written as yyyy-MM-dd in licence files and assembly metadata.</summary>
        public static bool TryParseDate(string? text, out DateTime date)
        {
            return DateTime.TryParseExact((text ?? string.Empty).Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out date);
        }

        /// <summary>The date as licence files and support details write it, e.g. 2026-03-01.</summary>
        public static string FormatDate(DateTime date)
        {
            return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>The date as shown to a person, e.g. 1 March 2026.</summary>
        public static string FriendlyDate(DateTime date)
        {
            return date.ToString("d MMMM yyyy", CultureInfo.InvariantCulture);
        }

        public static string EditionText(LicenseEdition edition)
        {
            switch (edition)
            {
                case LicenseEdition.Founding: return "Founding user (early access)";
                case LicenseEdition.Firm: return "Firm License";
                case LicenseEdition.Site: return "Site";
                case LicenseEdition.Trial: return "Evaluation";
                case LicenseEdition.Complimentary: return "Complimentary";
                default: return "Single License";
            }
        }

        /// <summary>
        /// Builds the data from a licence file's fields; null with the problem when a required field is missing or
        /// unreadable.
        /// </summary>
        internal static LicenseData? FromFields(IList<KeyValuePair<string, string>> fields, out string problem)
        {
            var data = new LicenseData();
            problem = string.Empty;
            foreach (var field in fields)
            {
                var value = field.Value;
                switch (field.Key)
                {
                    case "License-Id": data.LicenseId = value; break;
                    case "Licensee": data.Licensee = value; break;
                    case "Organization": data.Organization = value; break;
                    case "Email": data.Email = value; break;
                    case "Replaces": data.Replaces = value; break;
                    case "Notes": data.Notes = value; break;
                    case "Edition":
                        if (!Enum.TryParse(value, false, out LicenseEdition edition) || !Enum.IsDefined(typeof(LicenseEdition), edition))
                            problem = "its edition \"" + value + "\" is unknown.";
                        data.Edition = edition;
                        break;
                    case "Seats":
                        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var seats))
                            problem = "its seat count \"" + value + "\" is not a number.";
                        data.Seats = seats;
                        break;
                    case "Issued":
                        if (!TryParseDate(value, out var issued))
                            problem = "its issue date \"" + value + "\" is not a date.";
                        data.Issued = issued;
                        break;
                    case "Updates-Until": data.UpdatesUntil = Date(value, "updates date", ref problem); break;
                    case "Expires": data.Expires = Date(value, "end date", ref problem); break;
                    case "Lease-Until": data.LeaseUntil = Date(value, "lease date", ref problem); break;
                    case "Computer":
                        // "CODE" or "CODE | user name".
                        var bar = value.IndexOf('|');
                        var code = (bar < 0 ? value : value.Substring(0, bar)).Trim();
                        if (!ComputerCode.TryNormalize(code, out var clean, out var codeProblem))
                            problem = codeProblem;
                        data._computers.Add(new SeatActivation(clean, bar < 0 ? string.Empty : value.Substring(bar + 1).Trim()));
                        break;
                }
                if (problem.Length > 0)
                    return null;
            }

            if (data.LicenseId.Length == 0 || data.Issued == default(DateTime))
            {
                problem = "it has no license id or issue date.";
                return null;
            }
            return data;
        }

        private static DateTime? Date(string value, string what, ref string problem)
        {
            if (TryParseDate(value, out var date))
                return date;
            problem = "its " + what + " \"" + value + "\" is not a date.";
            return null;
        }
    }

    /// <summary>One computer a licence lists, with the person it is assigned to (empty when none).</summary>
    public sealed class SeatActivation
    {
        internal SeatActivation(string code, string user)
        {
            Code = code;
            User = user;
        }

        public string Code { get; }

        public string User { get; }
    }
}
