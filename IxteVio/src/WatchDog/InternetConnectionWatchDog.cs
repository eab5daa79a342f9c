using System;

namespace IxteVio.WatchDog
{
    /// <summary>
    /// Polls the internet connection: when it is lost the app shows NoInternet, and once it is back
    /// the app is initialized again.
    /// </summary>
    public class InternetConnectionWatchDog : PollingWatchDog
    {
        /// <summary>
        /// A disabled driver stays Deactive, as Global.Init checks the driver before the internet.
        /// </summary>
        protected override void Check()
        {
            bool isConnected = Service.Utilities.Utils.IsConnectedToInternet();
            if (!isConnected)
            {
                if (Global.Status != ApplicationStatus.NoInternet && Global.Status != ApplicationStatus.Deactive)
                {
                    Logger.Log.Info("[InternetConnectionWatchDog.Check] Internet connection lost.");
                    Global.Status = ApplicationStatus.NoInternet;
                }
            }
            else if (Global.Status == ApplicationStatus.NoInternet)
            {
                Logger.Log.Info("[InternetConnectionWatchDog.Check] Internet connection is back.");
                try
                {
                    Global.Init();
                }
                catch (Exception ex)
                {
                    Logger.Log.Error("[InternetConnectionWatchDog.Check] Error while initializing: " + ex.Message);
                }
            }
        }
    }
}
