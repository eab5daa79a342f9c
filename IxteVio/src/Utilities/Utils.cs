using System;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using GrpcClients;

namespace IxteVio.Utilities
{
    public static class Utils
    {
        private static string _currentDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// Sends one message to the first instance's pipe; the message ends when the pipe closes.
        /// </summary>
        public static void WriteToPipe(string pipeName, string message)
        {
            using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
            {
                client.Connect(5000);
                using (var writer = new StreamWriter(client))
                {
                    writer.Write(message);
                }
            }
        }

        public static void EnableDriver()
        {
            GRPCResponse response = ServiceManagerGrpcApi.EnableDriver();
            if (!response.success)
                throw new Exception(response.message);
        }

        public static void DisableDriver()
        {
            GRPCResponse response = ServiceManagerGrpcApi.DisableDriver();
            if (!response.success)
                throw new Exception(response.message);
        }

        /// <summary>
        /// The service scripts sit in the Utils folder beside the assembly, as the CLI ships them and
        /// runs them (ClientCli.Utils, linked from ClientCli.PairingTool).
        /// </summary>
        public static void StartService()
        {
            ClientCli.Utils.StartProcess(Path.Combine(_currentDir, "Utils", "start-service.bat"));
        }

        public static void RestartService()
        {
            ClientCli.Utils.RestartService();
        }
    }
}
