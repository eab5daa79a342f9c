using System;
using System.Threading;
using GrpcClients;

namespace IxteVio.WatchDog
{
    /// <summary>
    /// Polls the service: when it does not answer, the main window warns and offers to start it;
    /// when its config has changed, the app takes the new one.
    /// </summary>
    public class ServiceWatchDog
    {
        private const int INTERVAL_MS = 5000;
        private readonly Thread _thread;

        public ServiceWatchDog()
        {
            _thread = new Thread(Watch);
            _thread.IsBackground = true;
        }

        public void Start()
        {
            _thread.Start();
        }

        /// <summary>
        /// The warning is modal, so the next poll waits until the user has answered it.
        /// </summary>
        private void Watch()
        {
            while (true)
            {
                Thread.Sleep(INTERVAL_MS);
                ServiceManagerConfig config;
                try
                {
                    config = ServiceManagerGrpcApi.GetConfig();
                }
                catch (Exception ex)
                {
                    Logger.Log.Error("[ServiceWatchDog.Watch] Service is not reachable: " + ex.Message);
                    MainWindow.ShowServiceWarn();
                    continue;
                }
                Global.UpdateConfig(config);
            }
        }
    }
}
