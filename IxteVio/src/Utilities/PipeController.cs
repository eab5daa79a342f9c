using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows;

namespace IxteVio.Utilities
{
    /// <summary>
    /// Serves the pipe that a second instance writes its launch argument to (App.OnStartup).
    /// </summary>
    public static class PipeController
    {
        private const string PIPE_NAME = "DaldaBexPairingTool";

        public static void Init()
        {
            Thread thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// One message per connection; each runs on the UI dispatcher. In a second instance the
        /// pipe is already served by the first one, so creating it fails and this thread ends.
        /// </summary>
        private static void Serve()
        {
            try
            {
                while (true)
                {
                    string message;
                    using (var server = new NamedPipeServerStream(PIPE_NAME, PipeDirection.In, 1))
                    {
                        server.WaitForConnection();
                        using (var reader = new StreamReader(server))
                        {
                            message = reader.ReadToEnd();
                        }
                    }
                    Logger.Log.Info("[PipeController.Serve] Launch argument received from a second instance.");

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            CommandParser.Parse(message).Execute();
                        }
                        catch (Exception ex)
                        {
                            Logger.Log.Error("[PipeController.Serve] Error while running the message: " + ex.Message);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error("[PipeController.Serve] Pipe stopped: " + ex.Message);
            }
        }
    }
}
