using IxteVio.Utilities;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace IxteVio
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private static Mutex _mutex = null;
        protected override void OnStartup(StartupEventArgs e)
        {

            // Logging is configured first so the startup lines below can be logged.
            Logger.Log.SetConfig("ClientLog.config"); // This needs to be inited asap.

            Global.LaunchedAsSecondWindow = false; // We need to have a default value assigned to this.


            if (e.Args.Length > 0)
            {
                Logger.Log.Info("[App.OnStartup] Application launched with arguments: " + e.Args[0]);
            }



            string mutexName =  IxteVio.Properties.Resources.MainProgramTitle;
            // Owning the named mutex marks the first instance. The static field keeps it
            // referenced while the process runs. The name comes from the MainProgramTitle
            // resource, so a different title makes separate instances.
            _mutex = new Mutex(true, mutexName, out bool isNew);
            if (!isNew) // NOT New
            {
                // Only exactly one argument is forwarded; with none or several, nothing is sent.
                if (e.Args.Length == 1) // Allow one single argument to be passed on to the first process.
                {
                    Utils.WriteToPipe("DaldaBexPairingTool", e.Args[0]);
                }
                Global.LaunchedAsSecondWindow = true;
                // Shutdown does not leave this method, so the lines below still run in the second
                // instance.
                Application.Current.Shutdown();
            }
            else // New
            {
                // This works and runs IFF this is the first process.
                // This avoids dealocks because its fired off in a separate thread instead
                // it might take a few seconds for things to be inited fully but at least
                // the UI will not freeze or crash
                Task.Run(() => // a kind of co-routine that avoids things from blocking UI.
                {
                    // Global.Init is outside the try, so an exception from it is not logged here
                    // and no command runs.
                    Global.Init();
                    try
                    {
                        if (e.Args.Length > 0) 
                        {
                            // Only the first argument is parsed; any others are ignored.
                            var command = CommandParser.Parse(e.Args[0] ?? ""); 
                            command.Execute();
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log.Error("[App.OnStartup] Error while parsing args: " + ex.Message);
                    }
                }); 
            }

            PipeController.Init();
            
            base.OnStartup(e);
        }
    }
}
