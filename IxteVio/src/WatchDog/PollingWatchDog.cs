using System.Threading;

namespace IxteVio.WatchDog
{
    /// <summary>
    /// A background thread that checks one thing every 5 s, from Start on.
    /// </summary>
    public abstract class PollingWatchDog
    {
        private const int INTERVAL_MS = 5000;
        private readonly Thread _thread;

        protected PollingWatchDog()
        {
            _thread = new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(INTERVAL_MS);
                    Check();
                }
            });
            _thread.IsBackground = true;
        }

        public void Start()
        {
            _thread.Start();
        }

        protected abstract void Check();
    }
}
