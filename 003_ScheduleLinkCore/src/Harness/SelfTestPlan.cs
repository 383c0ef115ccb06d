using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ScheduleLink.Core.Harness
{
    /// <summary>
    /// The plan a developer self-test run is driven by. The add-in reads it and works only on files
    /// inside the run folder it names.
    /// </summary>
    public sealed class SelfTestPlan
    {
        public const string FileName = "selftest-plan.txt";

        /// <summary>The value of the plan's marker line.</summary>
        public const string Marker = "schedule-link-selftest/1";

        /// <summary>The test root the self-test folder is under by default.</summary>
        public const string DefaultTestRoot = @"C:\SL-Test";

        private SelfTestPlan(string planPath, string runFolder, string host, int timeoutMinutes, string commit)
        {
            Commit = commit;
            PlanPath = planPath;
            RunFolder = runFolder;
            Host = host;
            TimeoutMinutes = timeoutMinutes;
        }

        /// <summary>The plan file as it was read, full path.</summary>
        public string PlanPath { get; }

        /// <summary>
        /// The folder for this run: a subfolder of the selftest folder, holding the plan and the
        /// fixtures.
        /// </summary>
        public string RunFolder { get; }

        public string Host { get; }

        /// <summary>How long the host stage may run before the runner stops it.</summary>
        public int TimeoutMinutes { get; }

        /// <summary>The commit SHA the install folder was built from, for the result file.</summary>
        public string Commit { get; }

        /// <summary>The only place the add-in reads fixtures from in self-test mode.</summary>
        public string FixturesFolder
        {
            get { return Path.Combine(RunFolder, "fixtures"); }
        }

        /// <summary>
        /// Reads a plan and checks that it belongs to <paramref name="testRoot"/>. A plan outside the
        /// selftest folder, with the wrong name, missing or unreadable is refused with a reason.
        /// </summary>
        public static SelfTestPlan Load(string planPath, string testRoot, out string refusal)
        {
            refusal = null;
            if (string.IsNullOrWhiteSpace(planPath))
            {
                refusal = "No self-test plan was given.";
                return null;
            }

            // The plan must sit under testRoot\selftest. TestRoot.Check returns null when the path
            // is inside and a reason otherwise.
            string selftestRoot = Path.Combine(testRoot, "selftest");
            string rooted = TestRoot.Check(selftestRoot, planPath);
            if (rooted != null)
            {
                refusal = "The plan " + rooted;
                return null;
            }
            // The full path is used so that a relative path or ".." segments cannot change the
            // file-name check.
            string full = Path.GetFullPath(planPath);
            if (!string.Equals(Path.GetFileName(full), FileName, StringComparison.OrdinalIgnoreCase))
            {
                refusal = "The plan must be named " + FileName + ".";
                return null;
            }
            if (!File.Exists(full))
            {
                refusal = "The plan file does not exist: " + full;
                return null;
            }

            string text;
            try
            {
                text = File.ReadAllText(full);
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                refusal = "The plan could not be read: " + error.Message;
                return null;
            }
            // The resolved full path is passed on, so the runFolder check compares against the
            // folder that was actually read.
            return Parse(text, full, selftestRoot, out refusal);
        }

        /// <summary>
        /// Parses the plan text: <c>marker</c> must name this version, and <c>runFolder</c> must be
        /// the plan's own folder, a subfolder of <paramref name="selftestRoot"/>. <c>host</c> must be
        /// revit or autocad, <c>timeoutMinutes</c> defaults to 30 and <c>commit</c> to nothing.
        /// </summary>
        public static SelfTestPlan Parse(string text, string planPath, string selftestRoot, out string refusal)
        {
            refusal = null;
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Lone '\r' is not a break here: it stays inside a line, and Trim removes it at the
            // line's end.
            foreach (string raw in text.Replace("\r\n", "\n").Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                int split = line.IndexOf('=');
                // A line starting with '=' has an empty key and is refused, the same as a line
                // with no '='.
                if (split <= 0)
                {
                    refusal = "The plan has a line that is not key=value: " + line;
                    return null;
                }
                string key = line.Substring(0, split).Trim();
                // Keys ignore case, so "Host" and "host" count as the same key named twice.
                if (values.ContainsKey(key))
                {
                    refusal = "The plan names " + key + " twice.";
                    return null;
                }
                // Only the first '=' splits the line, so a value may itself contain '='.
                values[key] = line.Substring(split + 1).Trim();
            }

            string marker;
            // The marker is compared exactly, with case. Any other version string refuses the
            // plan.
            if (!values.TryGetValue("marker", out marker) || marker != Marker)
            {
                refusal = "The plan has no marker=" + Marker + " line, so the folder is not a self-test folder.";
                return null;
            }

            string folder = Path.GetDirectoryName(Path.GetFullPath(planPath)) ?? string.Empty;
            string runFolder;
            if (!values.TryGetValue("runFolder", out runFolder) || !TestRoot.SamePath(runFolder, folder))
            {
                refusal = "The plan's runFolder must be the folder the plan is in (" + folder + ").";
                return null;
            }
            // A plan placed directly in the selftest folder would make the whole selftest folder
            // one run's area, so it is refused.
            if (TestRoot.SamePath(folder, selftestRoot))
            {
                refusal = "The run folder must be a subfolder of " + selftestRoot + ", not the folder itself.";
                return null;
            }

            string host;
            // Host is compared with case, so "Revit" is refused. Only the lowercase names pass.
            if (!values.TryGetValue("host", out host) || (host != "revit" && host != "autocad"))
            {
                refusal = "The plan's host must be revit or autocad.";
                return null;
            }

            int timeout = 30;
            string timeoutText;
            // When the key is absent the default of 30 stays. When present, it must parse and fall
            // within 1 to 240 inclusive.
            if (values.TryGetValue("timeoutMinutes", out timeoutText)
                && (!int.TryParse(timeoutText, NumberStyles.Integer, CultureInfo.InvariantCulture, out timeout)
                    || timeout < 1 || timeout > 240))
            {
                refusal = "The plan's timeoutMinutes must be a whole number from 1 to 240.";
                return null;
            }

            string commit;
            values.TryGetValue("commit", out commit);
            // A missing commit becomes an empty string, never null.
            return new SelfTestPlan(Path.GetFullPath(planPath), folder, host, timeout, commit ?? string.Empty);
        }

        /// <summary>The plan text for a new run folder.</summary>
        public static string Compose(string runFolder, string host, int timeoutMinutes)
        {
            var text = new StringBuilder();
            // The output has no commit line, so a plan made here parses with an empty commit.
            // Parse reads back each key written here.
            text.Append("# Schedule Link developer self-test plan. Written by tools\\SelfTest. The add-in runs only with this file,\n");
            text.Append("# and only on files inside this folder.\n");
            text.Append("marker=").Append(Marker).Append('\n');
            // runFolder must be the folder this plan file will be written to, or Parse refuses it.
            text.Append("runFolder=").Append(runFolder).Append('\n');
            text.Append("host=").Append(host).Append('\n');
            text.Append("timeoutMinutes=").Append(timeoutMinutes.ToString(CultureInfo.InvariantCulture)).Append('\n');
            return text.ToString();
        }

        /// <summary>
        /// <c>null</c> when <paramref name="path"/> is inside this run's folder, otherwise a
        /// reason to refuse. The self-test must read and write nothing outside it.
        /// </summary>
        public string Allows(string path)
        {
            // The check is against the run folder, not the fixtures folder, so anything in the run
            // folder is allowed.
            return TestRoot.Check(RunFolder, path);
        }
    }
}
