/*
 * Polls internet reachability every 4 s through Utils.IsConnectedToInternet on a System.Timers
 * timer. It raises the static NetworkStatusChangedEventHandler only when the state flips. One
 * instance is created statically and stays idle until Start; handlers run on the timer's
 * thread-pool thread and should hand long work off.
 */
using System;
using System.Timers;

namespace Service.Utilities
{
    public class NetworkConnectionMonitor
    {
        public enum ConnectionState
        { 
            Conected,
            Disconnected
        }

        public static EventHandler<ConnectionState> NetworkStatusChangedEventHandler = null;
        public static NetworkConnectionMonitor ConnectionMonitor = new NetworkConnectionMonitor();

        public ConnectionState InternetConnectionState { private set; get; }

        private Timer timer;
        private readonly object stateLock = new object();

        private NetworkConnectionMonitor()
        {
            InternetConnectionState = ConnectionState.Disconnected;
            timer = new Timer { Interval = 4000 };
            timer.Elapsed += OnTimerEvent;
        }

        public void Start()
        {
            // Calling Start again while running changes nothing and does not reset the interval.
            if (!timer.Enabled)
            {
                timer.Start();
            }  
        }

        private void OnTimerEvent(object sender, ElapsedEventArgs e)
        {  
            ConnectionState connectionState = (Utils.IsConnectedToInternet()) ? ConnectionState.Conected : ConnectionState.Disconnected;

            // Subscribers hear only transitions; the first Connected result after start counts as
            // a change, because the initial state is Disconnected. Overlapping checks take turns
            // here, so each transition is heard once.
            lock (stateLock)
            {
                if (InternetConnectionState != connectionState)
                {
                    NetworkStatusChangedEventHandler?.Invoke(this, connectionState);
                }

                InternetConnectionState = connectionState;
            }
        }

    }
}
