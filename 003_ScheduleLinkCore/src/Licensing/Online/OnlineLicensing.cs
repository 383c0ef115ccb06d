namespace ScheduleLink.Core.Licensing.Online
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    /// <summary>
    /// The online side of licensing: activate with a key, check in to renew the lease, release this computer,
    /// switch to an offline file. Nothing is sent while the offline switch is on. A licence the server sends is
    /// installed through <see cref="LicenseService.Install"/>, so it is checked like any other file.
    /// </summary>
    public sealed class OnlineLicensing
    {
        private const string NoticeKey = "notice";
        private const string LatestKey = "latest";

        private readonly LicenseService _service;
        private readonly OnlineLicensingClient _client;
        private readonly Func<bool> _offline;
        private readonly Func<DateTime> _today;
        private readonly Action<string> _log;

        public OnlineLicensing(LicenseService service, OnlineLicensingClient client, Func<bool> offline,
                               Func<DateTime> today, Action<string> log)
        {
            _service = service;
            _client = client;
            _offline = offline;
            _today = today;
            _log = log;
        }

        /// <summary>The notice the online side left for the user, once; "" when there is none.</summary>
        public string TakeNotice()
        {
            var file = _service.Locations.OnlineStateFile;
            var notice = OnlineState.Get(file, NoticeKey);
            if (notice.Length > 0)
                OnlineState.Set(file, NoticeKey, null);
            return notice;
        }

        /// <summary>Activates this computer with the key; a firm key may first ask for the user's name.</summary>
        public Task<OnlineResult> ActivateAsync(string key, string? userName)
        {
            if (string.IsNullOrWhiteSpace(key))
                return Task.FromResult(new OnlineResult(OnlineResultKind.Refused, "Type your license key first."));
            var fields = new Dictionary<string, string> { ["key"] = key.Trim(), ["computer"] = _service.Computer.Code ?? string.Empty };
            if (!string.IsNullOrWhiteSpace(userName))
                fields["user"] = userName!.Trim();
            return ExchangeAsync("activate", fields, "Activated: ");
        }

        /// <summary>Renews the online lease; with onlyIfDue, only within 30 days of its end.</summary>
        public Task<OnlineResult> CheckInAsync(bool onlyIfDue)
        {
            var data = Leased();
            if (data == null || (onlyIfDue && data.LeaseUntil!.Value.AddDays(-30) > _today().Date))
                return Task.FromResult(new OnlineResult(OnlineResultKind.NothingToDo, "This license does not need a check-in."));
            return ExchangeAsync("checkin", SeatFields(data), "Checked in: ");
        }

        /// <summary>Releases this computer's seat and removes the per-user licence file.</summary>
        public Task<OnlineResult> DeactivateAsync()
        {
            var data = Leased();
            if (data == null)
                return Task.FromResult(new OnlineResult(OnlineResultKind.NothingToDo, "This computer has no online license to release."));
            return ExchangeAsync("deactivate", SeatFields(data), string.Empty);
        }

        /// <summary>Replaces the leased licence with an offline file that needs no check-in.</summary>
        public Task<OnlineResult> ConvertToOfflineAsync()
        {
            var data = Leased();
            if (data == null)
                return Task.FromResult(new OnlineResult(OnlineResultKind.NothingToDo, "This computer has no online license to switch."));
            return ExchangeAsync("convert", SeatFields(data), "Switched to an offline license: ");
        }

        /// <summary>
        /// The background pass: checks in when due, remembers the latest release for the update notice, and leaves
        /// a refusal as a notice for About / License.
        /// </summary>
        internal async Task<OnlineResult> BackgroundAsync()
        {
            var result = await CheckInAsync(true).ConfigureAwait(false);
            if (result.Kind == OnlineResultKind.Refused)
                OnlineState.Set(_service.Locations.OnlineStateFile, NoticeKey, result.Message);
            if (!_offline())
            {
                var reply = await _client.SendAsync("latest", new Dictionary<string, string>()).ConfigureAwait(false);
                if (reply.Outcome == OnlineOutcome.Success && reply.Word == "latest" && LatestRelease.Parse(reply.Text) != null)
                    OnlineState.Set(_service.Locations.OnlineStateFile, LatestKey, reply.Text.Replace('\n', ';'));
            }
            return result;
        }

        /// <summary>The latest release the background pass remembered; null when none.</summary>
        internal static LatestRelease? StoredLatest(string stateFile)
        {
            return LatestRelease.Parse(OnlineState.Get(stateFile, LatestKey).Replace(';', '\n'));
        }

        private LicenseData? Leased()
        {
            var status = _service.Peek();
            return status.Verdict?.Seat != null && status.Data?.LeaseUntil != null ? status.Data : null;
        }

        private Dictionary<string, string> SeatFields(LicenseData data)
        {
            return new Dictionary<string, string> { ["license"] = data.LicenseId, ["computer"] = _service.Computer.Code ?? string.Empty };
        }

        private async Task<OnlineResult> ExchangeAsync(string action, Dictionary<string, string> fields, string installed)
        {
            if (_offline())
                return new OnlineResult(OnlineResultKind.Disabled, OnlineLicensingClient.OffText, offerOffline: true);

            var reply = await _client.SendAsync(action, fields, withVersion: true).ConfigureAwait(false);
            var result = Result(reply, installed);
            _log("Online licensing (" + action + "): " + result.Kind + " - " + result.Message);
            return result;
        }

        private OnlineResult Result(OnlineReply reply, string installed)
        {
            switch (reply.Outcome)
            {
                case OnlineOutcome.Unreachable:
                    return new OnlineResult(OnlineResultKind.Unreachable, reply.Text, offerOffline: true);
                case OnlineOutcome.Refused:
                    if (reply.Word == "name-required")
                        return new OnlineResult(OnlineResultKind.NeedsUserName, "This license names each user: type your name.");
                    // A refused key is the user's to fix; a server that cannot serve leaves the offline way.
                    return new OnlineResult(OnlineResultKind.Refused,
                        reply.Text.Length > 0 ? reply.Text : "The license server refused (HTTP " + reply.Status + ").",
                        offerOffline: reply.Status >= 500);
            }

            switch (reply.Word)
            {
                case "license":
                    var verdict = _service.Install(reply.Text);
                    return new OnlineResult(OnlineResultKind.Done, verdict.State == LicenseState.Valid
                        ? installed + verdict.Message
                        : "The license from the server was not accepted: " + verdict.Message, verdict);
                case "released":
                    _service.RemovePerUser();
                    return new OnlineResult(OnlineResultKind.Done, "This computer was released. Activate the license on the other computer.");
                case "current":
                    return new OnlineResult(OnlineResultKind.NothingToDo, "This license does not need a check-in.");
                default:
                    return new OnlineResult(OnlineResultKind.Unusable, "The license server's answer could not be read.", offerOffline: true);
            }
        }
    }

    /// <summary>How one online call ended, in a sentence for the user.</summary>
    public sealed class OnlineResult
    {
        internal OnlineResult(OnlineResultKind kind, string message, LicenseVerdict? verdict = null, bool offerOffline = false)
        {
            Kind = kind;
            Message = message;
            Verdict = verdict;
            OfferOffline = offerOffline;
        }

        public OnlineResultKind Kind { get; }

        public string Message { get; }

        /// <summary>The check of a licence the server sent; null when none came.</summary>
        public LicenseVerdict? Verdict { get; }

        /// <summary>True when the way forward is offline activation (no network, or the server cannot serve).</summary>
        public bool OfferOffline { get; }
    }
}
