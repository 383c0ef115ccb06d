namespace ScheduleLink.Core.Licensing
{
    using System;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// Knows this build's version and release date, read from the assembly's metadata, and whether it comes from
    /// before version 1.0.
    /// </summary>
    public sealed class BuildStamp
    {
        private static BuildStamp _current;

        public BuildStamp(Version version, DateTime releaseDate, DateTime? v1ReleaseDate)
        {
            Version = version ?? throw new ArgumentNullException("version");
            ReleaseDate = releaseDate.Date;
            V1ReleaseDate = v1ReleaseDate?.Date;
        }

        public Version Version { get; }

        public DateTime ReleaseDate { get; }

        /// <summary>The day version 1.0.0 shipped, when the build records it.</summary>
        public DateTime? V1ReleaseDate { get; }

        /// <summary>True when this build is from before 1.0.0 (version 0.x).</summary>
        public bool IsPreV1 => Version.Major < 1;

        /// <summary>Version as major.minor.patch.</summary>
        public string VersionText => Version.Major + "." + Version.Minor + "." + Math.Max(0, Version.Build);

        /// <summary>The 1.0.0 release date, or this build's own release date when none is recorded.</summary>
        public DateTime V1DateForFounding
        {
            get { return V1ReleaseDate ?? ReleaseDate; }
        }

        public static BuildStamp Current
        {
            // Lazy and not locked; concurrent first calls may each build an equal instance.
            get { return _current ?? (_current = FromAssembly(typeof(BuildStamp).Assembly)); }
        }

        public static BuildStamp FromAssembly(Assembly assembly)
        {
            var meta = assembly.GetCustomAttributes<AssemblyMetadataAttribute>().ToList();
            string value(string key) => meta.FirstOrDefault(m => m.Key == key)?.Value;

            // A release date that cannot be read falls back to 1 January 2000.
            var releaseDate = LicenseData.TryParseDate(value("ScheduleLinkReleaseDate"), out var date)
                ? date
                : new DateTime(2000, 1, 1);
            DateTime? v1 = LicenseData.TryParseDate(value("ScheduleLinkV1ReleaseDate"), out var d1) ? (DateTime?)d1 : null;
            var version = assembly.GetName().Version ?? new Version(0, 0, 0);
            // A missing build number (-1) becomes 0, so the version always has three parts.
            return new BuildStamp(new Version(version.Major, version.Minor, Math.Max(0, version.Build)), releaseDate, v1);
        }
    }
}
