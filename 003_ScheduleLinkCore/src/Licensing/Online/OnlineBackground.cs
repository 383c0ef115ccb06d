namespace ScheduleLink.Core.Licensing.Online
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// The online work done without being asked, off the caller's thread: checking in when the lease is due and
    /// fetching the latest release. One pass runs at a time; a poke runs one at most once an hour.
    /// </summary>
    public sealed class OnlineBackground
    {
        private static readonly TimeSpan PokeInterval = TimeSpan.FromHours(1);

        private readonly Func<OnlineLicensing?> _online;
        private int _running;
        private DateTime _lastUtc = DateTime.MinValue;

        public OnlineBackground(Func<OnlineLicensing?> online)
        {
            _online = online;
        }

        public static OnlineBackground? Current { get; set; }

        /// <summary>Raised on a pool thread after each pass that did anything.</summary>
        public event Action<OnlineResult>? Completed;

        public void Start()
        {
            Run();
        }

        /// <summary>Asks for a pass, unless one ran within the hour.</summary>
        public void Poke()
        {
            if (DateTime.UtcNow - _lastUtc >= PokeInterval)
                Run();
        }

        private void Run()
        {
            if (Interlocked.Exchange(ref _running, 1) == 1)
                return;
            _lastUtc = DateTime.UtcNow;
            Task.Run(async () =>
            {
                try
                {
                    var online = _online();
                    if (online == null)
                        return;
                    var result = await online.BackgroundAsync().ConfigureAwait(false);
                    // A pass with nothing to do changes nothing, so no one needs to reread the licence.
                    if (result.Kind != OnlineResultKind.NothingToDo)
                        Completed?.Invoke(result);
                }
                catch (Exception)
                {
                    // A background pass may fail silently; the next start or poke tries again.
                }
                finally
                {
                    Interlocked.Exchange(ref _running, 0);
                }
            });
        }
    }
}
