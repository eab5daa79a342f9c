using System;
using System.Threading;

namespace IxteVio.WatchDog
{
    /// <summary>
    /// Polls the internet connection: when it is lost the app shows NoInternet, and once it is back
    /// the app is initialized again.
    /// </summary>
    public class InternetConnectionWatchDog
    {
        private const int INTERVAL_MS = 5000;
        private readonly Thread _thread;

        public InternetConnectionWatchDog()
        {
            _thread = new Thread(Watch);
            _thread.IsBackground = true;
        }

        public void Start()
        {
            _thread.Start();
        }

        /// <summary>
        /// A disabled driver stays Deactive, as Global.Init checks the driver before the internet.
        /// </summary>
        private void Watch()
        {
            while (true)
            {
                Thread.Sleep(INTERVAL_MS);
                bool isConnected = Service.Utilities.Utils.IsConnectedToInternet();
                if (!isConnected)
                {
                    if (Global.Status != ApplicationStatus.NoInternet && Global.Status != ApplicationStatus.Deactive)
                    {
                        Logger.Log.Info("[InternetConnectionWatchDog.Watch] Internet connection lost.");
                        Global.Status = ApplicationStatus.NoInternet;
                    }
                }
                else if (Global.Status == ApplicationStatus.NoInternet)
                {
                    Logger.Log.Info("[InternetConnectionWatchDog.Watch] Internet connection is back.");
                    try
                    {
                        Global.Init();
                    }
                    catch (Exception ex)
                    {
                        Logger.Log.Error("[InternetConnectionWatchDog.Watch] Error while initializing: " + ex.Message);
                    }
                }
            }
        }
    }
}
