namespace ScheduleLink.Core.Licensing.Online
{
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Threading.Tasks;

    /// <summary>
    /// Talks to the licence server. Its address comes from the environment variable SCHEDULELINK_LICENSE_SERVER
    /// (e.g. http://127.0.0.1:5077/); without it nothing is sent and every call is unreachable. With the offline
    /// switch set nothing is sent either, and every call is disabled.
    /// </summary>
    /// <remarks>
    /// Each call is a form POST to address + action. The reply's first line is a word saying what it is
    /// ("license", "current", "released", "latest", "name-required", "refused"), the rest its text.
    /// </remarks>
    public sealed class OnlineLicensingClient : IDisposable
    {
        public const string ServerVariable = "SCHEDULELINK_LICENSE_SERVER";

        /// <summary>What a call answers while the offline switch is set.</summary>
        public const string OffText = "Online licensing is off on this computer (an IT setting), so nothing was sent.";

        private const string Product = "ScheduleLink";

        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        private readonly Uri? _server;
        private readonly string _version;

        public OnlineLicensingClient(string versionText)
        {
            _version = versionText;
            var setting = Environment.GetEnvironmentVariable(ServerVariable);
            if (!string.IsNullOrWhiteSpace(setting) && Uri.TryCreate(setting!.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var server))
                _server = server;
        }

        /// <summary>The latest release; sends only the product name.</summary>
        public async Task<(bool available, LatestRelease? latest)> LatestAsync()
        {
            var reply = await SendAsync("latest", new Dictionary<string, string>()).ConfigureAwait(false);
            var latest = reply.Outcome == OnlineOutcome.Success && reply.Word == "latest" ? LatestRelease.Parse(reply.Text) : null;
            return (latest != null, latest);
        }

        /// <summary>Sends one request. Activation-type calls add the product version to the fields.</summary>
        internal async Task<OnlineReply> SendAsync(string action, Dictionary<string, string> fields, bool withVersion = false)
        {
            if (OfflineSwitch.IsSet())
                return new OnlineReply(OnlineOutcome.Disabled, 0, OffText);
            if (_server == null)
                return new OnlineReply(OnlineOutcome.Unreachable, 0, "No license server is set (" + ServerVariable + ").");
            fields["product"] = Product;
            if (withVersion)
                fields["version"] = _version;
            try
            {
                using (var response = await _http.PostAsync(new Uri(_server, action), new FormUrlEncodedContent(fields)).ConfigureAwait(false))
                {
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return new OnlineReply(response.IsSuccessStatusCode ? OnlineOutcome.Success : OnlineOutcome.Refused,
                        (int)response.StatusCode, body);
                }
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
            {
                return new OnlineReply(OnlineOutcome.Unreachable, 0, "Could not reach the license server (" + e.Message + ").");
            }
        }

        public void Dispose()
        {
            _http.Dispose();
        }
    }

    /// <summary>One reply: how the exchange went, the HTTP status, and the reply's first word and remaining text.</summary>
    internal sealed class OnlineReply
    {
        public OnlineReply(OnlineOutcome outcome, int status, string body)
        {
            Outcome = outcome;
            Status = status;
            var text = (body ?? string.Empty).Replace("\r\n", "\n");
            var newline = text.IndexOf('\n');
            if (outcome == OnlineOutcome.Unreachable || outcome == OnlineOutcome.Disabled)
            {
                Word = string.Empty;
                Text = text;
            }
            else
            {
                Word = (newline < 0 ? text : text.Substring(0, newline)).Trim();
                Text = newline < 0 ? string.Empty : text.Substring(newline + 1).Trim();
            }
        }

        public OnlineOutcome Outcome { get; }

        public int Status { get; }

        public string Word { get; }

        public string Text { get; }
    }

    /// <summary>The newest release the server knows of.</summary>
    public sealed class LatestRelease
    {
        private LatestRelease(Version version, DateTime released, string url)
        {
            Version = version;
            Released = released;
            Url = url;
        }

        public Version Version { get; }

        public DateTime Released { get; }

        public string Url { get; }

        /// <summary>Reads "version: 1.2.0", "released: 2026-05-01" and "url: …" lines; null when one is missing.</summary>
        internal static LatestRelease? Parse(string text)
        {
            Version? version = null;
            DateTime? released = null;
            var url = string.Empty;
            foreach (var line in text.Split('\n'))
            {
                var colon = line.IndexOf(':');
                if (colon <= 0)
                    continue;
                var name = line.Substring(0, colon).Trim();
                var value = line.Substring(colon + 1).Trim();
                if (name == "version" && Version.TryParse(value, out var v))
                    version = new Version(v.Major, v.Minor, Math.Max(0, v.Build));
                else if (name == "released" && LicenseData.TryParseDate(value, out var d))
                    released = d;
                else if (name == "url")
                    url = value;
            }
            return version != null && released != null && url.Length > 0 ? new LatestRelease(version, released.Value, url) : null;
        }
    }
}
