using System;
using GrpcClients;

namespace IxteVio.WatchDog
{
    /// <summary>
    /// Polls the service: when it does not answer, the main window warns and offers to start it;
    /// when its config has changed, the app takes the new one.
    /// </summary>
    public class ServiceWatchDog : PollingWatchDog
    {
        /// <summary>
        /// The warning is modal, so the next poll waits until the user has answered it.
        /// </summary>
        protected override void Check()
        {
            ServiceManagerConfig config;
            try
            {
                config = ServiceManagerGrpcApi.GetConfig();
            }
            catch (Exception ex)
            {
                Logger.Log.Error("[ServiceWatchDog.Check] Service is not reachable: " + ex.Message);
                MainWindow.ShowServiceWarn();
                return;
            }
            Global.UpdateConfig(config);
        }
    }
}
